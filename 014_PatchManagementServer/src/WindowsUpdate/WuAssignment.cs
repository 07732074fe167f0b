/*
 * Init-only data shapes for one Windows Update assignment decision: an input snapshot carries
 * clocks, the policy document, site and global flags, the site's hosts, ready content, appliance
 * activity and any prior stored record. The result pairs a response with an optional record to
 * store and an optional earlier deadline.
 */
using System.Text.Json;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

public sealed class WuAssignmentHost
{
    public string Hostname { get; init; }
    public int? CurrentBuild { get; init; }
    public int? Ubr { get; init; }
    public string InstallationType { get; init; }
    public string EditionId { get; init; }
    public string Arch { get; init; }
    public string WuRole { get; init; }
    public bool? EsuLicensed { get; init; }
    public int? EsuYear { get; init; }
}

public sealed class WuAssignmentRecord
{
    public string Hostname { get; init; }
    public long ReleaseId { get; init; }
    public DateTimeOffset FirstAssignedAt { get; init; }
    /// <summary>
    /// Both deadline values are nullable, so a stored record can exist before any deadline has been
    /// set.
    /// </summary>
    public DateTimeOffset? DeadlineBasisAt { get; init; }
    public DateTimeOffset? EffectiveDeadlineAt { get; init; }
}

public sealed class WuVesselActivity
{
    public bool DownloaderActive { get; init; }
    public bool DownloadPending { get; init; }

    // Other hosts currently pulling bytes from this appliance.
    public int LanActiveRequests { get; init; }
}

public sealed class WuAssignmentInput
{
    public DateTimeOffset Now { get; init; }
    public DateTimeOffset LocalNow { get; init; }
    public string Hostname { get; init; }
    public WuPolicyDocument? Document { get; init; }
    public bool SiteEnabled { get; init; }
    public bool GlobalDisabled { get; init; }
    public DateTimeOffset? PolicyFetchedAt { get; init; }
    public DateTimeOffset? SignedPolicyExpiresAt { get; init; }
    public int? CloudOffsetSeconds { get; init; }
    /// <summary>
    /// The default returns a zero offset for every instant, so a caller that supplies no function
    /// gets local times equal to UTC.
    /// </summary>
    public Func<DateTimeOffset, TimeSpan> UtcOffsetAt { get; init; } = static _ => TimeSpan.Zero;
    /// <summary>
    /// These defaults give empty collections and a fresh activity object, so an input built without
    /// them reads as empty instead of null.
    /// </summary>
    public IReadOnlyList<WuAssignmentHost> Hosts { get; init; } = Array.Empty<WuAssignmentHost>();
    public string SiteRef { get; init; }
    public Guid? ServerInstanceId { get; init; }
    public IReadOnlyDictionary<string, DateTimeOffset?> ReadyContent { get; init; } =
        new Dictionary<string, DateTimeOffset?>();
    public WuVesselActivity Activity { get; init; } = new();
    public WuAssignmentRecord? Record { get; init; }
    public string PolicyEtag { get; init; }
    public string? LocalKill { get; init; }
}

public sealed class WuAssignmentResult
{
    public WuAssignmentResponse Response { get; init; }
    public WuAssignmentRecord? Store { get; init; }
    public DateTimeOffset? DeadlineExtendedFrom { get; init; }
}
