using System.Drawing;
using Patch.Management.Core.Tray;

namespace Patch.Management.ClientSystemTray;

/// <summary>
/// The notification icon's images. The icon handed out last stays alive while the notification icon shows
/// it; the ones before it are disposed by <see cref="DisposeStale"/>, once the new one is set.
/// </summary>
internal sealed class TrayIcons : IDisposable
{
    readonly List<Icon> _stale = new();
    Icon? _current;

    public Icon For(TrayBadge badge, int size)
    {
        if (_current is not null) _stale.Add(_current);
        _current = TrayIconFiles.Badged(badge, size);
        return _current;
    }

    public void DisposeStale()
    {
        foreach (var icon in _stale) icon.Dispose();
        _stale.Clear();
    }

    public void Dispose()
    {
        DisposeStale();
        _current?.Dispose();
        _current = null;
    }
}
