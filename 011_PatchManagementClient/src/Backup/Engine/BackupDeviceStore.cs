using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>
/// This device as the backup server enrolled it: its id, its key agreement key, the server key it
/// enrolled under and the status the server last gave it.
/// </summary>
public sealed class BackupDeviceIdentity
{
    public string? DeviceId { get; set; }
    /// <summary>The device's P-256 private key, PKCS#8 DER.</summary>
    public byte[]? KxPrivate { get; set; }
    public string? ServerKeyId { get; set; }
    /// <summary>The server's P-256 public key, SubjectPublicKeyInfo DER.</summary>
    public byte[]? ServerKxPub { get; set; }
    /// <summary><c>pending</c> or <c>active</c>.</summary>
    public string? Status { get; set; }
    public string MachineUid { get; set; } = Guid.NewGuid().ToString("D");

    /// <summary>True once the server gave the device an id and its key.</summary>
    [JsonIgnore]
    public bool Enrolled => BackupObjectKey.IsUuid(DeviceId) && KxPrivate is { Length: > 0 } && ServerKxPub is { Length: > 0 };

    /// <summary>The session keys of this device; null when the stored keys do not make them.</summary>
    public BackupDeviceSession? OpenSession()
    {
        if (!Enrolled)
            return null;
        try
        {
            using var key = ECDiffieHellman.Create();
            key.ImportPkcs8PrivateKey(KxPrivate, out _);
            return new BackupDeviceSession(DeviceId!, new BackupLanCodec(DeviceId!, BackupLanKeys.ForDevice(key, ServerKxPub!, DeviceId!)));
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}

/// <summary>An open conversation of this device: its id and the codec of its session keys.</summary>
public sealed class BackupDeviceSession(string deviceId, BackupLanCodec codec) : IDisposable
{
    public string DeviceId { get; } = deviceId;
    public BackupLanCodec Codec { get; } = codec;

    public void Dispose()
    {
        // The keys live in the codec; nothing else is held.
    }
}

/// <summary>The server address and the session a tray command or a restore talks through.</summary>
public sealed class BackupConnection(string serverIp, BackupDeviceSession session) : IDisposable
{
    public string ServerIp { get; } = serverIp;
    public BackupDeviceSession Session { get; } = session;

    public void Dispose() => Session.Dispose();
}

/// <summary>The device identity in the protected auth folder.</summary>
public sealed class BackupDeviceStore(AuthFolder folder)
{
    public const string FileName = "backup-device.dat";
    private const string Purpose = "pm3:backup-device:v1";

    private readonly AuthFolder _folder = folder ?? throw new ArgumentNullException(nameof(folder));

    public AuthFileStatus Load(out BackupDeviceIdentity? identity)
    {
        identity = null;
        var status = _folder.TryRead(FileName, Purpose, out var bytes, out _);
        if (status != AuthFileStatus.Ok)
            return status;
        try
        {
            identity = BackupJson.Deserialize<BackupDeviceIdentity>(bytes);
            return identity is null ? AuthFileStatus.Invalid : AuthFileStatus.Ok;
        }
        catch (JsonException)
        {
            return AuthFileStatus.Invalid;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Save(BackupDeviceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var bytes = BackupJson.Serialize(identity);
        try
        {
            _folder.Write(FileName, Purpose, bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
