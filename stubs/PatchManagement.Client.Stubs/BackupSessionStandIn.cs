// Stands in for the user sessions a restore waits for (011 WindowsBackupSessionFinder: Terminal
// Services) off Windows: the person S-1-22-1-<uid> is logged on while /run/user/<uid> exists (the
// login manager keeps it for the time of a session); the session number is the uid.
using Patch.Management.Client.Backup.Restore;

namespace Patch.Management.Client.Stubs;

public sealed class BackupSessionStandIn(string runtimeRoot = "/run/user") : IBackupSessionFinder
{
    public int? SessionOf(string? sid) =>
        sid is not null && sid.StartsWith(BackupHostStandIn.SidPrefix, StringComparison.Ordinal)
        && int.TryParse(sid[BackupHostStandIn.SidPrefix.Length..], out var uid) && Directory.Exists(Path.Combine(runtimeRoot, uid.ToString()))
            ? uid : null;
}
