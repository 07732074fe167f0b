using Patch.Management.Client.Timing;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

public static class WuInstallLimits
{
    /// <summary>Install attempts per deployment.</summary>
    public const int MaxAttempts = 2;
    /// <summary>Retry windows while another DISM operation is in progress.</summary>
    public const int BusyRetryWindows = 3;
    /// <summary>Pending-mode catch-up cycles per deployment.</summary>
    public const int MaxPendingCycles = 2;
    /// <summary>Component-store integrity failures tolerated per deployment.</summary>
    public const int MaxIntegrityFailures = 3;
    /// <summary>Default free-space margin.</summary>
    public const long DefaultFreeMarginBytes = 10_000_000_000;

    /// <summary>
    /// Ring trust boundary: lab/canary may act before the signed policy has been verified; every other ring —
    /// including UNKNOWN (ring==null) — waits for a signed policy.
    /// </summary>
    public static bool RingAllowed(WuAssignmentResponse? assignment) =>
        assignment != null && (assignment.SignedPolicyVerified || RingsBeforeSignedPolicy.Contains(assignment.Ring ?? ""));

    /// <summary>
    /// Age limits by deployment state. Staging older than 24 hours, verifying over 2 hours after
    /// boot, pending mode "none" older than 14 days, and failures after 7 days are the cut-offs.
    /// </summary>
    public static readonly TimeSpan StagingMaxAge = TimeSpan.FromHours(24);
    public static readonly TimeSpan VerifyingMaxAgeAfterBoot = TimeSpan.FromHours(2);
    public static readonly TimeSpan PendingModeNoneMaxAge = TimeSpan.FromDays(14);
    public static readonly TimeSpan FailedCleanupAge = TimeSpan.FromDays(7);
    public static readonly TimeSpan DormantProbe = ClientTimings.WuServerNotCapableProbe;
    /// <summary>
    /// The DISM default is 240 minutes (4 hours); the overall servicing cap is 720 minutes (12
    /// hours), three DISM defaults.
    /// </summary>
    public static readonly TimeSpan DefaultDismTimeout = TimeSpan.FromMinutes(240);
    public static readonly TimeSpan DefaultServicingCap = TimeSpan.FromMinutes(720);
    public static readonly TimeSpan ExpandTimeout = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Ordinal comparison, so "Lab" or "CANARY" do not match and must wait for signed policy; a
    /// null ring becomes "" and never matches.
    /// </summary>
    public static readonly IReadOnlySet<string> RingsBeforeSignedPolicy =
        new HashSet<string>(StringComparer.Ordinal) { "lab", "canary" };
}
