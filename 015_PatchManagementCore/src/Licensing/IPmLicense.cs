namespace Patch.Management.Core.Licensing;

/// <summary>The licence check: which features the entitlement in force allows.</summary>
public interface IPmLicense
{
    /// <summary>True only while an entitlement is in force that lists <paramref name="feature"/>.</summary>
    bool Allows(PmFeature feature);

    /// <summary>The entitlement in force, for status and diagnostics.</summary>
    PmLicenseSnapshot Snapshot();

    /// <summary>
    /// Hands in the entitlement that a document from <paramref name="source"/> carried, after the
    /// caller verified that document; null (the document carries none) withdraws the entitlement
    /// that source gave before. An entitlement for another site than <paramref name="siteRef"/> is
    /// refused and counts as none.
    /// </summary>
    void Offer(PmEntitlementWire? entitlement, string source, string? siteRef);
}

/// <summary>The entitlement in force; <see cref="Licensed"/> false when there is none.</summary>
public sealed record PmLicenseSnapshot(
    bool Licensed,
    IReadOnlyList<string> Features,
    DateTimeOffset? ExpiresAt,
    string? Source);
