using System.Text.Json.Serialization;

namespace Patch.Management.Core.Auth;

/// <summary>
/// The site's LAN keys on the wire (the platform's <c>/device/lan</c> answer) and in the key file:
/// <c>{"version": 3, "mode": "enforce", "site_ref": "...", "keys": [{"kid": "...", "key": "&lt;base64url&gt;",
/// "not_before": "...", "not_after": "..."}]}</c>.
/// </summary>
public sealed class LanWire
{
    /// <summary>Longest key id and site reference; both travel as one token of a discovery answer.</summary>
    public const int MaxTokenLength = 48;
    /// <summary>Shortest key secret, in bytes.</summary>
    public const int MinKeyBytes = 32;

    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("site_ref")] public string? SiteRef { get; set; }
    [JsonPropertyName("keys")] public List<LanWireKey>? Keys { get; set; }

    /// <summary>The key set, or null when a field is missing or does not fit (no keys, a short or
    /// undecodable key, a repeated key id, a validity that ends before it starts).</summary>
    public LanKeySet? ToKeySet()
    {
        if (Version <= 0 || !IsToken(Mode) || !IsToken(SiteRef) || Keys is not { Count: > 0 })
            return null;
        var keys = new List<LanKey>();
        foreach (var k in Keys)
        {
            if (k is null || !IsToken(k.Kid) || keys.Any(x => x.Kid == k.Kid)) return null;
            var secret = PmAuthEncoding.FromBase64Url(k.Key);
            if (secret is null || secret.Length < MinKeyBytes) return null;
            if (k.NotBefore is { } from && k.NotAfter is { } to && to <= from) return null;
            keys.Add(new LanKey(k.Kid!, secret, k.NotBefore, k.NotAfter));
        }
        return new LanKeySet(Version, Mode!, SiteRef!, keys);
    }

    /// <summary>The wire form of <paramref name="keys"/>.</summary>
    public static LanWire From(LanKeySet keys) => new()
    {
        Version = keys.Version,
        Mode = keys.Mode,
        SiteRef = keys.SiteRef,
        Keys = keys.Keys.Select(k => new LanWireKey
        {
            Kid = k.Kid,
            Key = PmAuthEncoding.ToBase64Url(k.Secret),
            NotBefore = k.NotBefore,
            NotAfter = k.NotAfter
        }).ToList()
    };

    // Letters, digits and . _ - :, so the value stays one token of a discovery line or a signature header.
    private static bool IsToken(string? value) =>
        value is { Length: > 0 and <= MaxTokenLength }
        && value.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '.' or '_' or '-' or ':');
}

public sealed class LanWireKey
{
    [JsonPropertyName("kid")] public string? Kid { get; set; }
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("not_before")] public DateTimeOffset? NotBefore { get; set; }
    [JsonPropertyName("not_after")] public DateTimeOffset? NotAfter { get; set; }
}
