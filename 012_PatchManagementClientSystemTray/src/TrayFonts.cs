using System.Drawing;

namespace Patch.Management.ClientSystemTray;

/// <summary>The fonts of one tray window; disposed with it.</summary>
internal sealed class TrayFonts : IDisposable
{
    const string Family = "Segoe UI";

    public Font Body { get; } = new(Family, 9f);
    public Font Small { get; } = new(Family, 8f);
    public Font Strong { get; } = new(Family, 9f, FontStyle.Bold);
    public Font Title { get; } = new(Family, 14f);

    public void Dispose()
    {
        Body.Dispose();
        Small.Dispose();
        Strong.Dispose();
        Title.Dispose();
    }
}
