/*
 * Works out, from the Windows registry, which people on this machine have backup profiles and
 * where their folders are. Profiles() keeps only ProfileList subkeys whose name matches the user
 * SID pattern, then expands and normalizes each profile path. KnownFolderPath reads a folder from
 * the user's hive under HKEY_USERS when that hive is loaded, and otherwise falls back to the
 * profile path plus a fixed leaf. AccountName translates SIDs into account names and caches the
 * answers, and BackupAccountLabel shortens those names for display. The other members read the
 * forbidden system folders, the configured allowed roots and whether the older backup service is
 * installed.
 */
namespace Patch.Management.Client.Backup.Engine;

using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// One human with a readable (non-roaming) User Shell Folders hive.
/// </summary>
public sealed record BackupProfile(string Sid, string ProfilePath);

/// <summary>
/// A final known-folder path and whether the hive was loaded to resolve it.
/// </summary>
public sealed record BackupKnownFolderPath(string Path, bool HiveLoaded);

/// <summary>
/// A display label for an account name; drops the prefix when it names this machine.
/// </summary>
public static class BackupAccountLabel
{
    /// <summary>
    /// Returns null for a blank account. For example, "PC1\alice" with machine "pc1" becomes
    /// "alice" because the prefix match ignores case, while "CORP\bob" is kept whole.
    /// </summary>
    public static string? Of(string? account, string? machineName)
    {
        if (string.IsNullOrWhiteSpace(account))
        {
            return null;
        }

        var slash = account.IndexOf('\\');
        // The prefix is dropped only when the backslash has text on both sides, so "\alice" and
        // "PC1\" are kept as given.
        var label = slash > 0 && slash < account.Length - 1
            && !string.IsNullOrEmpty(machineName)
            && string.Equals(account.Substring(0, slash), machineName, StringComparison.OrdinalIgnoreCase)
                ? account.Substring(slash + 1)
                : account;

        // Whatever label is chosen must still pass the display-text check with a limit of 256, or
        // the result is null.
        return Patch.Management.Core.Backup.BackupPathRules.IsDisplayText(label, 256) ? label : null;
    }
}

