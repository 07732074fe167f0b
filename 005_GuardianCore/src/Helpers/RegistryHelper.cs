/*
 * Reads one value under HKEY_LOCAL_MACHINE from a path whose last backslash separates the subkey
 * from the value name, and returns the value's ToString text. The default registry view is tried
 * first, then the 64-bit view explicitly. Exceptions inside the try give an empty string.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Guardian.Core.Helpers
{
    public static class RegistryHelper
    {
        public static string GetRegistryValue(string key)
        {
            string registryValue = string.Empty;
            // For "SOFTWARE\Example\Version" the subkey becomes "SOFTWARE\Example" and the name
            // becomes "Version".
            string registryKey = key.Substring(0, key.LastIndexOf("\\"));
            key = key.Substring(key.LastIndexOf("\\") + 1);

            // Try the default LocalMachine view first
            try
            {
                using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey(registryKey))
                {
                    if (localKey != null)
                    {
                        object value = localKey.GetValue(key);
                        if (value != null)
                        {
                            registryValue = value.ToString();
                        }
                    }
                }

                // If value is still empty, try Registry64 view explicitly
                if (string.IsNullOrEmpty(registryValue))
                {
                    // Runs when the default view had no value, or had one whose text is empty.
                    using (RegistryKey localKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey subKey64 = localKey64.OpenSubKey(registryKey))
                        {
                            if (subKey64 != null)
                            {
                                object value = subKey64.GetValue(key);
                                if (value != null)
                                {
                                    registryValue = value.ToString();
                                }
                            }
                        }
                    }
                }

                return registryValue;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
