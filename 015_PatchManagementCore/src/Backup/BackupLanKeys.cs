using System.Security.Cryptography;
using System.Text;

namespace Patch.Management.Core.Backup;

/// <summary>
/// The two keys one device and the server share: <see cref="SignKey"/> for the request and response
/// signatures, <see cref="SealKey"/> for the sealed bodies. HKDF-SHA256 over the ECDH secret, bound to the
/// device id and the server key id.
/// </summary>
public sealed class BackupLanKeys
{
    private BackupLanKeys(byte[] sign, byte[] seal)
    {
        SignKey = sign;
        SealKey = seal;
    }

    internal byte[] SignKey { get; }

    internal byte[] SealKey { get; }

    /// <summary>
    /// The device side: its own key and the server public key it was given on enrollment
    /// (SubjectPublicKeyInfo DER). Throws <see cref="CryptographicException"/> for a key that is not P-256.
    /// </summary>
    public static BackupLanKeys ForDevice(ECDiffieHellman device, byte[] serverPublicKey, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(device);
        using var server = ECDiffieHellman.Create();
        server.ImportSubjectPublicKeyInfo(serverPublicKey, out _);
        if (!BackupServerKey.IsP256(server) || !BackupServerKey.IsP256(device))
            throw new CryptographicException("The backup keys are P-256 keys.");
        return FromSecret(device.DeriveRawSecretAgreement(server.PublicKey), deviceId,
            BackupServerKey.KeyIdOf(serverPublicKey));
    }

    internal static BackupLanKeys FromSecret(byte[] secret, string deviceId, string serverKeyId)
    {
        try
        {
            var okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 64,
                Encoding.ASCII.GetBytes("pm3:backup-lan:v1"), Encoding.ASCII.GetBytes(deviceId + "|" + serverKeyId));
            var keys = new BackupLanKeys(okm.AsSpan(0, 32).ToArray(), okm.AsSpan(32, 32).ToArray());
            CryptographicOperations.ZeroMemory(okm);
            return keys;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
