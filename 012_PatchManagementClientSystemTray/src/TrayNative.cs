using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Patch.Management.ClientSystemTray;

/// <summary>The side of the screen the taskbar sits on.</summary>
internal enum TrayEdge
{
    Left,
    Top,
    Right,
    Bottom
}

/// <summary>
/// The Windows shell and window manager calls of the tray (user32, shell32, dwmapi). Off Windows (Mono) there
/// are none: the places read as unknown, the sizes as WinForms gives them, and the title bar stays as it is.
/// </summary>
internal static class TrayNative
{
    static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>The size of a small icon in pixels (16 at 96 DPI), which the notification area shows.</summary>
    public static int SmallIconSize()
    {
        if (!Windows) return SystemInformation.SmallIconSize.Width;
        var size = GetSystemMetrics(SM_CXSMICON);
        return size > 0 ? size : 16;
    }

    /// <summary>Where the notification icon is on the screen; null when the shell does not say.</summary>
    public static Rectangle? IconRectangle(NotifyIcon icon)
    {
        if (!Windows) return null;
        // NotifyIcon keeps the window and the id it registers with the shell to itself.
        var window = typeof(NotifyIcon).GetField("window", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.GetValue(icon) as NativeWindow;
        var id = typeof(NotifyIcon).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(icon);
        if (window is null || window.Handle == IntPtr.Zero || id is not int uid) return null;
        var identifier = new NOTIFYICONIDENTIFIER
        {
            cbSize = Marshal.SizeOf<NOTIFYICONIDENTIFIER>(),
            hWnd = window.Handle,
            uID = uid
        };
        try
        {
            return Shell_NotifyIconGetRect(ref identifier, out var rect) == 0 ? rect.ToRectangle() : null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The notification area of the taskbar; null when it is not found.</summary>
    public static Rectangle? NotificationArea()
    {
        if (!Windows) return null;
        var taskbar = FindWindow("Shell_TrayWnd", null);
        var area = taskbar == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null);
        return area != IntPtr.Zero && GetWindowRect(area, out var rect) ? rect.ToRectangle() : null;
    }

    /// <summary>The taskbar and the edge it sits on; null when there is none.</summary>
    public static (Rectangle Bounds, TrayEdge Edge)? Taskbar()
    {
        if (!Windows) return null;
        var data = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>() };
        if (SHAppBarMessage(ABM_GETTASKBARPOS, ref data) == IntPtr.Zero) return null;
        return (data.rc.ToRectangle(), (TrayEdge)data.uEdge);
    }

    /// <summary>Asks for a dark or light title bar (Windows 10 1809 and later; ignored elsewhere).</summary>
    public static void DarkTitleBar(IntPtr window, bool dark)
    {
        if (!Windows || window == IntPtr.Zero) return;
        var value = dark ? 1 : 0;
        try
        {
            // DWMWA_USE_IMMERSIVE_DARK_MODE: 20, and 19 before Windows 10 20H1.
            if (DwmSetWindowAttribute(window, 20, ref value, sizeof(int)) != 0)
                DwmSetWindowAttribute(window, 19, ref value, sizeof(int));
        }
        catch (DllNotFoundException)
        {
        }
    }

    const int SM_CXSMICON = 49;
    const int ABM_GETTASKBARPOS = 5;

    [StructLayout(LayoutKind.Sequential)]
    struct RECT
    {
        public int Left, Top, Right, Bottom;

        public Rectangle ToRectangle() => Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NOTIFYICONIDENTIFIER
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uID;
        public Guid guidItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public int uCallbackMessage;
        public int uEdge;
        public RECT rc;
        public IntPtr lParam;
    }

    [DllImport("user32.dll")]
    static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string? windowName);

    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr window, out RECT rect);

    [DllImport("shell32.dll")]
    static extern int Shell_NotifyIconGetRect(ref NOTIFYICONIDENTIFIER identifier, out RECT rect);

    [DllImport("shell32.dll")]
    static extern IntPtr SHAppBarMessage(int message, ref APPBARDATA data);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
