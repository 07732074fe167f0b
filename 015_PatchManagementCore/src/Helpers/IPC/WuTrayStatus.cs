namespace Patch.Management.Core.Helpers.IPC;

/// <summary>
/// The Windows Update part of the tray's status, filled by the client's Windows Update tray handler
/// and shown by the tray (<c>Core.Tray.WuTrayView</c>). Plain setters: the net48 tray reads it too.
/// </summary>
public class WuTrayStatus
{
    /// <summary>idle, downloading, installing, restart_required or failed.</summary>
    public string? State { get; set; }
    /// <summary>The update the state is about (e.g. "KB5034441"); null when none.</summary>
    public string? Kb { get; set; }
    /// <summary>The reboot cycle the state belongs to: the marker a WU_ command names back.</summary>
    public string? Cycle { get; set; }
    /// <summary>While a restart is required: notify, prompt, scheduled or force_at_deadline.</summary>
    public string? RebootMode { get; set; }
    /// <summary>When Windows restarts by itself; null while the restart waits for the user.</summary>
    public DateTimeOffset? DueUtc { get; set; }
    /// <summary>The service takes <see cref="WuPipeCommands.RestartNow"/> for this cycle.</summary>
    public bool CanRestartNow { get; set; }
    /// <summary>The service takes <see cref="WuPipeCommands.Defer"/> for this cycle.</summary>
    public bool CanDefer { get; set; }
    public int DeferralsLeft { get; set; }
    /// <summary>Why the last install failed; null otherwise.</summary>
    public string? Error { get; set; }
}
