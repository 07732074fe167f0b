using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>One CBS package row of <c>DISM /Online /Get-Packages /Format:Table</c>.</summary>
public sealed class WuDismPackage
{
    public string? Identity { get; init; }

    public string? State { get; init; }

    public string? ReleaseType { get; init; }
}

public sealed class WuRollbackMatch
{
    public WuRollbackMatchStatus Status { get; init; }

    /// <summary>The matched identity, only with <see cref="WuRollbackMatchStatus.Matched"/>.</summary>
    public string? PackageName { get; init; }

    public string? Detail { get; init; }
}

/// <summary>The bounded RollupFix lifecycle: enumerate the installed packages, parse the rows,
/// match a rollup by identity, remove it by exact identity, and interpret the removal exit
/// code. The package name passed to a removal must match a hard pattern.</summary>
public static class WuRollbackPackages
{
    /// <summary>A generous bound on the listing.</summary>
    public static readonly TimeSpan ListTimeout = TimeSpan.FromMinutes(15);

    /// <summary>The listing parse bound.</summary>
    public const int MaxListingChars = 1_048_576;

    /// <summary>No appliance's update history approaches this; a listing with more rows is
    /// refused rather than parsed (allocation discipline).</summary>
    public const int MaxRows = 10_000;

    private const string RollupFixPrefix = "Package_for_RollupFix~31bf3856ad364e35~";

    private const string ServicingStackPrefix = "Package_for_ServicingStack";

    private const string InstalledState = "Installed";

    private static readonly string[] Header = { "Package Identity", "State", "Release Type", "Install Time" };

