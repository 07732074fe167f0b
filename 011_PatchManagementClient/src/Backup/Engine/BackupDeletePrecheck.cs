using Patch.Management.Client.Backup.Index;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>
/// Before trusting an absence-based authorization, the root has to look like a
/// healthy backup source: it still exists, has the same identity, was scanned
/// to the very end and is not empty.
/// </summary>
public static class BackupDeletePrecheck
{
    /// <summary>
    /// Null when the backup root is healthy; a machine-readable reason
    /// otherwise. <paramref name="root"/> is not consulted.
    /// </summary>
    public static string? HoldReason(
        BackupRootRow root,
        BackupRootProbe? probe,
        bool identityChanged,
        BackupScanResult? scan)
    {
        // The checks run from most to least basic, so a root with several problems reports the
        // first, such as root_missing before scan_incomplete.
        if (probe is null || probe.Error is not null) return "root_missing";
        if (identityChanged) return "root_replaced";
        // A missing scan counts as incomplete, so the absence of files is not trusted without a
        // full pass.
        if (scan is null || !scan.Complete) return "scan_incomplete";
        if (scan.RootEmpty) return "root_empty";
        // A null return means the root passed every check.
        return null; // healthy → may clear / proceed
    }
}
