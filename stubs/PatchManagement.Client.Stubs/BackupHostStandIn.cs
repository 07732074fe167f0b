// Stands in for the machine's people and backup settings (011 WindowsBackupHost: the profile list and
// User Shell Folders of the registry, account names from Windows) off Windows: the people are the
// accounts of /etc/passwd with a uid from 1000 and an existing home, each known under the SID
// S-1-22-1-<uid> (the form Windows gives Unix users); their known folders are Documents, Desktop,
// Pictures and Downloads in the home; the allowed fixed roots are read from the same value of the
// registry stand-in; there is no older file backup client.
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.Client.Stubs;

public sealed class BackupHostStandIn(IRegistryHelper registry, string passwd = "/etc/passwd") : IBackupHost
{
    public const string SidPrefix = "S-1-22-1-";

    public IReadOnlyList<string> ForbiddenFolders() =>
        ["/bin", "/boot", "/dev", "/etc", "/lib", "/lib64", "/proc", "/run", "/sbin", "/sys", "/usr", "/var/lib", AppContext.BaseDirectory];

    public IReadOnlyList<BackupProfile> Profiles() =>
        [.. Accounts().Where(a => a.Uid is >= 1000 and < 65534 && Directory.Exists(a.Home)).Select(a => new BackupProfile(SidPrefix + a.Uid, a.Home))];

    public BackupKnownFolderPath? KnownFolderPath(BackupProfile profile, string knownFolder)
    {
        var leaf = knownFolder switch
        {
            "documents" => "Documents",
            "desktop" => "Desktop",
            "pictures" => "Pictures",
            "downloads" => "Downloads",
            _ => null,
        };
        return leaf is null || profile is null ? null : new BackupKnownFolderPath(Path.Combine(profile.ProfilePath, leaf), HiveLoaded: true);
    }

    public IReadOnlyList<string> AllowedRoots() =>
        registry.GetMultiString(@"SOFTWARE\GaldaTro\PatchManagement\Config\Backup", WindowsBackupHost.AllowedRootsValue)?
            .Where(v => !string.IsNullOrWhiteSpace(v)).ToList() ?? [];

    public bool LegacyFileBackupInstalled() => false;

    public string? AccountName(string sid) =>
        sid is not null && sid.StartsWith(SidPrefix, StringComparison.Ordinal) && int.TryParse(sid[SidPrefix.Length..], out var uid)
            ? Accounts().FirstOrDefault(a => a.Uid == uid).Name
            : null;

    private IEnumerable<(string Name, int Uid, string Home)> Accounts()
    {
        if (!File.Exists(passwd)) yield break;
        foreach (var line in File.ReadLines(passwd))
        {
            var f = line.Split(':');
            if (f.Length >= 7 && int.TryParse(f[2], out var uid))
                yield return (f[0], uid, f[5]);
        }
    }
}
