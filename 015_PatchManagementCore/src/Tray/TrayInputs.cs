using Patch.Management.Core.Models;

namespace Patch.Management.Core.Tray;

/// <summary>What one view of the tray is built from.</summary>
public sealed class TrayInputs
{
    /// <summary>The service's last status answer; null when it did not answer.</summary>
    public ClientStatusResponse? Snapshot { get; set; }
    public IReadOnlyList<PackageActivity> Packages { get; set; } = new PackageActivity[0];
    /// <summary>The backup client (008) is installed beside the tray.</summary>
    public bool GuiInstalled { get; set; }
    /// <summary>The backup console (009) is installed with the PM server.</summary>
    public bool ConsoleInstalled { get; set; }
    /// <summary>The backup notice the tray last showed; null when none is to be shown.</summary>
    public BackupNoticeToast? Notice { get; set; }
    public DateTimeOffset Now { get; set; }
}
