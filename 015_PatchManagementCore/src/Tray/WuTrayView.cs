using Patch.Management.Core.Helpers.IPC;

namespace Patch.Management.Core.Tray;

/// <summary>The Windows Update part of the tray: its section, menu line and balloon.</summary>
public static class WuTrayView
{
    /// <summary>
    /// True when the status has just come to a restart or a failure the user should hear of: a new
    /// state, cycle or update since the last status.
    /// </summary>
    public static bool ShowBalloon(WuTrayStatus? previous, WuTrayStatus? current) =>
        current is { State: "restart_required" or "failed" }
        && (previous is null || previous.State != current.State || previous.Cycle != current.Cycle
            || previous.Kb != current.Kb);

    public static string Headline(WuTrayStatus? wu) => Headline(wu, DateTimeOffset.UtcNow);

    static string Headline(WuTrayStatus? wu, DateTimeOffset now)
    {
        if (wu is null) return "Windows updates are not managed here.";
        var update = string.IsNullOrEmpty(wu.Kb) ? "Updates" : wu.Kb!;
        return wu.State switch
        {
            "idle" => "Windows is up to date.",
            "downloading" => update + ": downloading.",
            "installing" => update + ": installing.",
            "restart_required" => wu.DueUtc is { } due
                ? update + " installed. Windows restarts at " + TrayFlyoutView.At(due, now) + "."
                : update + " installed. Restart to finish.",
            "failed" => update + " did not install.",
            _ => update + ": " + (wu.State ?? "unknown").Replace('_', ' ') + "."
        };
    }

    public static TrayWuSection Section(WuTrayStatus? wu, DateTimeOffset now)
    {
        if (wu is null) return new TrayWuSection();
        return new TrayWuSection
        {
            Visible = true,
            Tag = wu.State switch
            {
                "idle" => new TrayTag { Text = "Up to date", Tone = TrayTone.Ok },
                "downloading" or "installing" => new TrayTag { Text = "Installing", Tone = TrayTone.Busy },
                "restart_required" => new TrayTag { Text = "Restart needed", Tone = TrayTone.Warning },
                "failed" => new TrayTag { Text = "Failed", Tone = TrayTone.Error },
                _ => new TrayTag { Text = (wu.State ?? "unknown").Replace('_', ' ') }
            },
            Headline = Headline(wu, now),
            HeadlineVisible = wu.State != "idle",
            Detail = wu.State == "failed" ? wu.Error
                : wu.CanDefer && wu.DeferralsLeft > 0 ? "You can put the restart off " + TrayFlyoutView.Times(wu.DeferralsLeft) + "."
                : null,
            Marker = wu.Cycle,
            CanRestartNow = wu.CanRestartNow && !string.IsNullOrEmpty(wu.Cycle),
            CanDefer = wu.CanDefer && !string.IsNullOrEmpty(wu.Cycle)
        };
    }
}
