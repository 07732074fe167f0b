namespace Patch.Management.Core.Licensing;

/// <summary>
/// Keeps the entitlement last offered by a verified source, in memory. Nothing is allowed before an
/// entitlement is offered, after it expires, or once its source withdraws it.
/// </summary>
public sealed class PmLicense : IPmLicense
{
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private PmEntitlementWire? _entitlement;
    private string? _source;

    public PmLicense(TimeProvider time) => _time = time ?? throw new ArgumentNullException(nameof(time));

    public bool Allows(PmFeature feature)
    {
        var current = InForce(out _);
        return current is not null && current.Features.Contains(PmEntitlementWire.Name(feature));
    }

    public PmLicenseSnapshot Snapshot()
    {
        var current = InForce(out var source);
        return current is null
            ? new PmLicenseSnapshot(false, [], null, null)
            : new PmLicenseSnapshot(current.Features.Count > 0, current.Features, current.ExpiresAt, source);
    }

    public void Offer(PmEntitlementWire? entitlement, string source, string? siteRef)
    {
        lock (_gate)
        {
            // An entitlement for another site counts as none: the document that carried it is the
            // source's current word.
            if (entitlement is null || string.IsNullOrEmpty(siteRef)
                || !string.Equals(entitlement.SiteRef, siteRef, StringComparison.Ordinal))
            {
                // Only the source that gave the entitlement takes it back.
                if (_source == source) (_entitlement, _source) = (null, null);
                return;
            }
            (_entitlement, _source) = (entitlement, source);
        }
    }

    private PmEntitlementWire? InForce(out string? source)
    {
        lock (_gate)
        {
            source = _source;
            var e = _entitlement;
            return e is null || (e.ExpiresAt is { } until && until <= _time.GetUtcNow()) ? null : e;
        }
    }
}
