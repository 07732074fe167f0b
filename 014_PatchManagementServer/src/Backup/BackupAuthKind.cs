using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>How a backup route is authenticated: by the site's LAN signature alone (hello, enroll),
/// or by an enrolled device's signature on top of it.</summary>
public enum BackupAuthKind
{
    SiteOnly,
    Device
}

/// <summary>The device a backup request was verified for, published by
/// <see cref="BackupDeviceAuthMiddleware"/> once its signature and body check out.</summary>
public interface IBackupCaller
{
    System.Guid DeviceId { get; }
    BackupDeviceRecord Device { get; }
}

/// <summary>What <see cref="BackupDeletionGuard"/> decides for one batch of tombstones.</summary>
public enum BackupDeletionDecision
{
    Apply,
    HoldRootMissing,
    HoldMassDelete
}
