namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// The root certificates a signed WU policy must chain to. <see cref="Pinned"/> is the store that
/// requires a signed envelope; <see cref="NotPinned"/> holds no roots and lets unsigned answers
/// through unverified (the safe mode of an unsigned build). No other store can be made.
/// </summary>
public sealed class WuPolicyTrustStore
{
    private readonly IReadOnlyList<byte[]> _roots;

    private WuPolicyTrustStore(bool pinned, IReadOnlyList<byte[]> roots)
    {
        IsPinned = pinned;
        _roots = roots;
    }

    /// <summary>
    /// Requires a signed envelope. The product's pinned policy root is not part of this source and
    /// none is made here, so the list is empty: every envelope fails its chain, and the PM server's
    /// startup check of the pinned roots does not match.
    /// </summary>
    public static WuPolicyTrustStore Pinned { get; } = new(true, []);

    /// <summary>No roots: nothing can be verified, and nothing has to be.</summary>
    public static WuPolicyTrustStore NotPinned { get; } = new(false, []);

    /// <summary>True when an answer must carry a signed envelope.</summary>
    public bool IsPinned { get; }

    /// <summary>The pinned roots as DER bytes; each call returns copies.</summary>
    public IReadOnlyList<byte[]> RootCertificates() => [.. _roots.Select(r => (byte[])r.Clone())];
}
