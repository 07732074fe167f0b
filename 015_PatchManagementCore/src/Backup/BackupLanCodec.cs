using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Patch.Management.Core.Backup;

/// <summary>
/// One device's side of a backup conversation, used by the device to sign and seal its requests and by
/// the server to verify and open them, and the reverse for the responses.
/// <para>A device request carries the LAN signature's timestamp, nonce and body hash, and
/// <c>X-PM-Backup-Auth: PM-BKP-HMAC-SHA256 &lt;device id&gt;:&lt;sig&gt;</c>, sig = base64url HMAC-SHA256 (sign key)
/// over <c>PM-BKP-HMAC-SHA256\n id\n METHOD\n target\n timestamp\n nonce\n body hash</c>. A non-empty body is
/// sealed: 12-byte IV, AES-256-GCM ciphertext, 16-byte tag, the associated data naming device, method,
/// target and nonce. A non-empty response body is sealed the same way, bound to the status and the
/// request nonce; every response carries <c>X-PM-Backup-Signature: t=&lt;ms&gt;,sig=&lt;sig&gt;</c> over the status,
/// the nonce, that timestamp and the SHA-256 of the (sealed) body.</para>
/// </summary>
public sealed class BackupLanCodec
{
    private readonly string _deviceId;
    private readonly BackupLanKeys _keys;

    public BackupLanCodec(string deviceId, BackupLanKeys keys)
    {
        _deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        _keys = keys ?? throw new ArgumentNullException(nameof(keys));
    }

    // ---- requests ----

    /// <summary>The device's <c>X-PM-Backup-Auth</c> value for one request.</summary>
    public string RequestAuthHeader(string method, string target, long timestamp, string nonce, string bodyHash)
        => BackupCrypto.Scheme + " " + _deviceId + ":" + RequestSignature(method, target, timestamp, nonce, bodyHash);

    /// <summary>The server's check of the signature the header carried.</summary>
    public bool VerifyRequest(string method, string target, long timestamp, string nonce, string bodyHash, string signature)
        => BackupCrypto.SameSignature(RequestSignature(method, target, timestamp, nonce, bodyHash), signature);

    public byte[] SealRequest(string method, string target, string nonce, byte[] plaintext)
        => Seal(plaintext, RequestData(method, target, nonce));

    /// <summary>Opens a sealed request body; false when it was not sealed for this request by this device.</summary>
    public bool TryOpenRequest(string method, string target, string nonce, byte[] sealedBody, out byte[] plaintext)
        => TryOpen(sealedBody, RequestData(method, target, nonce), out plaintext);

    // ---- responses ----

    public byte[] SealResponse(int status, string nonce, byte[] plaintext) => Seal(plaintext, ResponseData(status, nonce));

    public bool TryOpenResponse(int status, string nonce, byte[] sealedBody, out byte[] plaintext)
        => TryOpen(sealedBody, ResponseData(status, nonce), out plaintext);

    /// <summary>The <c>X-PM-Backup-Signature</c> value of a response to the request with <paramref name="nonce"/>.</summary>
    public string ResponseSignatureHeader(int status, string nonce, long timestamp, string bodyHash)
        => "t=" + timestamp.ToString(CultureInfo.InvariantCulture) + ",sig=" + ResponseSignature(status, nonce, timestamp, bodyHash);

    /// <summary>
    /// The device's check of a response signature header against the status, its own request nonce and
    /// the hash of the body as received; the header's timestamp comes back for the clock check.
    /// </summary>
    public bool VerifyResponse(int status, string nonce, string? header, string bodyHash, out long timestamp)
    {
        timestamp = 0;
        if (header is null || !header.StartsWith("t=", StringComparison.Ordinal))
            return false;
        var comma = header.IndexOf(",sig=", StringComparison.Ordinal);
        if (comma < 3 || !long.TryParse(header.Substring(2, comma - 2), NumberStyles.None,
                CultureInfo.InvariantCulture, out var t))
            return false;
        if (!BackupCrypto.SameSignature(ResponseSignature(status, nonce, t, bodyHash), header.Substring(comma + 5)))
            return false;
        timestamp = t;
        return true;
    }

    // ---- the canonical texts ----

    private string RequestSignature(string method, string target, long timestamp, string nonce, string bodyHash)
        => BackupCrypto.Base64Url(BackupCrypto.Hmac(_keys.SignKey, string.Join("\n",
            BackupCrypto.Scheme, _deviceId, method.ToUpperInvariant(), target,
            timestamp.ToString(CultureInfo.InvariantCulture), nonce, bodyHash)));

    private string ResponseSignature(int status, string nonce, long timestamp, string bodyHash)
        => BackupCrypto.Base64Url(BackupCrypto.Hmac(_keys.SignKey, string.Join("\n",
            "PM-BKP-RESPONSE", _deviceId, status.ToString(CultureInfo.InvariantCulture), nonce,
            timestamp.ToString(CultureInfo.InvariantCulture), bodyHash)));

    private byte[] RequestData(string method, string target, string nonce)
        => Encoding.UTF8.GetBytes(string.Join("\n", "PM-BKP-SEAL-REQ", _deviceId, method.ToUpperInvariant(), target, nonce));

    private byte[] ResponseData(int status, string nonce)
        => Encoding.UTF8.GetBytes(string.Join("\n", "PM-BKP-SEAL-RESP", _deviceId,
            status.ToString(CultureInfo.InvariantCulture), nonce));

    private byte[] Seal(byte[] plaintext, byte[] associated) => BackupCrypto.Seal(_keys.SealKey, plaintext, associated);

    private bool TryOpen(byte[] sealedBody, byte[] associated, out byte[] plaintext)
    {
        var opened = BackupCrypto.Open(_keys.SealKey, sealedBody, associated);
        plaintext = opened ?? [];
        return opened is not null;
    }
}
