namespace Patch.Management.Core.Licensing;

/// <summary>Licensed features of an entitlement.</summary>
public enum PmFeature
{
    /// <summary>The site's backup module (wire name <c>backup</c>).</summary>
    Backup,
    /// <summary>Backing up this device as a backup client (wire name <c>backup_client</c>).</summary>
    BackupClient
}
