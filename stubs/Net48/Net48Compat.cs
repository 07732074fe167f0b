// Compat for the net48 tray: the .NET 5+ members that its sources and the 005 files it links call
// and .NET Framework 4.8 lacks, under the same names so the calls compile as written.
using System.Diagnostics;

namespace System.Runtime.Versioning
{
    /// <summary>The .NET 5+ platform annotation; on net48 it only marks the type.</summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        public SupportedOSPlatformAttribute(string platformName) => PlatformName = platformName;

        public string PlatformName { get; }
    }
}

namespace System
{
    internal static class Net48Compat
    {
        extension(Environment)
        {
            /// <summary>The path of the executable that started the process.</summary>
            public static string? ProcessPath
            {
                get
                {
                    // Under Mono the process is the runtime; the executable started is the entry exe.
                    if (Type.GetType("Mono.Runtime") != null) return Reflection.Assembly.GetEntryAssembly()?.Location;
                    using var process = Process.GetCurrentProcess();
                    return process.MainModule?.FileName;
                }
            }
        }

        extension(char)
        {
            public static bool IsAsciiDigit(char c) => c >= '0' && c <= '9';
        }
    }
}

// For the PM tray (012): Environment.TickCount64 and ProcessStartInfo.ArgumentList.
namespace System
{
    internal static class Net48CompatTray
    {
        extension(Environment)
        {
            /// <summary>Milliseconds of a clock that does not wrap (the system's monotonic counter).</summary>
            public static long TickCount64 =>
                Diagnostics.Stopwatch.GetTimestamp() / (Diagnostics.Stopwatch.Frequency / 1000);
        }

        extension(ProcessStartInfo info)
        {
            /// <summary>Arguments added one by one, each quoted into <see cref="ProcessStartInfo.Arguments"/>.</summary>
            public Collections.ObjectModel.Collection<string> ArgumentList => new ArgumentAppender(info);
        }

        private sealed class ArgumentAppender(ProcessStartInfo info) : Collections.ObjectModel.Collection<string>
        {
            protected override void InsertItem(int index, string item)
            {
                base.InsertItem(index, item);
                info.Arguments = (info.Arguments.Length > 0 ? info.Arguments + " " : "") + Quote(item);
            }

            // The Windows command-line rules: quotes around an argument with blanks or quotes; a quote inside
            // gets a backslash, and backslashes before a quote (or the closing one) are doubled.
            private static string Quote(string argument)
            {
                if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '"']) < 0) return argument;
                var text = new Text.StringBuilder("\"");
                var slashes = 0;
                foreach (var c in argument)
                {
                    if (c == '\\') { slashes++; continue; }
                    text.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                    slashes = 0;
                }
                return text.Append('\\', slashes * 2).Append('"').ToString();
            }
        }
    }
}

// For the backup console library (010) and client (008): OperatingSystem.IsWindows and char.IsAsciiLetter.
namespace System
{
    internal static class Net48CompatBackup
    {
        extension(OperatingSystem)
        {
            /// <summary>True on Windows; false under Mono on Linux.</summary>
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(char)
        {
            public static bool IsAsciiLetter(char c) => (uint)((c | 0x20) - 'a') <= 'z' - 'a';
        }
    }
}
