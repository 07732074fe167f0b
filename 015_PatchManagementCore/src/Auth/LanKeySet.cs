namespace Patch.Management.Core.Auth;

/// <summary>One site LAN key: an id, a secret, and the time it may be used in.</summary>
public sealed class LanKey
{
    public LanKey(string kid, byte[] secret, DateTimeOffset? notBefore, DateTimeOffset? notAfter)
    {
        Kid = kid;
        Secret = secret;
        NotBefore = notBefore;
        NotAfter = notAfter;
    }

    public string Kid { get; }
    public byte[] Secret { get; }
    public DateTimeOffset? NotBefore { get; }
    public DateTimeOffset? NotAfter { get; }

    public bool IsValidAt(DateTimeOffset now) =>
        (NotBefore is null || NotBefore <= now) && (NotAfter is null || now < NotAfter);
}

/// <summary>
/// The site's LAN keys as the platform hands them out (<see cref="LanWire"/>): a version that
/// changes with every rotation, the mode the site runs in, the site they belong to, and the keys;
/// during a rotation old and new keys overlap.
/// </summary>
public sealed class LanKeySet
{
    public LanKeySet(int version, string mode, string siteRef, IReadOnlyList<LanKey> keys)
    {
        Version = version;
        Mode = mode;
        SiteRef = siteRef;
        Keys = keys;
    }

    public int Version { get; }
    public string Mode { get; }
    public string SiteRef { get; }
    public IReadOnlyList<LanKey> Keys { get; }

    /// <summary>The key to sign with at <paramref name="now"/>: the newest one valid then, or null when none is.</summary>
    public LanKey? SigningKey(DateTimeOffset now)
    {
        LanKey? best = null;
        foreach (var key in Keys)
        {
            if (key.IsValidAt(now) && (best is null || (key.NotBefore ?? DateTimeOffset.MinValue) >= (best.NotBefore ?? DateTimeOffset.MinValue)))
                best = key;
        }
        return best;
    }

    /// <summary>The key <paramref name="kid"/> when it is valid at <paramref name="now"/>.</summary>
    public LanKey? Find(string? kid, DateTimeOffset now) =>
        Keys.FirstOrDefault(k => string.Equals(k.Kid, kid, StringComparison.Ordinal) && k.IsValidAt(now));
}
