namespace Patch.Management.Core.Reboot;

/// <summary>
/// An operator restart request as the tray shows it: its phase, mode and due time, and what the
/// user may still do. The .NET Framework tray reads it too.
/// </summary>
public sealed class RebootTrayStatus
{
    /// <summary>countdown, postponed or rebooting; null when there is nothing to show.</summary>
    public string? State { get; set; }

    /// <summary>graceful or forced.</summary>
    public string? Mode { get; set; }

    public DateTimeOffset? DueUtc { get; set; }

    public bool CanRestartNow { get; set; }

    public bool CanPostpone { get; set; }

    public int PostponesLeft { get; set; }

    public int PostponeMinutesLeft { get; set; }

    /// <summary>The postpone lengths on offer, in minutes, none longer than what is left.</summary>
    public List<int> PostponeSteps { get; set; } = [];
}
