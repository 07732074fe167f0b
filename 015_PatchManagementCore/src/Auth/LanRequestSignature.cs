using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Patch.Management.Core.Auth;

/// <summary>The parts of a LAN signature header.</summary>
public sealed record LanSignatureHeader(string Kid, long Timestamp, string Nonce, string Signature);

/// <summary>
/// Requests to the PM server's LAN API signed with the site LAN key, and the server's signed answers.
/// A request carries <c>X-PM-Lan-Auth: PM-LAN-HMAC-SHA256 kid=&lt;kid&gt;,ts=&lt;unix seconds&gt;,nonce=&lt;nonce&gt;,sig=&lt;mac&gt;</c>
/// over <c>pm3:lan-request:v1|METHOD|target|ts|nonce|body sha256 hex</c>; the answer carries
/// <c>X-PM-Lan-Signature</c> in the same form, with the request's nonce, over
/// <c>pm3:lan-response:v1|status|ts|nonce|body sha256 hex</c>. The mac is the unpadded base64url
/// HMAC-SHA256 under the key <c>kid</c>; the target is the path and query as sent.
/// </summary>
public static class LanRequestSignature
{
    public const string RequestHeader = "X-PM-Lan-Auth";
    public const string ResponseHeader = "X-PM-Lan-Signature";
    public const string Scheme = "PM-LAN-HMAC-SHA256";

    /// <summary>The lower-case hex SHA-256 of a body (of nothing for an empty one).</summary>
    public static string BodyHash(ReadOnlySpan<byte> body) => Convert.ToHexStringLower(SHA256.HashData(body));

    public static string SignRequest(LanKey key, string method, string target, long timestamp, string nonce, string bodyHash) =>
        Header(key.Kid, timestamp, nonce, Mac(key, "pm3:lan-request:v1|" + method.ToUpperInvariant() + "|" + target, timestamp, nonce, bodyHash));

    public static string SignResponse(LanKey key, int status, long timestamp, string nonce, string bodyHash) =>
        Header(key.Kid, timestamp, nonce, Mac(key, "pm3:lan-response:v1|" + status.ToString(CultureInfo.InvariantCulture), timestamp, nonce, bodyHash));

    /// <summary>True when <paramref name="header"/> signs this request with a key of <paramref name="keys"/> valid now, stamped within <see cref="PmAuthConstants.ClockSkew"/>.</summary>
    public static bool VerifyRequest(LanKeySet keys, LanSignatureHeader header, string method, string target, string bodyHash, DateTimeOffset now) =>
        Verify(keys, header, "pm3:lan-request:v1|" + method.ToUpperInvariant() + "|" + target, bodyHash, now);

    /// <summary>True when <paramref name="header"/> signs this answer to the request that sent <paramref name="nonce"/>.</summary>
    public static bool VerifyResponse(LanKeySet keys, LanSignatureHeader header, int status, string nonce, string bodyHash, DateTimeOffset now) =>
        string.Equals(header.Nonce, nonce, StringComparison.Ordinal)
        && Verify(keys, header, "pm3:lan-response:v1|" + status.ToString(CultureInfo.InvariantCulture), bodyHash, now);

    /// <summary>Reads a header of this scheme; false for anything else.</summary>
    public static bool TryParse(string? value, out LanSignatureHeader header)
    {
        header = null!;
        if (value is null || !value.StartsWith(Scheme + " ", StringComparison.Ordinal)) return false;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in value[(Scheme.Length + 1)..].Split(','))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0 || !fields.TryAdd(part[..eq].Trim(), part[(eq + 1)..].Trim())) return false;
        }
        if (!fields.TryGetValue("kid", out var kid) || kid.Length == 0
            || !fields.TryGetValue("ts", out var ts) || !long.TryParse(ts, NumberStyles.None, CultureInfo.InvariantCulture, out var timestamp)
            || !fields.TryGetValue("nonce", out var nonce) || !PmAuthEncoding.IsNonce(nonce)
            || !fields.TryGetValue("sig", out var sig) || PmAuthEncoding.FromBase64Url(sig) is null)
            return false;
        header = new LanSignatureHeader(kid, timestamp, nonce, sig);
        return true;
    }

    private static bool Verify(LanKeySet keys, LanSignatureHeader header, string what, string bodyHash, DateTimeOffset now)
    {
        if (header.Timestamp is < 0 or > 253402300799
            || (DateTimeOffset.FromUnixTimeSeconds(header.Timestamp) - now).Duration() > PmAuthConstants.ClockSkew)
            return false;
        var key = keys.Find(header.Kid, now);
        var given = PmAuthEncoding.FromBase64Url(header.Signature);
        var expected = key is null ? null : PmAuthEncoding.FromBase64Url(Mac(key, what, header.Timestamp, header.Nonce, bodyHash));
        return given is not null && expected is not null && CryptographicOperations.FixedTimeEquals(given, expected);
    }

    private static string Header(string kid, long timestamp, string nonce, string mac) =>
        $"{Scheme} kid={kid},ts={timestamp.ToString(CultureInfo.InvariantCulture)},nonce={nonce},sig={mac}";

    private static string Mac(LanKey key, string what, long timestamp, string nonce, string bodyHash) =>
        PmAuthEncoding.ToBase64Url(HMACSHA256.HashData(key.Secret, Encoding.UTF8.GetBytes(
            what + "|" + timestamp.ToString(CultureInfo.InvariantCulture) + "|" + nonce + "|" + bodyHash.ToLowerInvariant())));
}
