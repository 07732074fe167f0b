using System.Globalization;
using System.Text.RegularExpressions;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.Core.Servicing;

/// <summary>How a step's exit code counts.</summary>
public enum StepExitClass
{
    Success,
    /// <summary>Succeeded; a restart is needed.</summary>
    Reboot,
    Failure
}

/// <summary>The package's and its steps' rules for running a step: exit codes, time, signatures.</summary>
public static class StepExitCodePolicy
{
    // A switch that names a package file: /i, /a, /j, /f (with its letters), /x, /p, /update, /package, /uninstall.
    private static readonly Regex MsiTargets = new(
        @"(?:^|\s)[/-](?:i|a|j[mu]?|f[pecmsoaumv]*|x|p|update|package|uninstall)\s+(?:""(?<target>[^""]+)""|(?<target>[^\s""]+))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    private static readonly Regex ProductCode = new(@"\A\{[0-9A-Fa-f]{8}(?:-[0-9A-Fa-f]{4}){3}-[0-9A-Fa-f]{12}\}\z",
        RegexOptions.CultureInvariant);

    public static bool HasExitCodeLists(Command step) =>
        step.successExitCodes is { Count: > 0 } || step.rebootExitCodes is { Count: > 0 };

    /// <summary>
    /// By the step's lists: a listed success code, a listed reboot code, else failure; a step that lists
    /// no success codes succeeds on 0. -1 (did not start, or timed out) always fails.
    /// </summary>
    public static StepExitClass Classify(Command step, int exitCode)
    {
        if (exitCode == -1) return StepExitClass.Failure;
        if (step.successExitCodes is { Count: > 0 } success ? success.Contains(exitCode) : exitCode == 0)
            return StepExitClass.Success;
        return step.rebootExitCodes?.Contains(exitCode) == true ? StepExitClass.Reboot : StepExitClass.Failure;
    }

    /// <summary>The step's own timeout, else the package's; null (no limit) when neither is readable.</summary>
    public static int? EffectiveTimeoutMs(Command step, Details? details) =>
        DurationMs(step.timeout) ?? DurationMs(details?.StepTimeout);

    public static bool RequireSignature(Details? details) => details?.RequireSignature == true;

    public static bool StopOnFailure(Details? details) => details?.StopOnFailure == true;

    /// <summary>
    /// Null when every package file the msiexec parameters name is the verified download (a product
    /// code names none); otherwise why not.
    /// </summary>
    public static string? UnverifiedMsiexecTarget(string? parameters, string verifiedFile)
    {
        var targets = MsiTargets.Matches(parameters ?? "").Cast<Match>().Select(m => m.Groups["target"].Value).ToList();
        if (targets.Count == 0) return "the msiexec parameters name no package";
        var verified = Full(verifiedFile);
        foreach (var target in targets)
        {
            if (ProductCode.IsMatch(target)) continue;
            if (!string.Equals(Full(target), verified, StringComparison.OrdinalIgnoreCase))
                return $"msiexec target {target} is not the verified download {System.IO.Path.GetFileName(verifiedFile)}";
        }
        return null;
    }

    private static string Full(string path)
    {
        try { return System.IO.Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException) { return path; }
    }

    // "30m", "90s", "500ms", or bare milliseconds; anything else, or not above 0, is no timeout.
    private static int? DurationMs(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        raw = raw.Trim().ToLowerInvariant();
        var (digits, factor) = raw.EndsWith("ms") ? (raw[..^2], 1)
            : raw.EndsWith("s") ? (raw[..^1], 1000)
            : raw.EndsWith("m") ? (raw[..^1], 60_000)
            : (raw, 1);
        if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value)) return null;
        var ms = value * factor;
        return ms is > 0 and <= int.MaxValue ? (int)ms : null;
    }
}
