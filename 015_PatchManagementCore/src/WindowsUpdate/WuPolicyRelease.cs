namespace Patch.Management.Core.WindowsUpdate;

/// <summary>One published release: the KB of a line, its target UBR, its files and its approvals per ring.</summary>
public class WuPolicyRelease
{
    public long ReleaseId { get; init; }
    public string? Kb { get; init; }
    public string Line { get; init; } = string.Empty;
    public int? TargetUbr { get; init; }
    public DateOnly? ReleaseDate { get; init; }
    public string? Classification { get; init; }
    public int Priority { get; init; }
    public bool Interim { get; init; }
    public bool Emergency { get; init; }
    public IReadOnlyList<WuPolicyFile> Files { get; init; } = [];
    public IReadOnlyList<WuPolicyApproval> Approvals { get; init; } = [];
}

/// <summary>One file of a release, named by its SHA-256.</summary>
public sealed class WuPolicyFile
{
    public string Sha256 { get; init; } = string.Empty;
    public long Size { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string? Url { get; init; }
    /// <summary>"payload" unless the policy names another role.</summary>
    public string Role { get; init; } = "payload";
    public int Order { get; init; }
    public int? CheckpointBuild { get; init; }
    public int? CheckpointUbr { get; init; }
    public long? ContentId { get; init; }
    public string? MinSsuVersion { get; init; }
    public string? MirrorUrl { get; init; }
}

/// <summary>A release's approval for one ring.</summary>
public sealed class WuPolicyApproval
{
    public string Ring { get; init; } = string.Empty;
    public DateTimeOffset? ApprovedAt { get; init; }
    public int DeferralDays { get; init; }
    public DateTimeOffset? DeadlineAt { get; init; }
    public bool Expedite { get; init; }
    public long? ExpediteBudgetMb { get; init; }

    /// <summary>
    /// When the ring may install: the approval time plus the deferral, plus
    /// <paramref name="pmServerExtraDays"/> on the host that runs the PM server. Null while not approved.
    /// </summary>
    public DateTimeOffset? InstallableFrom(bool pmServer, int pmServerExtraDays) =>
        ApprovedAt?.AddDays(DeferralDays + (pmServer ? Math.Max(0, pmServerExtraDays) : 0));
}

/// <summary>A release as the signed envelope carries it.</summary>
public sealed class WuEnvelopeRelease : WuPolicyRelease
{
}
