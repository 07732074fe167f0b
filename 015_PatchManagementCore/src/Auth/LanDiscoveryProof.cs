using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Patch.Management.Core.Auth;

/// <summary>
/// Keyed UDP discovery. The client broadcasts <c>PM3-DISCOVER v1 &lt;nonce&gt;</c>; a server of the site
/// answers with one line <c>PM3-SERVER v1 &lt;kid&gt; &lt;nonce&gt; &lt;unix seconds&gt; &lt;site_ref&gt; &lt;mac&gt;</c>, where the
/// mac is the unpadded base64url HMAC-SHA256, under the site key <c>kid</c>, of
/// <c>pm3:lan-discovery:v1|kid|nonce|seconds|site_ref</c>. The probe and the answer differ in their
/// first word, so a probe sent back is never an answer.
/// </summary>
public static class LanDiscoveryProof
{
    public const string ProbeWord = "PM3-DISCOVER";
    public const string AnswerWord = "PM3-SERVER";
    public const string Version = "v1";
    /// <summary>Longest datagram of the protocol.</summary>
    public const int MaxLength = 256;
    private const string Domain = "pm3:lan-discovery:v1|";

    /// <summary>The probe that carries <paramref name="nonce"/>.</summary>
    public static string Probe(string nonce)
    {
        if (!PmAuthEncoding.IsNonce(nonce)) throw new ArgumentException("Not a nonce.", nameof(nonce));
        return ProbeWord + " " + Version + " " + nonce;
    }

    /// <summary>Reads a probe; false for anything else.</summary>
    public static bool TryReadProbe(string? text, out string nonce)
    {
        nonce = string.Empty;
        var parts = Split(text);
        if (parts is not { Length: 3 } || parts[0] != ProbeWord || parts[1] != Version || !PmAuthEncoding.IsNonce(parts[2]))
            return false;
        nonce = parts[2];
        return true;
    }

    /// <summary>The answer to a probe's <paramref name="nonce"/>, signed with the key in force; null when there is none.</summary>
    public static string? Answer(string nonce, LanKeySet keys, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var key = keys.SigningKey(now);
        if (key is null || !PmAuthEncoding.IsNonce(nonce)) return null;
        var seconds = now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        return string.Join(' ', AnswerWord, Version, key.Kid, nonce, seconds, keys.SiteRef,
            Mac(key, nonce, seconds, keys.SiteRef));
    }

    /// <summary>
    /// True only for a well-formed one-line answer to <paramref name="nonce"/>, signed with a key of
    /// <paramref name="keys"/> valid now, naming the keys' site, and stamped within
    /// <see cref="PmAuthConstants.ClockSkew"/> of <paramref name="now"/>.
    /// </summary>
    public static bool Verify(string? text, LanKeySet keys, string nonce, DateTimeOffset now)
    {
        if (keys is null || string.IsNullOrEmpty(nonce)) return false;
        var parts = Split(text);
        if (parts is not { Length: 7 } || parts[0] != AnswerWord || parts[1] != Version) return false;
        var (kid, answered, seconds, site, mac) = (parts[2], parts[3], parts[4], parts[5], parts[6]);
        if (!string.Equals(answered, nonce, StringComparison.Ordinal)
            || !string.Equals(site, keys.SiteRef, StringComparison.Ordinal)
            || !long.TryParse(seconds, NumberStyles.None, CultureInfo.InvariantCulture, out var unix)
            || unix > 253402300799)
            return false;
        var stamped = DateTimeOffset.FromUnixTimeSeconds(unix);
        if ((stamped - now).Duration() > PmAuthConstants.ClockSkew) return false;
        var key = keys.Find(kid, now);
        var given = PmAuthEncoding.FromBase64Url(mac);
        var expected = key is null ? null : PmAuthEncoding.FromBase64Url(Mac(key, nonce, seconds, site));
        return given is not null && expected is not null && CryptographicOperations.FixedTimeEquals(given, expected);
    }

    private static string Mac(LanKey key, string nonce, string seconds, string site) =>
        PmAuthEncoding.ToBase64Url(HMACSHA256.HashData(key.Secret,
            Encoding.ASCII.GetBytes(Domain + key.Kid + "|" + nonce + "|" + seconds + "|" + site)));

    // One line of single-space separated words; anything longer than a datagram or with a line
    // break is no message of the protocol.
    private static string[]? Split(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength || text.AsSpan().IndexOfAny('\r', '\n') >= 0)
            return null;
        var parts = text.Split(' ');
        return parts.Any(p => p.Length == 0) ? null : parts;
    }
}
