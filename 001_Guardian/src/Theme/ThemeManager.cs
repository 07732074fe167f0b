using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Guardian.Theme
{
    /// <summary>
    /// Applies the program's colours: a light or a dark palette, merged together with
    /// the brand dictionary into the application's resources. The palette follows the
    /// user's choice, or the system preference when the choice is Windows.
    /// </summary>
    public static class ThemeManager
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string BrandSource = "pack://application:,,,/Theme/Brands/Pelravia.xaml";

        private static Models.Settings.ThemeChoice _choice;
        private static bool _watching;
        private static ResourceDictionary? _light, _dark, _brand, _appliedPalette;
        private static bool _applied;

        // Ties the frame Windows draws around the window to the palette.
        private const int DwmwaUseImmersiveDarkMode = 20;

        [DllImport("dwmapi.dll", PreserveSig = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern int DwmSetWindowAttribute(
            nint hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Whether the dark palette is in force.
        /// </summary>
        public static bool IsDark { get; private set; }

        /// <summary>
        /// Raised when the palette changes, also when the system preference changes
        /// while the program is open.
        /// </summary>
        public static event EventHandler? ThemeChanged;

        /// <summary>
        /// Sets the palette to be followed and applies it. The choice is remembered, so
        /// a change of the system preference later still reaches the window while the
        /// program is open.
        /// </summary>
        public static void Follow(Models.Settings.ThemeChoice choice)
        {
            _choice = choice;
            // Subscribes only once; calling Follow with Windows again does not add a second
            // handler.
            if (choice == Models.Settings.ThemeChoice.Windows && !_watching)
            {
                SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
                _watching = true;
            }
            else if (choice != Models.Settings.ThemeChoice.Windows)
            {
                StopWatching();
            }
            Apply(choice switch
            {
                Models.Settings.ThemeChoice.Dark => true,
                Models.Settings.ThemeChoice.Light => false,
                _ => SystemPrefersDark()
            });
        }

        /// <summary>
        /// Stops following the system preference. Apply stays usable; it just no longer
        /// gets called behind anyone's back. Further calls are idempotent.
        /// </summary>
        public static void StopWatching()
        {
            if (!_watching)
            {
                return;
            }
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _watching = false;
        }

        private static void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        {
            // This one is raised as well by policy, display-settings and accessibility
            // changes, and resolving the preference costs a registry read.
            if (e.Category != UserPreferenceCategory.General)
            {
                return;
            }
            // The event arrives on the thread that owns the system's message loop; a
            // resource change has to land on the UI thread, and re-applying the same
            // palette would be a no-op in Apply.
            Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                // The choice may have changed between the event and this queued call; only the
                // Windows choice follows the system.
                if (_choice != Models.Settings.ThemeChoice.Windows)
                {
                    return;
                }
                var dark = SystemPrefersDark();
                if (dark != IsDark)
                {
                    Apply(dark);
                }
            });
        }

        /// <summary>
        /// Loads each palette once, merges it with the brand into the application's
        /// resources and repaints the frame of every open window.
        /// </summary>
        public static void Apply(bool dark)
        {
            // The first call always applies, even when the default false matches the request,
            // because nothing is merged into the resources yet.
            if (_applied && dark == IsDark)
            {
                return;
            }

            // The brand is loaded once and the same instance is removed and re-added, so Remove
            // finds it by reference.
            _brand ??= Load(BrandSource);

            // Each palette is built once and kept, so switching back and forth reuses the same
            // dictionary and Remove can find it.
            var palette = dark
                ? _dark ?? (_dark = Load("pack://application:,,,/Theme/Colors.Dark.xaml"))
                : _light ?? (_light = Load("pack://application:,,,/Theme/Colors.Light.xaml"));

            // Replace the palette and the brand together. The dictionary added last
            // ranks highest: under the dark theme the palette outranks the brand, under
            // the light theme the brand outranks the palette.
            var owner = Application.Current;
            var merged = owner.Resources.MergedDictionaries;
            if (_appliedPalette != null)
            {
                merged.Remove(_appliedPalette);
            }
            // Removing and re-adding the brand is what lets its rank against the palette flip with
            // the theme.
            merged.Remove(_brand);
            if (dark)
            {
                merged.Add(_brand);
                merged.Add(palette);
            }
            else
            {
                merged.Add(palette);
                merged.Add(_brand);
            }
            // Remembered so the next call removes exactly this dictionary and not one merged by
            // someone else.
            _appliedPalette = palette;
            _applied = true;
            IsDark = dark;

            // Windows opened later get their frame only when ApplyFrame is called for them, once
            // they have a handle.
            foreach (Window window in owner.Windows)
            {
                ApplyFrame(window);
            }
            // Raised after the resources and frames are in place, so a handler already sees the
            // new palette.
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        private static ResourceDictionary Load(string source) =>
            new() { Source = new Uri(source, UriKind.Absolute) };

        /// <summary>
        /// Asks Windows to paint this window's frame for the current palette.
        /// Does nothing until the window has a handle.
        /// </summary>
        public static void ApplyFrame(Window window)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            var dark = IsDark ? 1 : 0;
            // The value is passed as a 4-byte int, 1 for dark and 0 for light; the returned result
            // is not checked.
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
        }

        public static bool SystemPrefersDark()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
                // Dark only when the value exists, is an int and equals 0; a missing key, a
                // missing value or another type reads as light.
                return key?.GetValue("AppsUseLightTheme") is int i && i == 0;
            }
            // A missing key yields null; these two are the policy and access refusals
            // a locked-down profile can produce.
            catch (Exception ex) when (ex is System.Security.SecurityException
                or UnauthorizedAccessException)
            {
                // A refused read falls back to light rather than failing the theme switch.
                return false;
            }
        }
    }
}
