using System.Drawing;
using Microsoft.Win32;
using Patch.Management.Core.Tray;

namespace Patch.Management.ClientSystemTray;

/// <summary>The tray's colours in the light and the dark Windows theme.</summary>
internal sealed class TrayPalette
{
    static readonly TrayPalette LightPalette = new(false)
    {
        Page = Color.FromArgb(243, 243, 243),
        Surface = Color.FromArgb(251, 251, 251),
        Sunken = Color.FromArgb(235, 235, 235),
        Stroke = Color.FromArgb(218, 218, 218),
        ControlHover = Color.FromArgb(229, 241, 251),
        ControlPressed = Color.FromArgb(204, 228, 247),
        Text = Color.FromArgb(27, 27, 27),
        Text2 = Color.FromArgb(96, 96, 96),
        TextOnAccent = Color.White,
        Accent = Color.FromArgb(0, 95, 184),
        Ok = Color.FromArgb(15, 123, 15),
        Warning = Color.FromArgb(157, 93, 0),
        Error = Color.FromArgb(196, 43, 28)
    };

    static readonly TrayPalette DarkPalette = new(true)
    {
        Page = Color.FromArgb(32, 32, 32),
        Surface = Color.FromArgb(43, 43, 43),
        Sunken = Color.FromArgb(28, 28, 28),
        Stroke = Color.FromArgb(61, 61, 61),
        ControlHover = Color.FromArgb(55, 65, 77),
        ControlPressed = Color.FromArgb(45, 55, 66),
        Text = Color.FromArgb(255, 255, 255),
        Text2 = Color.FromArgb(197, 197, 197),
        TextOnAccent = Color.Black,
        Accent = Color.FromArgb(96, 205, 255),
        Ok = Color.FromArgb(108, 203, 95),
        Warning = Color.FromArgb(252, 225, 0),
        Error = Color.FromArgb(255, 153, 164)
    };

    TrayPalette(bool dark) => Dark = dark;

    /// <summary>The palette of the theme Windows apps use now; the same instance while the theme stays.</summary>
    public static TrayPalette Current => AppsUseDarkTheme() ? DarkPalette : LightPalette;

    public bool Dark { get; }
    public Color Page { get; private set; }
    public Color Surface { get; private set; }
    public Color Sunken { get; private set; }
    public Color Stroke { get; private set; }
    public Color ControlHover { get; private set; }
    public Color ControlPressed { get; private set; }
    public Color Text { get; private set; }
    public Color Text2 { get; private set; }
    public Color TextOnAccent { get; private set; }
    public Color Accent { get; private set; }
    public Color Ok { get; private set; }
    public Color Warning { get; private set; }
    public Color Error { get; private set; }

    /// <summary>The colour a status in the given tone is written in.</summary>
    public Color Fore(TrayTone tone) => tone switch
    {
        TrayTone.Ok => Ok,
        TrayTone.Busy => Accent,
        TrayTone.Warning => Warning,
        TrayTone.Error => Error,
        _ => Text2
    };

    // Windows keeps the apps' theme as AppsUseLightTheme = 0 for dark; no value (older Windows, Mono) is light.
    static bool AppsUseDarkTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
