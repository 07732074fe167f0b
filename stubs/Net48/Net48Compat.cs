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
