using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Guardian.Core.Secrets;

/// <summary>
/// Machine-level key/value config store for non-secret settings.
/// </summary>
public interface IConfigStore
{
    string?  Get(string key);
    void     Set(string key, string value);
    bool     Exists(string key);
    void     Delete(string key);
}

/// <summary>
/// HKLM\SOFTWARE\GaldaTro\Guardian\Config — machine-level non-secret
/// string values.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryConfigStore : IConfigStore
{
    private const string ConfigKeyPath = @"SOFTWARE\GaldaTro\Guardian\Config";
    private const string LegacyUserWritableKeyPath = @"SOFTWARE\GaldaTro\Guardian\Config\UserWritable";
    // Legacy IP values, removed by HardenConfigKey.
    private static readonly string[] LegacyIpValueNames = { "ServerIp", "NetworkIp" };

    public string? Get(string key)
    {
        using var k = Registry.LocalMachine.OpenSubKey(ConfigKeyPath, writable: false);
        return k?.GetValue(key) as string;
    }

    public void Set(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key required", nameof(key));
        using var k = Registry.LocalMachine.CreateSubKey(ConfigKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Cannot open {ConfigKeyPath} for write — insufficient rights.");
        // A null value is stored as an empty string, so Exists is true afterwards and Get returns
        // "".
        k.SetValue(key, value ?? "", RegistryValueKind.String);
    }

    public bool Exists(string key)
    {
        using var k = Registry.LocalMachine.OpenSubKey(ConfigKeyPath, writable: false);
        // Only string values count; a value of another registry kind at this name is treated as
        // absent.
        return k?.GetValue(key) is string;
    }

    public void Delete(string key)
    {
        using var k = Registry.LocalMachine.OpenSubKey(ConfigKeyPath, writable: true);
        // Deleting a missing key or value is a no-op.
        k?.DeleteValue(key, throwOnMissingValue: false);
    }

    /// <summary>
    /// Protect the config key: BUILTIN\Users lose every explicit right,
    /// legacy IP values are removed, and the legacy Config\UserWritable
    /// subkey is deleted.
    /// </summary>
    public void HardenConfigKey()
    {
        try
        {
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            using (var key = Registry.LocalMachine.CreateSubKey(ConfigKeyPath, writable: true))
            {
                // CreateSubKey creates the key if absent, so hardening also runs on a fresh
                // machine.
                if (key == null) return;
                var acl = key.GetAccessControl();
                // Purging removes only explicit rules for BUILTIN\Users; rights they hold through
                // other groups or inheritance remain.
                acl.PurgeAccessRules(users);
                key.SetAccessControl(acl);
                foreach (var name in LegacyIpValueNames)
                    key.DeleteValue(name, throwOnMissingValue: false);
                Registry.LocalMachine.DeleteSubKeyTree(LegacyUserWritableKeyPath, throwOnMissingSubKey: false);
            }
        }
        catch { /* best-effort */ }
    }
}

/// <summary>
/// HKLM\SOFTWARE\GaldaTro\Guardian\Secrets — DPAPI-protected machine secrets,
/// using <see cref="System.Security.Cryptography.DataProtectionScope.LocalMachine"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryDpapiSecretStore : ISecretStore
{
    private const string SecretsKeyPath = @"SOFTWARE\GaldaTro\Guardian\Secrets";

    // Entropy mixed into DPAPI. Must stay stable — changing it invalidates
    // existing protected blobs.
    private static readonly byte[] _entropy = System.Text.Encoding.UTF8.GetBytes("Guardian.Secrets.v1");

    public string? Get(string key)
    {
        using var k = Registry.LocalMachine.OpenSubKey(SecretsKeyPath, writable: false);
        // A missing key, missing value or non-binary value all read as null, the same as an
        // unreadable blob.
        if (k?.GetValue(key) is not byte[] blob) return null;
        try
        {
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(blob, _entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    public void Set(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key required", nameof(key));
        using var k = Registry.LocalMachine.CreateSubKey(SecretsKeyPath, writable: true)
            ?? throw new InvalidOperationException($"Cannot open {SecretsKeyPath} for write — Administrator rights required.");
        var plain = System.Text.Encoding.UTF8.GetBytes(value ?? "");
        var blob = System.Security.Cryptography.ProtectedData.Protect(plain, _entropy, System.Security.Cryptography.DataProtectionScope.LocalMachine);
        k.SetValue(key, blob, RegistryValueKind.Binary);
    }

    public bool Exists(string key)
    {
        using var k = Registry.LocalMachine.OpenSubKey(SecretsKeyPath, writable: false);
        return k?.GetValue(key) is byte[];
    }

    public void Delete(string key)
    {
        using var k = Registry.LocalMachine.OpenSubKey(SecretsKeyPath, writable: true);
        k?.DeleteValue(key, throwOnMissingValue: false);
    }
}

/// <summary>
/// In-memory secret store. Never persists — lost on process exit.
/// </summary>
public sealed class InMemorySecretStore : ISecretStore
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _values = new();

    public string? Get(string key) => _values.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Null is stored as an empty string, matching the registry stores.
    /// </summary>
    public void Set(string key, string value) => _values[key] = value ?? "";

    public bool Exists(string key) => _values.ContainsKey(key);

    public void Delete(string key) => _values.TryRemove(key, out _);
}
