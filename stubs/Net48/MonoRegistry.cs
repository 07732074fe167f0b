// Stands in for the Windows registry's refusal of a write under Mono, built only into the net48 tray (012).
// Mono keeps HKLM as files (MONO_REGISTRY_PATH, else the registry folder beside its machine.config) and
// writes a key's values.xml only when the key is flushed, again from its finalizer: a value set in a key its
// user cannot write is refused only then, and that refusal ends the process. So under Mono the write first
// asks whether that file can be written, where Windows refuses SetValue at once.
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Patch.Management.Core.Helpers.Registry
{
    public partial class RegistryHelper
    {
        static partial void CanWrite(RegistryKey key, ref bool writable)
        {
            if (Type.GetType("Mono.Runtime") is null) return;
            var store = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")
                ?? Path.Combine(Path.GetDirectoryName(RuntimeEnvironment.SystemConfigurationFile)!, "..", "registry");
            // The key's folder: its path below the hive, in lower case, as Mono names it.
            var folder = Path.Combine(store, "LocalMachine", key.Name.Substring(key.Name.IndexOf('\\') + 1).Replace('\\', '/').ToLowerInvariant());
            var values = Path.Combine(folder, "values.xml");
            writable = access(System.IO.File.Exists(values) ? values : folder, WriteAccess) == 0;
        }

        private const int WriteAccess = 2;

        [DllImport("libc", SetLastError = true)]
        private static extern int access(string path, int mode);
    }
}