/// <summary>
/// Enumerates the human hives and resolves their known folders.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsBackupHost(Patch.Management.Core.Helpers.Registry.IRegistryHelper registry)
    : IBackupHost
{
    /// <summary>Root key under HKLM holding one subkey per profile SID.</summary>
    public const string ProfileListKey =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>Root key under HKLM holding one subkey per installed service.</summary>
    public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>
    /// Value name of the allowed backup roots under the backup configuration key.
    /// </summary>
    public const string AllowedRootsValue = "AllowedRoots";

    /// <summary>
    /// This path is relative to the root of a user's hive, not to HKLM.
    /// </summary>
    private const string UserShellFolders =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

    /// <summary>
    /// A failed SID lookup is retried once this much time has passed, while a name that was found
    /// stays cached for the life of the object.
    /// </summary>
    private static readonly TimeSpan AccountRetry = TimeSpan.FromHours(6);

    /// <summary>
    /// Matches the whole string: "S-1-5-21" followed by 3 to 6 numeric sub-authorities of at most
    /// 10 digits each. For example, S-1-5-21-1-2-3-1001 matches and S-1-5-18 does not. The 100 ms
    /// timeout bounds the cost of the match.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex UserSid =
        new(@"\AS-1-5-21(-[0-9]{1,10}){3,6}\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

    private readonly Patch.Management.Core.Helpers.Registry.IRegistryHelper _registry = registry
        ?? throw new ArgumentNullException(nameof(registry));
    /// <summary>
    /// Maps a SID, ignoring case, to the name found (or null) and the Environment.TickCount64 value
    /// at the time of the lookup.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string? Name, long At)> _accounts =
        new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> ForbiddenFolders()
    {
        var raw = new List<string?>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppContext.BaseDirectory,
        };
        // Any folder the environment cannot resolve comes back as an empty string and is left out.
        return raw.Where(f => !string.IsNullOrEmpty(f)).ToList()!;
    }

    public IReadOnlyList<BackupProfile> Profiles()
    {
        var profiles = new List<BackupProfile>();
        foreach (var sid in _registry.GetSubKeyNames(ProfileListKey))
        {
            // The same SID check is applied in AccountName, so only these SIDs ever get profiles
            // or names.
            if (!UserSid.IsMatch(sid))
            {
                // Group, service and cross-domain profiles carry no personal data.
                continue;
            }

            var raw = _registry.GetString($@"{ProfileListKey}\{sid}", "ProfileImagePath");
            // A missing value or one with '%' goes through Expand with no profile path, so only
            // %SystemDrive% can be replaced. A null value stays null, and any other token makes
            // the result null.
            if (raw is null || raw.Contains('%'))
            {
                raw = Expand(raw, profilePath: null);
            }

            // The profile is left out when the path is null or fails to normalize.
            if (raw is not null && BackupWinPath.TryNormalize(raw, out var profilePath))
            {
                profiles.Add(new BackupProfile(sid, profilePath));
            }
        }

        return profiles;
    }

    public BackupKnownFolderPath? KnownFolderPath(BackupProfile profile, string knownFolder)
    {
        // Unknown folder names map to nulls and lead to a null result.
        var (valueName, leaf) = knownFolder switch
        {
            "documents" => ("Personal", "Documents"),
            "desktop" => ("Desktop", "Desktop"),
            "pictures" => ("My Pictures", "Pictures"),
            "downloads" => ("{374DE290-123F-4565-9164-39C4925E467B}", "Downloads"),
            _ => ((string?)null, (string?)null),
        };
        if (valueName is null || profile is null)
        {
            return null;
        }

        // For example, a profile at C:\Users\a\ with "documents" gives C:\Users\a\Documents;
        // trailing backslashes are trimmed first.
        var fallback = profile.ProfilePath.TrimEnd('\\') + @"\" + leaf;
        try
        {
            // A subkey named by the SID exists under HKEY_USERS only while that user's hive is
            // loaded.
            using var sid = Microsoft.Win32.Registry.Users.OpenSubKey(profile.Sid, writable: false);
            if (sid is null)
            {
                // The hive is not loaded.
                return new BackupKnownFolderPath(fallback, HiveLoaded: false);
            }

            using var folders = sid.OpenSubKey(UserShellFolders);
            // Tokens are left unexpanded here so that Expand can replace %USERPROFILE% with this
            // profile's path rather than with the process's own environment.
            var raw = folders?.GetValue(valueName, null,
                Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // A missing or empty value falls back to the default path, but HiveLoaded is still
            // true because the hive was read.
            return raw is { Length: > 0 }
                ? new BackupKnownFolderPath(Expand(raw, profile.ProfilePath)!, HiveLoaded: true)
                : new BackupKnownFolderPath(fallback, HiveLoaded: true);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // Access or I/O failures are reported the same way as a hive that is not loaded.
            return new BackupKnownFolderPath(fallback, HiveLoaded: false);
        }
    }

    public IReadOnlyList<string> AllowedRoots()
    {
        // A missing value gives an empty list, and blank entries are dropped.
        IReadOnlyList<string>? roots = _registry
            .GetMultiString(@"SOFTWARE\GaldaTro\PatchManagement\Config\Backup", AllowedRootsValue)?
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
        return roots ?? Array.Empty<string>();
    }

    public bool LegacyFileBackupInstalled()
    {
        // The check first looks for the service key by name, then scans each service's
        // DisplayName, ignoring case.
        if (_registry.KeyExists(@"SYSTEM\CurrentControlSet\Services\GaldaTro Backup Client Service"))
        {
            return true;
        }

        return _registry.GetSubKeyNames(ServicesKey).Any(name =>
            string.Equals(
                _registry.GetString($@"{ServicesKey}\{name}", "DisplayName"),
                "GaldaTro Backup Client Service",
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Label only; never identity, authority or a path component.</summary>
    public string? AccountName(string sid)
    {
        // Null and non-user SIDs return null without a lookup or a cache entry.
        if (sid is null || !UserSid.IsMatch(sid))
        {
            return null;
        }

        var now = Environment.TickCount64;
        // A cached name is always returned. A cached failure is returned only within the retry
        // period: for example, a failure recorded at hour 0 is still returned at hour 3, and at
        // hour 7 the lookup runs again.
        if (_accounts.TryGetValue(sid, out var hit) && (hit.Name is not null || now - hit.At < (long)AccountRetry.TotalMilliseconds))
        {
            return hit.Name;
        }

        string? name;
        try
        {
            name = new System.Security.Principal.SecurityIdentifier(sid)
                .Translate(typeof(System.Security.Principal.NTAccount))
                .Value;
        }
        catch (Exception ex) when (ex is System.Security.Principal.IdentityNotMappedException
            or ArgumentException || ex.GetType() == typeof(SystemException))
        {
            name = null;
        }

        // Failures are cached too, with their time, so the retry period applies to them.
        _accounts[sid] = (name, now);
        return name;
    }

    /// <summary>
    /// Expands <c>%USERPROFILE%</c> and <c>%SystemDrive%</c>; null when any
    /// other token survives expansion.
    /// </summary>
    internal static string? Expand(string? raw, string? profilePath)
    {
        // Null input stays null.
        if (raw is null)
        {
            return null;
        }

        var expanded = raw;
        const System.Text.RegularExpressions.RegexOptions Flags =
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant;

        var timeout = TimeSpan.FromMilliseconds(100);
        if (profilePath is not null)
        {
            // "$" is doubled because Regex.Replace treats "$" in the replacement as a
            // substitution. The pattern ignores case, so "%userprofile%" is replaced too.
            expanded = System.Text.RegularExpressions.Regex.Replace(
                expanded, "%USERPROFILE%", profilePath.Replace("$", "$$"), Flags, timeout);
        }

        // Only the machine's system drive; never %TEMP% or %APPDATA%.
        var drive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        // The drive comes from the SystemDrive variable, or "C:" when that variable is unset.
        expanded = System.Text.RegularExpressions.Regex.Replace(
            expanded, "%SystemDrive%", drive.Replace("$", "$$"), Flags, timeout);

        // Any '%' left over gives null. For example, "%APPDATA%\x" gives null, and so does a path
        // that contains a literal percent sign.
        return expanded.Contains('%') ? null : expanded;
    }
}
