namespace Patch.Management.Core.Helpers.IPC;

/// <summary>An administrator's restart request as the tray shows it.</summary>
public class RebootTrayStatus
{
    /// <summary>"countdown", "postponed" or "rebooting"; null when nothing is pending.</summary>
    public string? State { get; set; }
    /// <summary>"graceful" (the user may postpone) or "forced".</summary>
    public string? Mode { get; set; }
    public DateTimeOffset? DueUtc { get; set; }
    public bool CanRestartNow { get; set; }
    public bool CanPostpone { get; set; }
    public int PostponesLeft { get; set; }
    public int PostponeMinutesLeft { get; set; }
    /// <summary>The postpone lengths (minutes) the tray offers.</summary>
    public List<int> PostponeSteps { get; set; } = new();
}
