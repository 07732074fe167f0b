using Patch.Management.Core.Helpers.IPC;

namespace Patch.Management.Core.Tray;

/// <summary>The Windows Update part of the tray: its section, menu line and balloon.</summary>
public static class WuTrayView
{
    /// <summary>
    /// True when the status has just come to something the user should hear of: a restart pending (a new
    /// one, or a new due time), an install that failed, or one that finished.
    /// </summary>
    public static bool ShowBalloon(WuTrayStatus? previous, WuTrayStatus? current)
    {
        if (current is null) return false;
        if (current.RebootPending)
            return previous is not { RebootPending: true } || previous.Marker != current.Marker
                || previous.RebootDueUtc != current.RebootDueUtc;
        return current.Phase != previous?.Phase
            && (current.Phase == "failed" || current.Phase == "installed" && previous is not null);
    }

    public static string Headline(WuTrayStatus? wu) => Headline(wu, DateTimeOffset.UtcNow);

    static string Headline(WuTrayStatus? wu, DateTimeOffset now)
    {
        if (wu is null) return "Windows updates are not managed here.";
        var update = string.IsNullOrEmpty(wu.Kb) ? "Updates" : wu.Kb!;
        if (wu.RebootPending)
            return wu.RebootDueUtc is { } due ? update + " installed. Windows restarts at " + TrayFlyoutView.At(due, now) + "."
                : wu.DeferredUntilUtc is { } until ? update + " installed. Restart put off until " + TrayFlyoutView.At(until, now) + "."
                : update + " installed. Restart to finish.";
        return wu.Phase switch
        {
            "idle" => "Windows is up to date.",
            "staging" => update + ": preparing.",
            "installing" or "pending_reboot" => update + ": installing.",
            "verifying" => update + ": checking the install.",
            "installed" => update + " installed.",
            "blocked" => update + ": waiting.",
            "failed" => update + " did not install.",
            _ => update + ": " + Words(wu.Phase) + "."
        };
    }

    public static TrayWuSection Section(WuTrayStatus? wu, DateTimeOffset now)
    {
        if (wu is null) return new TrayWuSection();
        return new TrayWuSection
        {
            Visible = true,
            Tag = wu.RebootPending ? new TrayTag { Text = "Restart needed", Tone = TrayTone.Warning }
                : wu.Phase switch
                {
                    "idle" or "installed" => new TrayTag { Text = "Up to date", Tone = TrayTone.Ok },
                    "staging" or "installing" or "pending_reboot" or "verifying" =>
                        new TrayTag { Text = "Installing", Tone = TrayTone.Busy },
                    "blocked" => new TrayTag { Text = "Waiting" },
                    "failed" => new TrayTag { Text = "Failed", Tone = TrayTone.Error },
                    _ => new TrayTag { Text = Words(wu.Phase) }
                },
            Headline = Headline(wu, now),
            HeadlineVisible = wu.RebootPending || wu.Phase != "idle",
            Detail = wu.RebootPending && wu.CanDefer && wu.DeferralsLeft > 0
                ? "You can put the restart off " + TrayFlyoutView.Times(wu.DeferralsLeft) + "."
                : wu.Phase is "blocked" or "failed" && !string.IsNullOrEmpty(wu.Reason) ? "Reason: " + Words(wu.Reason) + "."
                : null,
            Marker = wu.Marker,
            CanRestartNow = wu.CanRebootNow && !string.IsNullOrEmpty(wu.Marker),
            CanDefer = wu.CanDefer && !string.IsNullOrEmpty(wu.Marker)
        };
    }

    static string Words(string? code) => (code ?? "unknown").Replace('_', ' ');
}
