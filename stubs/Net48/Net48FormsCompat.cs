// Compat for the net48 WinForms programs: the .NET 5+ WinForms members their sources call and .NET Framework
// 4.8 lacks, under the same names so the calls compile as written. Apart from Net48Compat.cs, which the
// net48 projects without WinForms build too.
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    /// <summary>The .NET 5+ DPI modes.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    internal static class Net48FormsCompat
    {
        extension(Application)
        {
            /// <summary>
            /// Sets the process's DPI awareness before the first window, as .NET 5+ does; false where it cannot
            /// be set (off Windows, before Windows 10 1703, or already set).
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode mode)
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
                // The DPI_AWARENESS_CONTEXT values: unaware -1, system -2, per monitor -3, per monitor v2 -4,
                // unaware GDI scaled -5.
                var context = mode switch
                {
                    HighDpiMode.DpiUnaware => -1,
                    HighDpiMode.SystemAware => -2,
                    HighDpiMode.PerMonitor => -3,
                    HighDpiMode.PerMonitorV2 => -4,
                    _ => -5
                };
                try
                {
                    return SetProcessDpiAwarenessContext(new IntPtr(context));
                }
                catch (EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    }
}

// For the backup client (008): the .NET 9 colour mode. WinForms on .NET Framework draws no dark mode, so
// setting the mode changes nothing and the windows are never dark.
namespace System.Windows.Forms
{
    /// <summary>The .NET 9 colour modes.</summary>
    internal enum SystemColorMode
    {
        Classic,
        System,
        Dark
    }

    internal static class Net48FormsCompatBackup
    {
        extension(Application)
        {
            public static void SetColorMode(SystemColorMode mode)
            {
            }

            public static bool IsDarkModeEnabled => false;
        }
    }
}
