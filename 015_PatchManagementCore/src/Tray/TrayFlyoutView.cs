using System.Globalization;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Models;

namespace Patch.Management.Core.Tray;

/// <summary>Builds what the tray shows from the service's status and the files beside the tray.</summary>
public static class TrayFlyoutView
{
    /// <summary>The longest tooltip a notification icon takes on .NET Framework.</summary>
    public const int TooltipLength = 63;

    public static TrayFlyoutModel Build(TrayInputs inputs)
    {
        if (inputs is null) throw new ArgumentNullException(nameof(inputs));
        var snapshot = inputs.Snapshot;
        var model = new TrayFlyoutModel
        {
            ServerAddress = (snapshot?.ServerAddress ?? string.Empty).Trim(),
            Connected = snapshot is { Connected: true },
            Connecting = snapshot is { Connected: false, Contact: "pending" },
            Wu = WuTrayView.Section(snapshot?.Wu, inputs.Now),
            Reboot = TrayRebootView.Section(snapshot?.Reboot, inputs.Now),
            Backup = BackupTrayView.Section(snapshot?.Backup, inputs.GuiInstalled, inputs.ConsoleInstalled,
                inputs.Notice, inputs.Now),
            Packages = Packages(inputs.Packages)
        };
        model.ConnectionText = snapshot is null ? "The PM service is not running"
            : model.Connected ? "Connected to the PM server"
            : model.Connecting ? "Looking for the PM server..."
            : "The PM server does not answer";
        model.MenuStatus = model.ConnectionText;
        model.MenuServer = model.ServerAddress.Length > 0 ? "PM server: " + model.ServerAddress : null;
        model.MenuWu = model.Wu.Visible ? "Windows updates: " + model.Wu.Tag.Text : null;
        model.MenuReboot = model.Reboot.Visible ? model.Reboot.Headline : null;

        var attention = model.Reboot.Visible || model.Backup.Notice || model.Packages.Failed > 0
            || model.Wu.Tag.Tone is TrayTone.Warning or TrayTone.Error;
        model.Badge = snapshot is null ? TrayBadge.Error
            : attention ? TrayBadge.Attention
            : !model.Connected && !model.Connecting ? TrayBadge.Error
            : model.Connecting || model.Wu.Tag.Tone == TrayTone.Busy || model.Backup.Tag.Tone == TrayTone.Busy
                ? TrayBadge.Busy
                : TrayBadge.None;
        var line = model.Reboot.Visible ? "Restart requested"
            : model.Wu.Tag.Tone is TrayTone.Warning or TrayTone.Error ? "Windows updates: " + model.Wu.Tag.Text
            : model.ConnectionText;
        var tooltip = "Patch Management" + Environment.NewLine + line;
        model.Tooltip = tooltip.Length > TooltipLength ? tooltip.Substring(0, TooltipLength) : tooltip;
        return model;
    }

    /// <summary>Why the server address was not saved; null when it was.</summary>
    public static string? AddressError(ServerPinResult result, bool elevated) => result switch
    {
        ServerPinResult.Saved => null,
        ServerPinResult.InvalidAddress => "That is not an IP address.",
        ServerPinResult.Declined => "The address was not saved: administrator rights were declined.",
        _ => elevated
            ? "The address could not be saved."
            : "Saving the address needs administrator rights."
    };

    static TrayPackages Packages(IReadOnlyList<PackageActivity>? packages)
    {
        var result = new TrayPackages();
        var rows = new List<TrayPackageRow>();
        foreach (var package in packages ?? new PackageActivity[0])
        {
            if (package is null) continue;
            var tone = Tone(package.Status);
            if (tone == TrayTone.Ok) result.Installed++;
            else if (tone == TrayTone.Error) result.Failed++;
            else result.Pending++;
            rows.Add(new TrayPackageRow
            {
                Name = package.Name ?? package.Id ?? string.Empty,
                Status = Text(package.Status),
                Tone = tone
            });
        }
        result.Rows = rows;
        return result;
    }

    static TrayTone Tone(PackageStatus status) => status switch
    {
        PackageStatus.AlreadyInstalled => TrayTone.Ok,
        PackageStatus.Failed or PackageStatus.DownloadProcessFailed => TrayTone.Error,
        PackageStatus.New => TrayTone.Neutral,
        _ => TrayTone.Busy
    };

    static string Text(PackageStatus status) => status switch
    {
        PackageStatus.New => "New",
        PackageStatus.ReadyToDownload => "Waiting to download",
        PackageStatus.DownloadSucceed => "Downloaded",
        PackageStatus.DownloadProcessFailed => "Download failed",
        PackageStatus.ReadyToInstall => "Ready to install",
        PackageStatus.AlreadyInstalled => "Installed",
        PackageStatus.Failed => "Failed",
        _ => status.ToString()
    };

    /// <summary>A time as the tray writes it: the local time, with the day when it is not today.</summary>
    public static string At(DateTimeOffset at, DateTimeOffset now)
    {
        var local = at.ToLocalTime();
        var time = local.ToString("t", CultureInfo.CurrentCulture);
        return local.Date == now.ToLocalTime().Date ? time : local.ToString("ddd", CultureInfo.CurrentCulture) + " " + time;
    }

    public static string Times(int count) => count == 1 ? "once" : count + " times";
}
