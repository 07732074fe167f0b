/*
 * Keeps administrator backup settings as registry values under the local machine hive. Reads open
 * the key read-only, and writes store a number as a 32-bit DWORD or text as a string, or delete
 * the value when both are null. Path picks the key from the spec's SubKey, so a read and a write
 * of the same spec use the same key.
 */
using System;

using Microsoft.Win32;

using Patch.Management.Core.Backup;

namespace Patch.Management.Server.Backup.Admin;

/// <summary>The machine registry settings store — HKLM\SOFTWARE\Albetro\PatchManagement\Config.
/// A setting without a subkey lives in the Config key itself, one with a subkey below it.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class RegistryBackupConfigStore : IBackupConfigStore
{
    public object? Read(BackupAdminConfigSpec spec)
    {
        // When the key does not exist, OpenSubKey returns null and Read yields null rather than
        // throwing.
        using var key = Registry.LocalMachine.OpenSubKey(Path(spec), writable: false);
        return key?.GetValue(spec.Name);
    }

    public void Write(BackupAdminConfigSpec spec, long? number, string? text)
    {
        // CreateSubKey also creates any missing keys, so the first write of a setting succeeds.
        using var key = Registry.LocalMachine.CreateSubKey(Path(spec), writable: true)
                        ?? throw new System.IO.IOException("The PM Config key cannot be opened.");
        // A number wins when both are given. The checked cast throws OverflowException for values
        // outside the int range, such as 3000000000, so nothing wrapped is stored.
        if (number is not null)
            key.SetValue(spec.Name, checked((int)number), RegistryValueKind.DWord);
        else if (text is not null)
            key.SetValue(spec.Name, text, RegistryValueKind.String);
        else
            key.DeleteValue(spec.Name, throwOnMissingValue: false);
    }

    private static string Path(BackupAdminConfigSpec spec)
        => spec.SubKey is null
            ? @"SOFTWARE\Albetro\PatchManagement\Config"
            : @"SOFTWARE\Albetro\PatchManagement\Config\" + spec.SubKey;
}