    /// <summary>The CBS package identity shape: five <c>~</c>-separated fields with no spaces,
    /// no <c>|</c> and no <c>~</c> inside a field.</summary>
    private static readonly Regex IdentityPattern = new(
        @"\A[^\s|~]{1,200}~[^\s|~]{0,32}~[^\s|~]{0,32}~[^\s|~]{0,32}~[^\s|~]{1,64}\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>Security-quality rollups only, native architecture and an empty locale;
    /// ServicingStack packages are never matched.</summary>
    private static readonly Regex RollupFixPattern = new(
        @"\APackage_for_RollupFix~31bf3856ad364e35~(?<arch>amd64|arm64)~~(?<build>[0-9]{4,6})\.(?<ubr>[0-9]{1,6})\.[0-9]{1,6}\.[0-9]{1,6}\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>The DISM arguments that list the installed packages as a table.</summary>
    public static IReadOnlyList<string> GetPackages(string logPath)
        => new[] { "/Online", "/Get-Packages", "/Format:Table", "/LogPath:" + logPath, "/English" };

    /// <summary>The DISM arguments that remove one exact RollupFix package.</summary>
    public static IReadOnlyList<string> RemovePackage(string packageName, string logPath)
    {
        // The removal name is checked against the strict rollup pattern itself, so a name
        // containing a space, slash or quote cannot reach the DISM argument list.
        if (packageName == null || !RollupFixPattern.IsMatch(packageName))
        {
            throw new ArgumentException("Only an exact RollupFix package name can be removed.", nameof(packageName));
        }

        // The package is removed without prompting and without restarting; the reboot is left to
        // the cycle orchestration.
        return new[] { "/Online", "/Remove-Package", "/PackageName:" + packageName, "/Quiet", "/NoRestart", "/LogPath:" + logPath, "/English" };
    }

    /// <summary>Parses the table listing; null when the output is empty or not the expected table.</summary>
    public static IReadOnlyList<WuDismPackage>? Parse(string? output)
    {
        if (string.IsNullOrEmpty(output))
        {
            return null;
        }

        var packages = new List<WuDismPackage>();
        var headerSeen = false;

        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');

            // Lines without a pipe are preamble or trailer; once the header and at least one row
            // are seen, the first such line ends the table.
            if (!line.Contains('|', StringComparison.Ordinal))
            {
                if (headerSeen && packages.Count > 0)
                {
                    break;
                }

                continue;
            }

            var cells = line.Split('|').Select(cell => cell.Trim()).ToArray();

            // Any pipe row whose cell count differs from the four header columns rejects the whole
            // listing rather than skipping the row.
            if (cells.Length != Header.Length)
            {
                return null;
            }

            // The dashed separator row under the header.
            if (cells.All(cell => cell.Length > 0 && cell.All(ch => ch == '-')))
            {
                continue;
            }

            // The first non-separator pipe row must equal the header exactly, so a localized or
            // reordered table yields null.
            if (!headerSeen)
            {
                if (!cells.SequenceEqual(Header, StringComparer.Ordinal))
                {
                    return null;
                }

                headerSeen = true;
            }
            else
            {
                // One malformed identity, or a 10,001st row, refuses the entire listing instead of
                // returning a partial list.
                if (!IdentityPattern.IsMatch(cells[0]) || packages.Count >= MaxRows)
                {
                    return null;
                }

                packages.Add(new WuDismPackage { Identity = cells[0], State = cells[1], ReleaseType = cells[2] });
            }
        }

        // Output with no header returns null, while a header with no rows returns an empty list,
        // and Match reports that as NotFound.
        return headerSeen ? packages : null;
    }

    /// <summary>The CBS architecture half: the listing identities carry the NATIVE architecture.</summary>
    public static string? CbsArch(string nativeArchitecture) => nativeArchitecture switch
    {
        "x64" => "amd64",
        "arm64" => "arm64",
        _ => null,
    };

    /// <summary>One matching rollup across the CBS-ordered packages, or a fail-closed outcome.</summary>
    public static WuRollbackMatch Match(IReadOnlyList<WuDismPackage>? packages, string? cbsArch, IReadOnlyCollection<int>? builds, int targetUbr)
    {
        // A missing input, an empty build set or a non-positive target returns NotFound, so
        // removal is never attempted on partial facts.
        if (packages == null || cbsArch == null || builds == null || builds.Count == 0 || targetUbr <= 0)
        {
            return new WuRollbackMatch { Status = WuRollbackMatchStatus.NotFound, Detail = "no host architecture, line builds or target" };
        }

        var matched = new List<string>();

        foreach (var row in packages)
        {
            // Parse only emits rows whose identity passed the identity pattern, so it is non-null
            // for listings that came from Parse.
            var identity = row.Identity!;

            // ServicingStack is excluded case-insensitively, while the RollupFix prefix must match
            // case-sensitively.
            if (identity.StartsWith("Package_for_ServicingStack", StringComparison.OrdinalIgnoreCase)
                || !identity.StartsWith("Package_for_RollupFix~31bf3856ad364e35~", StringComparison.Ordinal))
            {
                continue;
            }

            // For example, "Package_for_RollupFix~31bf3856ad364e35~amd64~~22621.3447.1.7" yields
            // arch amd64, build 22621 and ubr 3447, which must equal targetUbr.
            var match = RollupFixPattern.Match(identity);

            // Components must equal the line builds exactly.
            if (match is not { Success: true } || match.Groups["arch"].Value != cbsArch
                || !int.TryParse(match.Groups["build"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var build) || !builds.Contains(build)
                || !int.TryParse(match.Groups["ubr"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var ubr) || ubr != targetUbr
                || !string.Equals(row.State, "Installed", StringComparison.Ordinal)
                || matched.Contains(identity, StringComparer.Ordinal))
            {
                continue;
            }

            matched.Add(identity);
        }

        var targetText = targetUbr.ToString(CultureInfo.InvariantCulture);

        // Only exactly one match is removable; two or more installed rollups of the same UBR fail
        // closed as Ambiguous.
        return matched.Count switch
        {
            0 => new WuRollbackMatch { Status = WuRollbackMatchStatus.NotFound, Detail = $"no installed RollupFix {cbsArch} of UBR {targetText} in {packages.Count} packages" },
            1 => new WuRollbackMatch { Status = WuRollbackMatchStatus.Matched, PackageName = matched[0] },
            _ => new WuRollbackMatch { Status = WuRollbackMatchStatus.Ambiguous, Detail = $"{matched.Count} installed RollupFix packages of UBR {targetText}" },
        };
    }

    private static WuExitCodeRule Rule(string code, string outcome, string? reason = null, bool counts = false)
        => new() { Code = code, Outcome = outcome, Reason = reason, CountsAttempt = counts };

    /// <summary>The fixed removal exit vector. <c>0x00000BC2</c> is DISM's reboot-required
    /// success code (also in its <c>0x80070BC2</c> spelling). <c>0x800F0825</c> is permanent and
    /// counts an attempt; <c>0x80070490</c> and <c>0x800F080C</c> report the package as not found
    /// and count an attempt. Busy servicing is a retry.</summary>
    public static readonly IReadOnlyList<WuExitCodeRule> RemoveDefaults =
    [
        Rule("0x00000000", "reconcile"),
        Rule("0x00000BC2", "pending_reboot"),
        Rule("0x80070BC2", "pending_reboot"),
        Rule("0x800F082F", "blocked", "blocked_reboot_required"),
        Rule("0x80070020", "retry", "wu_busy"),
        Rule("0x80070005", "retry", "wu_busy"),
        Rule("0x800F0825", "failed", "rollback_permanent", true),
        Rule("0x80070490", "failed", "rollback_package_not_found", true),
        Rule("0x800F080C", "failed", "rollback_package_not_found", true),
    ];

    /// <summary>
    /// Codes outside RemoveDefaults fall back to the "rollback_failed" reason.
    /// </summary>
    public static WuInstallOutcome InterpretRemoveExitCode(ProcessOutcome outcome, bool servicingBusy)
        => WuExitCodeMap.Interpret(outcome, null, RemoveDefaults, "rollback_failed", servicingBusy);
}
