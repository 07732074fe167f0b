/*
 * Wraps a backup device record as the caller of a request and exposes that device's id.
 */
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

internal sealed class BackupCaller(BackupDeviceRecord device) : IBackupCaller
{
    public System.Guid DeviceId => Device.device_id;
    public BackupDeviceRecord Device { get; } = device;
}
