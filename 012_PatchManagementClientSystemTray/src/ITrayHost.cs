using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Tray;

namespace Patch.Management.ClientSystemTray;

/// <summary>What the tray's windows (the flyout and the details window) ask of the tray.</summary>
internal interface ITrayHost
{
    /// <summary>What to show, rebuilt on every status refresh.</summary>
    TrayFlyoutModel Model { get; }
    /// <summary>Raised after the model or the palette changed.</summary>
    event EventHandler? Changed;
    bool Elevated { get; }
    TrayPalette Palette { get; }
    void OpenServerAddress();
    void OpenDetails();
    void OpenBackup();
    void OpenConsole();
    /// <summary>Takes the shown backup notice off the flyout.</summary>
    void DismissNotice();
    Task<WuCommandResponse?> SendWuAsync(string request);
    Task<RebootCommandResponse?> SendRebootAsync(string request);
    Task<ServerPinResult> SaveServerAddressAsync(string address);
    void ShowServerAddressResult(ServerPinResult result);
}
