using Patch.Management.Core.Reboot;

namespace Patch.Management.Core.Tray;

/// <summary>An administrator's restart request in the tray: its section, menu line and balloon.</summary>
public static class TrayRebootView
{
    public static TrayRebootSection Section(RebootTrayStatus? reboot, DateTimeOffset now)
    {
        if (reboot?.State is null) return new TrayRebootSection();
        var forced = reboot.Mode == "forced";
        return new TrayRebootSection
        {
            Visible = true,
            Headline = reboot.State == "rebooting" || reboot.DueUtc is null ? "Restarting now"
                : forced ? "Restart at " + TrayFlyoutView.At(reboot.DueUtc.Value, now)
                : "Restart by " + TrayFlyoutView.At(reboot.DueUtc.Value, now),
            Detail = reboot.CanPostpone
                ? "You can postpone " + TrayFlyoutView.Times(reboot.PostponesLeft) + ", up to "
                  + reboot.PostponeMinutesLeft + " minutes in all."
                : forced ? "Save your work: this restart cannot be postponed." : null,
            CanRestartNow = reboot.CanRestartNow,
            CanPostpone = reboot.CanPostpone && reboot.PostponeSteps is { Count: > 0 },
            PostponeSteps = reboot.CanPostpone ? new List<int>(reboot.PostponeSteps ?? new List<int>()) : new List<int>()
        };
    }

    /// <summary>
    /// The balloon text for a request the user has not been told of in this form (a new request, a
    /// postpone, a new due time, the restart itself); null when there is nothing new.
    /// </summary>
    public static string? Toast(RebootTrayStatus? reboot, DateTimeOffset now, TrayRebootToasts shown)
    {
        if (shown is null) throw new ArgumentNullException(nameof(shown));
        var key = reboot?.State is null ? null : reboot.State + "|" + reboot.Mode + "|" + reboot.DueUtc?.UtcTicks;
        if (key == shown.Last) return null;
        shown.Last = key;
        if (key is null) return null;
        var section = Section(reboot, now);
        return section.Detail is null ? section.Headline + "." : section.Headline + ". " + section.Detail;
    }
}

/// <summary>Which restart request the tray last told the user of.</summary>
public sealed class TrayRebootToasts
{
    internal string? Last { get; set; }
}
