using System.Windows.Forms;

namespace Patch.Management.ClientSystemTray;

/// <summary>The notification icon's context menu: text items only, themed by <see cref="TrayMenuTheme"/>.</summary>
internal sealed class TrayMenuStrip : ContextMenuStrip
{
    public TrayMenuStrip()
    {
        ShowImageMargin = false;
        ShowCheckMargin = false;
    }
}
