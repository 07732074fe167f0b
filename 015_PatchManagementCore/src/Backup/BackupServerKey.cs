using System.Security.Cryptography;

namespace Patch.Management.Core.Backup;

/// <summary>
/// The backup server's key agreement key (ECDH P-256). A device enrolls with its own P-256 public key; both
/// sides then derive the same <see cref="BackupLanKeys"/> from the shared secret, the device id and the
/// server's <see cref="KeyId"/>, so a new server key makes every device enroll again.
/// </summary>
public sealed class BackupServerKey
{
    private readonly ECDiffieHellman _key;

    private BackupServerKey(ECDiffieHellman key)
    {
        _key = key;
        PublicKey = key.PublicKey.ExportSubjectPublicKeyInfo();
        KeyId = KeyIdOf(PublicKey);
    }

    /// <summary>The public key as SubjectPublicKeyInfo DER, as a device receives it on enrollment.</summary>
    public byte[] PublicKey { get; }

    /// <summary>The first 32 hex characters of the SHA-256 of <see cref="PublicKey"/>.</summary>
    public string KeyId { get; }

    /// <summary>A fresh key.</summary>
    public static BackupServerKey Create() => new(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>A stored key (PKCS#8 DER from <see cref="Export"/>); false when it does not import as a P-256 key.</summary>
    public static bool TryImport(byte[] pkcs8, out BackupServerKey? key)
    {
        key = null;
        var ecdh = ECDiffieHellman.Create();
        try
        {
            ecdh.ImportPkcs8PrivateKey(pkcs8, out var read);
            if (read != pkcs8.Length || !IsP256(ecdh))
            {
                ecdh.Dispose();
                return false;
            }
            key = new BackupServerKey(ecdh);
            return true;
        }
        catch (CryptographicException)
        {
            ecdh.Dispose();
            return false;
        }
    }

    /// <summary>The private key as PKCS#8 DER, for the server's protected key file.</summary>
    public byte[] Export() => _key.ExportPkcs8PrivateKey();

    /// <summary>
    /// The LAN keys of one device from its enrolled public key (SubjectPublicKeyInfo DER). False when the
    /// stored key does not import as a P-256 public key.
    /// </summary>
    public bool TryDeriveLanKeys(byte[]? devicePublicKey, string deviceId, out BackupLanKeys? keys)
    {
        keys = null;
        if (devicePublicKey is null || devicePublicKey.Length == 0 || !BackupObjectKey.IsUuid(deviceId))
            return false;
        try
        {
            using var device = ECDiffieHellman.Create();
            device.ImportSubjectPublicKeyInfo(devicePublicKey, out var read);
            if (read != devicePublicKey.Length || !IsP256(device))
                return false;
            keys = BackupLanKeys.FromSecret(_key.DeriveRawSecretAgreement(device.PublicKey), deviceId, KeyId);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    internal static string KeyIdOf(byte[] publicKey) => BackupCrypto.Sha256Hex(publicKey).Substring(0, 32);

    internal static bool IsP256(ECDiffieHellman key)
        => key.KeySize == 256 && key.ExportParameters(false).Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value;
}
