namespace Patch.Management.Core.Helpers.IPC;

/// <summary>
/// The Windows Update part of the tray's status: the install phase of the release this host works
/// on, and the restart it waits for, with what the user may do about it. <see cref="Marker"/> names
/// the restart the tray shows; a WU command carries it back, so an answer never reaches a newer one.
/// </summary>
public class WuTrayStatus
{
    /// <summary>idle, staging, installing, pending_reboot, verifying, installed, blocked or failed.</summary>
    public string? Phase { get; set; }
    public string? Kb { get; set; }
    /// <summary>Why the phase is blocked or failed, as a code.</summary>
    public string? Reason { get; set; }
    /// <summary>A restart finishes the install.</summary>
    public bool RebootPending { get; set; }
    /// <summary>The restart mode in effect: none, notify, prompt, scheduled or force_at_deadline.</summary>
    public string? RebootMode { get; set; }
    /// <summary>When the restart happens, once it is counting down.</summary>
    public DateTimeOffset? RebootDueUtc { get; set; }
    public DateTimeOffset? DeferredUntilUtc { get; set; }
    public string? Marker { get; set; }
    public bool CanRebootNow { get; set; }
    public bool CanDefer { get; set; }
    public int DeferralsLeft { get; set; }
}
