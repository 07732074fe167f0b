using Patch.Management.Client.Pipes;
using Patch.Management.Core.Backup;

namespace Patch.Management.Client.Backup;

/// <summary>The backup part of the tray's status pipe: its status, and the BK_ commands.</summary>
public interface IBackupTrayCommands
{
    /// <summary>The status the tray shows; null when backup is not available. <paramref name="caller"/> is null when not trusted.</summary>
    BackupTrayStatus? Status(WuPipeCaller? caller);

    Task<BackupTrayResponse> HandleAsync(BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct);
}

/// <summary>Backup where this service runs none: no status, and every command answered backup_unavailable.</summary>
public sealed class BackupTrayCommandsOff : IBackupTrayCommands
{
    public BackupTrayStatus? Status(WuPipeCaller? caller) => null;

    public Task<BackupTrayResponse> HandleAsync(BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct) =>
        Task.FromResult(BackupTrayResponse.Refused("backup_unavailable"));
}
