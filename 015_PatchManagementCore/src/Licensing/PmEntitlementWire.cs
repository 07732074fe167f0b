using System.Globalization;
using System.Text.Json;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Core.Licensing;

/// <summary>
/// The entitlement a platform document carries in its <c>entitlement</c> member:
/// <c>{"site_ref": "...", "features": ["backup", "backup_client"], "expires_at": "2027-01-01T00:00:00Z"}</c>.
/// </summary>
public sealed class PmEntitlementWire
{
    public string? SiteRef { get; init; }
    public IReadOnlyList<string> Features { get; init; } = [];
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>
    /// The entitlement of a policy body as far as its signed envelope vouches for it (the pinned
    /// trust check; an unsigned body, even one the check takes as a halt, grants nothing), or null
    /// when it carries none or one that is not well formed (no site, no features, or an expiry that
    /// is not a time).
    /// </summary>
    public static PmEntitlementWire? FromBody(string? body)
    {
        var acceptance = WuPolicyTrust.Default.Accept(body, null);
        return acceptance.Accepted ? Read(acceptance.EffectiveJson) : null;
    }

    private static PmEntitlementWire? Read(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("entitlement", out var e)
                || e.ValueKind != JsonValueKind.Object)
                return null;
            if (!e.TryGetProperty("site_ref", out var site) || site.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(site.GetString()))
                return null;
            if (!e.TryGetProperty("features", out var list) || list.ValueKind != JsonValueKind.Array)
                return null;
            var features = new List<string>();
            foreach (var f in list.EnumerateArray())
            {
                if (f.ValueKind != JsonValueKind.String) return null;
                features.Add(f.GetString()!.Trim().ToLowerInvariant());
            }
            DateTimeOffset? expires = null;
            if (e.TryGetProperty("expires_at", out var exp) && exp.ValueKind != JsonValueKind.Null)
            {
                if (exp.ValueKind != JsonValueKind.String
                    || !DateTimeOffset.TryParse(exp.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var at))
                    return null;
                expires = at;
            }
            return new PmEntitlementWire { SiteRef = site.GetString(), Features = features, ExpiresAt = expires };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The wire name of <paramref name="feature"/>.</summary>
    public static string Name(PmFeature feature) => feature switch
    {
        PmFeature.Backup => "backup",
        PmFeature.BackupClient => "backup_client",
        _ => throw new ArgumentOutOfRangeException(nameof(feature))
    };
}
