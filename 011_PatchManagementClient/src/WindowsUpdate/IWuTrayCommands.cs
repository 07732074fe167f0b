using Patch.Management.Client.Pipes;
using Patch.Management.Core.Helpers.IPC;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>The Windows Update part of the tray's status pipe: its status, and the WU_ commands.</summary>
public interface IWuTrayCommands
{
    /// <summary>The status the tray shows; null when Windows Update is not available here.</summary>
    WuTrayStatus? Status();

    /// <summary>Runs one WU_ command of a caller the pipe identified.</summary>
    Task<WuCommandResponse> HandleAsync(string action, string? markerId, WuPipeCaller caller, CancellationToken ct);
}
