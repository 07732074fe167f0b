using System.Text.Json;
using Patch.Management.Core.Json;

namespace Patch.Management.Core.Auth;

/// <summary>Where this machine keeps the site's LAN keys.</summary>
public interface ILanKeyStore
{
    /// <summary>
    /// The stored keys; null with <see cref="AuthFileStatus.Absent"/> or <see cref="AuthFileStatus.Invalid"/>
    /// when there are none or they do not open. A file that cannot be read throws
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>.
    /// </summary>
    LanKeySet? Load(out AuthFileStatus status);

    void Save(LanKeySet keys);
}

/// <summary>The LAN keys in the protected auth folder, as <see cref="LanWire"/> JSON.</summary>
public sealed class LanKeyStore : ILanKeyStore
{
    public const string FileName = "lan-keys.dat";
    private const string Purpose = "pm3:lan-keys:v1";

    private readonly AuthFolder _folder;

    public LanKeyStore(AuthFolder folder) => _folder = folder ?? throw new ArgumentNullException(nameof(folder));

    public LanKeySet? Load(out AuthFileStatus status)
    {
        status = _folder.TryRead(FileName, Purpose, out var bytes, out _);
        if (status != AuthFileStatus.Ok) return null;
        try
        {
            var keys = JsonSerializer.Deserialize<LanWire>(bytes, JsonOptions.Default)?.ToKeySet();
            if (keys is null) status = AuthFileStatus.Invalid;
            return keys;
        }
        catch (JsonException)
        {
            status = AuthFileStatus.Invalid;
            return null;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Save(LanKeySet keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(LanWire.From(keys), JsonOptions.Default);
        try { _folder.Write(FileName, Purpose, bytes); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }
}
