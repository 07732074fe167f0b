namespace Patch.Management.Core.Helpers.Registry;

/// <summary>
/// Reads and writes HKEY_LOCAL_MACHINE. Keys are given below HKLM (e.g. "SOFTWARE\Vendor"); a value
/// that is missing, of another kind, or cannot be read comes back as null (or empty, or false).
/// </summary>
public interface IRegistryHelper
{
    string? GetString(string key, string name);

    int? GetDword(string key, string name);

    byte[]? GetBinary(string key, string name);

    string[]? GetMultiString(string key, string name);

    IReadOnlyList<string> GetSubKeyNames(string key);

    IReadOnlyList<string> GetValueNames(string key);

    bool KeyExists(string key);

    /// <summary>The value named by the last part of <paramref name="key"/>, as text; empty when there is none.</summary>
    string GetRegistryValue(string key);

    /// <summary>
    /// The value named by the last part of <paramref name="key"/>, from the 64-bit view, else from
    /// the 32-bit view (then <see cref="RegistryValueRead.From32BitView"/> is set).
    /// </summary>
    RegistryValueRead ReadRegistryValue(string key);

    /// <summary>Writes text to the value named by the last part of <paramref name="key"/>; false when it could not.</summary>
    bool SetRegistryValue(string key, string value);

    /// <summary>Writes a DWORD to the value named by the last part of <paramref name="key"/>; false when it could not.</summary>
    bool SetDword(string key, int value);

    /// <summary>Removes the value named by the last part of <paramref name="key"/>; true when it is gone.</summary>
    bool DeleteValue(string key);
}
