using Patch.Management.Core.Backup;

namespace Patch.Management.Core.Tray;

/// <summary>The backup part of the tray: its section and the backup programs it opens.</summary>
public static class BackupTrayView
{
    /// <summary>The backup client (008), installed beside the tray.</summary>
    public const string GuiFile = "Patch.Management.BackupClient.exe";
    /// <summary>The backup console (009), installed with the PM server.</summary>
    public const string ConsoleFile = "Patch.Management.BackupConsole.exe";

    public static string? GuiPath(string? baseDirectory) =>
        string.IsNullOrEmpty(baseDirectory) ? null : System.IO.Path.Combine(baseDirectory, GuiFile);

    /// <summary>The console in the PM server's install folder; null when the server is not installed here.</summary>
    public static string? ConsolePath(string? serverInstallPath) =>
        string.IsNullOrWhiteSpace(serverInstallPath) ? null : System.IO.Path.Combine(serverInstallPath!.Trim(), ConsoleFile);

    public static TrayBackupSection Section(BackupTrayStatus? status, bool guiInstalled, bool consoleInstalled,
        BackupNoticeToast? notice, DateTimeOffset now)
    {
        var section = new TrayBackupSection { OpenConsole = consoleInstalled };
        if (status is null) return section;
        section.Visible = true;
        section.OpenBackup = guiInstalled;
        section.Tag = Tag(status);
        section.Notice = notice is not null;
        section.Headline = notice?.Title
            ?? (status.State == "paused" && status.PausedUntilMs is { } until
                ? "Paused until " + TrayFlyoutView.At(DateTimeOffset.FromUnixTimeMilliseconds(until), now)
                : status.LastSuccessMs is { } last
                    ? "Last backup " + TrayFlyoutView.At(DateTimeOffset.FromUnixTimeMilliseconds(last), now)
                    : "No backup yet");
        section.Detail = notice?.Text
            ?? (status.PendingFiles > 0 ? status.PendingFiles + " files waiting to be backed up" : null);
        return section;
    }

    static TrayTag Tag(BackupTrayStatus status)
    {
        if (status.Running) return new TrayTag { Text = "Backing up", Tone = TrayTone.Busy };
        return status.State switch
        {
            "idle" => status.LastSuccessMs is null
                ? new TrayTag { Text = "Waiting" }
                : new TrayTag { Text = "Protected", Tone = TrayTone.Ok },
            "paused" => new TrayTag { Text = "Paused", Tone = TrayTone.Warning },
            "server_unreachable" => new TrayTag { Text = "Server unreachable", Tone = TrayTone.Warning },
            "quota_exceeded" => new TrayTag { Text = "Storage full", Tone = TrayTone.Error },
            "not_licensed" => new TrayTag { Text = "Not licensed" },
            "not_enrolled" => new TrayTag { Text = "Waiting for approval" },
            _ => new TrayTag { Text = (status.State ?? string.Empty).Replace('_', ' ') }
        };
    }
}
