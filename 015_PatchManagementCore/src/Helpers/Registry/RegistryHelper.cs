using System.Globalization;
using Microsoft.Win32;

namespace Patch.Management.Core.Helpers.Registry;

/// <summary>HKEY_LOCAL_MACHINE through the Windows registry, in its 64-bit view unless said otherwise.</summary>
public partial class RegistryHelper : IRegistryHelper
{
    public string? GetString(string key, string name) => Value(key, name, RegistryView.Registry64) as string;

    public int? GetDword(string key, string name) => Value(key, name, RegistryView.Registry64) as int?;

    public byte[]? GetBinary(string key, string name) => Value(key, name, RegistryView.Registry64) as byte[];

    public string[]? GetMultiString(string key, string name) => Value(key, name, RegistryView.Registry64) as string[];

    public IReadOnlyList<string> GetSubKeyNames(string key) =>
        Open(key, RegistryView.Registry64, k => k.GetSubKeyNames()) ?? new string[0];

    public IReadOnlyList<string> GetValueNames(string key) =>
        Open(key, RegistryView.Registry64, k => k.GetValueNames()) ?? new string[0];

    public bool KeyExists(string key) => Open(key, RegistryView.Registry64, _ => true);

    public string GetRegistryValue(string key) => ReadRegistryValue(key).Value ?? string.Empty;

    public RegistryValueRead ReadRegistryValue(string key)
    {
        if (!Split(key, out var path, out var name)) return default;
        var value = Value(path, name, RegistryView.Registry64);
        if (value is not null) return new RegistryValueRead(Text(value), false);
        value = Value(path, name, RegistryView.Registry32);
        return value is null ? default : new RegistryValueRead(Text(value), true);
    }

    public bool SetRegistryValue(string key, string value) => Write(key, value ?? string.Empty, RegistryValueKind.String);

    public bool SetDword(string key, int value) => Write(key, value, RegistryValueKind.DWord);

    public bool DeleteValue(string key)
    {
        if (!Split(key, out var path, out var name)) return false;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var subKey = root.OpenSubKey(path, true);
            subKey?.DeleteValue(name, throwOnMissingValue: false);
            return true;
        }
        catch (Exception e) when (Expected(e))
        {
            return false;
        }
    }

    private static bool Write(string key, object value, RegistryValueKind kind)
    {
        if (!Split(key, out var path, out var name)) return false;
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var subKey = root.CreateSubKey(path, true);
            if (subKey is null) return false;
            var writable = true;
            CanWrite(subKey, ref writable);
            if (!writable) return false;
            subKey.SetValue(name, value, kind);
            return true;
        }
        catch (Exception e) when (Expected(e))
        {
            return false;
        }
    }

    /// <summary>
    /// Where the registry refuses a write only later (Mono's, stubs/Net48/MonoRegistry.cs), clears
    /// <paramref name="writable"/> for a key this user cannot write; Windows refuses SetValue itself.
    /// </summary>
    static partial void CanWrite(RegistryKey key, ref bool writable);

    private static object? Value(string key, string name, RegistryView view) =>
        Open(key, view, k => k.GetValue(name));

    private static T? Open<T>(string key, RegistryView view, Func<RegistryKey, T> read)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var subKey = root.OpenSubKey(key);
            return subKey is null ? default : read(subKey);
        }
        catch (Exception e) when (Expected(e))
        {
            return default;
        }
    }

    /// <summary>"SOFTWARE\Vendor\Name" is the value "Name" of the key "SOFTWARE\Vendor".</summary>
    private static bool Split(string? key, out string path, out string name)
    {
        var last = key?.LastIndexOf('\\') ?? -1;
        path = last > 0 ? key!.Substring(0, last) : "";
        name = last > 0 ? key!.Substring(last + 1) : "";
        return last > 0;
    }

    private static string? Text(object value) => value switch
    {
        string s => s,
        string[] lines => string.Join(Environment.NewLine, lines),
        byte[] bytes => BitConverter.ToString(bytes),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    // No access, a key deleted meanwhile, or no registry on this system: the value is not there.
    private static bool Expected(Exception e) =>
        e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException
            or ObjectDisposedException or PlatformNotSupportedException;
}
