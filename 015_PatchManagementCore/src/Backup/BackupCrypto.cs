using System.Security.Cryptography;
using System.Text;

namespace Patch.Management.Core.Backup;

/// <summary>
/// The backup protocol's primitives shared by the client and the server: the device auth header
/// <c>X-PM-Backup-Auth: PM-BKP-HMAC-SHA256 &lt;device id&gt;:&lt;signature&gt;</c>, the request-target check,
/// hashing and the store key derivation.
/// </summary>
public static class BackupCrypto
{
    /// <summary>The scheme of the device signature.</summary>
    public const string Scheme = "PM-BKP-HMAC-SHA256";

    /// <summary>Longest request target a signature may cover.</summary>
    private const int MaxTargetLength = 2048;

    private const int IvBytes = 12;
    private const int TagBytes = 16;

    /// <summary>
    /// Splits <c>&lt;scheme&gt; &lt;device id&gt;:&lt;signature&gt;</c>. True only for the expected scheme, a
    /// lowercase canonical UUID (so <c>Guid.ParseExact(id, "D")</c> succeeds) and a signature of 43
    /// base64url characters (an unpadded HMAC-SHA256).
    /// </summary>
    public static bool TryParseAuthHeader(string? header, string scheme, out string deviceId, out string signature)
    {
        deviceId = string.Empty;
        signature = string.Empty;
        if (header is null || string.IsNullOrEmpty(scheme) || header.Length != scheme.Length + 1 + 36 + 1 + 43
            || !header.StartsWith(scheme + " ", StringComparison.Ordinal))
            return false;
        var id = header.Substring(scheme.Length + 1, 36);
        var sig = header.Substring(scheme.Length + 38);
        if (header[scheme.Length + 37] != ':' || !BackupObjectKey.IsUuid(id) || !IsBase64Url(sig))
            return false;
        deviceId = id;
        signature = sig;
        return true;
    }

    /// <summary>
    /// A request target a signature may cover: an absolute path (with an optional query) of printable
    /// ASCII, at most <see cref="MaxTargetLength"/> characters, with no empty, <c>.</c> or <c>..</c>
    /// segment, no backslash and no fragment, so two spellings of one resource cannot both verify.
    /// </summary>
    public static bool IsRequestTarget(string? target)
    {
        if (string.IsNullOrEmpty(target) || target!.Length > MaxTargetLength || target[0] != '/')
            return false;
        foreach (var c in target)
        {
            if (c <= ' ' || c > '~' || c == '\\' || c == '#')
                return false;
        }
        var query = target.IndexOf('?');
        var path = query < 0 ? target : target.Substring(0, query);
        if (path.Length == 1)
            return true;
        foreach (var segment in path.Substring(1).Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
                return false;
        }
        return true;
    }

    /// <summary>Lowercase hex SHA-256 of <paramref name="data"/>.</summary>
    public static string Sha256Hex(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Convert.ToHexStringLower(SHA256.HashData(data));
    }

    /// <summary>
    /// The keys of one backup store from its 32-byte store master key: HKDF-SHA256 salted with the store
    /// id, so the same master key gives other keys (and another key id) under another store.
    /// </summary>
    public static BackupStoreKeys DeriveStoreKeys(byte[] smk, string storeId)
    {
        ArgumentNullException.ThrowIfNull(smk);
        if (smk.Length != 32)
            throw new ArgumentException("A store master key is 32 bytes.", nameof(smk));
        if (!BackupObjectKey.IsUuid(storeId))
            throw new ArgumentException("Not a store id.", nameof(storeId));
        var salt = Encoding.ASCII.GetBytes(storeId);
        return new BackupStoreKeys(
            HKDF.DeriveKey(HashAlgorithmName.SHA256, smk, 32, salt, Encoding.ASCII.GetBytes("pm3:backup-store:v1|data")),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, smk, 32, salt, Encoding.ASCII.GetBytes("pm3:backup-store:v1|index")),
            Convert.ToHexStringLower(HKDF.DeriveKey(HashAlgorithmName.SHA256, smk, 8, salt,
                Encoding.ASCII.GetBytes("pm3:backup-store:v1|key-id"))));
    }

    /// <summary>
    /// <paramref name="plaintext"/> sealed under <paramref name="key"/> and bound to <paramref name="associated"/>:
    /// a 12-byte IV, the AES-256-GCM ciphertext and a 16-byte tag.
    /// </summary>
    public static byte[] Seal(ReadOnlySpan<byte> key, byte[] plaintext, byte[] associated)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        var output = new byte[IvBytes + plaintext.Length + TagBytes];
        var iv = output.AsSpan(0, IvBytes);
        RandomNumberGenerator.Fill(iv);
        using var gcm = new AesGcm(key, TagBytes);
        gcm.Encrypt(iv, plaintext, output.AsSpan(IvBytes, plaintext.Length),
            output.AsSpan(IvBytes + plaintext.Length), associated);
        return output;
    }

    /// <summary>The plaintext of a <see cref="Seal"/>ed blob; null when it was not sealed under that key and associated data.</summary>
    public static byte[]? Open(ReadOnlySpan<byte> key, byte[]? sealedBytes, byte[] associated)
    {
        if (sealedBytes is null || sealedBytes.Length < IvBytes + TagBytes)
            return null;
        var length = sealedBytes.Length - IvBytes - TagBytes;
        var plaintext = new byte[length];
        try
        {
            using var gcm = new AesGcm(key, TagBytes);
            gcm.Decrypt(sealedBytes.AsSpan(0, IvBytes), sealedBytes.AsSpan(IvBytes, length),
                sealedBytes.AsSpan(IvBytes + length), plaintext, associated);
            return plaintext;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    internal static string Base64Url(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    internal static bool IsBase64Url(string text)
    {
        foreach (var c in text)
        {
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
                return false;
        }
        return text.Length > 0;
    }

    internal static byte[] Hmac(byte[] key, string canonical) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical));

    /// <summary>Compares two base64url signatures in constant time for equal lengths.</summary>
    internal static bool SameSignature(string expected, string? given)
        => given is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(given));
}
