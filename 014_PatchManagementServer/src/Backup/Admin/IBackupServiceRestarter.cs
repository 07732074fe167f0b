namespace Patch.Management.Server.Backup.Admin;

/// <summary>Restarts the PM server service a moment after the answer that asked for it went out.</summary>
public interface IBackupServiceRestarter
{
    /// <summary>True when the restart is on its way; false with the reason when it could not be started.</summary>
    bool Schedule(TimeSpan delay, out string? error);
}
