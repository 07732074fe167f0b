using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// What the PM server assigns one host: the release to install (or the reason there is none), the
/// host's settings, its install and restart windows, operator actions, and the signed policy
/// envelope the client checks all of it against. The client rewrites the plan from the signed
/// envelope and keeps the result (the <c>Signed*</c> members) with its reboot state.
/// </summary>
public sealed class WuAssignmentResponse
{
    [JsonPropertyName("site_ref")] public string? SiteRef { get; set; }
    [JsonPropertyName("policy_etag")] public string? PolicyEtag { get; set; }
    [JsonPropertyName("server_instance_id")] public Guid? ServerInstanceId { get; set; }
    /// <summary>The PM server's clock when it answered.</summary>
    [JsonPropertyName("server_now_utc")] public DateTimeOffset ServerNowUtc { get; set; }
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>The signed policy envelope: the JSON text the signature covers.</summary>
    [JsonPropertyName("envelope")] public string? Envelope { get; set; }
    /// <summary>Base64 signature over the envelope's UTF-8 bytes.</summary>
    [JsonPropertyName("envelope_sig")] public string? EnvelopeSig { get; set; }
    /// <summary>SHA-256 (lowercase hex) of the signer certificate.</summary>
    [JsonPropertyName("key_id")] public string? KeyId { get; set; }
    /// <summary>Base64 DER of the signer certificate.</summary>
    [JsonPropertyName("signer_cert")] public string? SignerCert { get; set; }

    /// <summary>Null when there is nothing to install; <see cref="Reason"/> says why.</summary>
    [JsonPropertyName("target")] public WuAssignmentTarget? Target { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    /// <summary>Who holds WU off ("global" or "site") when <see cref="Reason"/> is wu_disabled.</summary>
    [JsonPropertyName("disabled_by")] public string? DisabledBy { get; set; }

    [JsonPropertyName("host_class")] public string? HostClass { get; set; }
    [JsonPropertyName("wu_mode")] public string? WuMode { get; set; }
    [JsonPropertyName("install_mode")] public string? InstallMode { get; set; }
    [JsonPropertyName("ring")] public string? Ring { get; set; }
    [JsonPropertyName("interactive_commands")] public bool InteractiveCommands { get; set; }
    [JsonPropertyName("allow_user_reboot")] public bool AllowUserReboot { get; set; }
    [JsonPropertyName("unattended_reboot_ok")] public bool UnattendedRebootOk { get; set; }
    [JsonPropertyName("deferrals_used")] public int DeferralsUsed { get; set; }
    [JsonPropertyName("reboot")] public WuAssignmentReboot? Reboot { get; set; }
    [JsonPropertyName("reboot_at_utc")] public DateTimeOffset? RebootAtUtc { get; set; }
    [JsonPropertyName("one_time_reboot")] public WuAssignmentOneTimeReboot? OneTimeReboot { get; set; }
    [JsonPropertyName("host_actions")] public List<WuAssignmentHostAction>? HostActions { get; set; }

    /// <summary>Install windows as [from, to] pairs on this host's clock.</summary>
    [JsonPropertyName("install_intervals_utc")] public List<DateTimeOffset[]>? InstallIntervalsUtc { get; set; }
    [JsonPropertyName("reboot_intervals_utc")] public List<DateTimeOffset[]>? RebootIntervalsUtc { get; set; }
    [JsonPropertyName("reboot_blackouts_utc")] public List<DateTimeOffset[]>? RebootBlackoutsUtc { get; set; }
    [JsonPropertyName("maintenance_slot_utc")] public DateTimeOffset[]? MaintenanceSlotUtc { get; set; }

    /// <summary>This host's clock is too far off the server's to be trusted with a window.</summary>
    [JsonPropertyName("clock_skew")] public bool ClockSkew { get; set; }
    [JsonPropertyName("expedite")] public bool Expedite { get; set; }
    [JsonPropertyName("retry_generation")] public int RetryGeneration { get; set; }
    [JsonPropertyName("effective_deadline_at")] public DateTimeOffset? EffectiveDeadlineAt { get; set; }
    [JsonPropertyName("suppress_native_wu")] public bool SuppressNativeWu { get; set; }

    /// <summary>Set by the client's signed-policy check: the plan above is the signed one.</summary>
    [JsonPropertyName("signed_policy_verified")] public bool SignedPolicyVerified { get; set; }
    [JsonPropertyName("signed_suppress_native_wu")] public bool SignedSuppressNativeWu { get; set; }
    [JsonPropertyName("signed_rollbacks")] public List<WuSignedRollback>? SignedRollbacks { get; set; }
}

/// <summary>The release a host installs, with its files and the servicing instructions of its line.</summary>
public sealed class WuAssignmentTarget
{
    [JsonPropertyName("release_id")] public long ReleaseId { get; set; }
    [JsonPropertyName("kb")] public string? Kb { get; set; }
    [JsonPropertyName("line")] public string? Line { get; set; }
    [JsonPropertyName("target_ubr")] public int? TargetUbr { get; set; }
    [JsonPropertyName("emergency")] public bool Emergency { get; set; }
    [JsonPropertyName("interim")] public bool Interim { get; set; }
    [JsonPropertyName("files")] public List<WuAssignmentFile>? Files { get; set; }

    [JsonPropertyName("installer")] public string? Installer { get; set; }
    [JsonPropertyName("ssu_first")] public bool SsuFirst { get; set; }
    [JsonPropertyName("line_builds")] public List<int>? LineBuilds { get; set; }
    [JsonPropertyName("package_builds")] public List<int>? PackageBuilds { get; set; }
    [JsonPropertyName("verify_method")] public string? VerifyMethod { get; set; }
    [JsonPropertyName("dism_timeout_min")] public int? DismTimeoutMinutes { get; set; }
    [JsonPropertyName("servicing_cap_min")] public int? ServicingCapMinutes { get; set; }
    [JsonPropertyName("required_free_bytes")] public long? RequiredFreeBytes { get; set; }
    [JsonPropertyName("exit_codes")] public List<WuExitCodeRule>? ExitCodes { get; set; }
}

/// <summary>One file of a release, fetched from the PM server by its hash.</summary>
public sealed class WuAssignmentFile
{
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("order")] public int Order { get; set; }
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
    [JsonPropertyName("checkpoint_build")] public int? CheckpointBuild { get; set; }
    [JsonPropertyName("checkpoint_ubr")] public int? CheckpointUbr { get; set; }
    [JsonPropertyName("min_ssu_version")] public string? MinSsuVersion { get; set; }
}

/// <summary>How a host restarts after an install.</summary>
public sealed class WuAssignmentReboot
{
    /// <summary>none, notify, prompt, scheduled or force_at_deadline.</summary>
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("max_deferrals")] public int? MaxDeferrals { get; set; }
    [JsonPropertyName("defer_hours")] public int? DeferHours { get; set; }
    [JsonPropertyName("deadline_hours_after_install")] public int? DeadlineHoursAfterInstall { get; set; }
    [JsonPropertyName("warn_minutes")] public int? WarnMinutes { get; set; }
}

/// <summary>An operator's one-time restart of this host.</summary>
public sealed class WuAssignmentOneTimeReboot
{
    [JsonPropertyName("action_uid")] public string? ActionUid { get; set; }
    [JsonPropertyName("not_after_utc")] public DateTimeOffset NotAfterUtc { get; set; }
    [JsonPropertyName("issued_by")] public string? IssuedBy { get; set; }
}

/// <summary>An operator's action on this host, one of the actions the agent knows.</summary>
public sealed class WuAssignmentHostAction
{
    [JsonPropertyName("action_uid")] public string? ActionUid { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
    [JsonPropertyName("not_after_utc")] public DateTimeOffset NotAfterUtc { get; set; }
    [JsonPropertyName("issued_by")] public string? IssuedBy { get; set; }
}

/// <summary>A signed rollback of a release on this host's line back to <see cref="TargetUbr"/>.</summary>
public sealed class WuSignedRollback
{
    [JsonPropertyName("action_uid")] public string? ActionUid { get; set; }
    /// <summary>"host" or "ring".</summary>
    [JsonPropertyName("scope")] public string? Scope { get; set; }
    [JsonPropertyName("release_id")] public long ReleaseId { get; set; }
    [JsonPropertyName("kb")] public string? Kb { get; set; }
    [JsonPropertyName("line")] public string? Line { get; set; }
    /// <summary>The line's builds and package builds: the builds a removable rollup may carry.</summary>
    [JsonPropertyName("builds")] public List<int> Builds { get; set; } = [];
    [JsonPropertyName("target_ubr")] public int TargetUbr { get; set; }
    [JsonPropertyName("issued_by")] public string? IssuedBy { get; set; }
    /// <summary>On this host's clock.</summary>
    [JsonPropertyName("not_after_utc")] public DateTimeOffset NotAfterUtc { get; set; }
    /// <summary>As signed, on the server's clock.</summary>
    [JsonPropertyName("signed_not_after_utc")] public DateTimeOffset SignedNotAfterUtc { get; set; }
    [JsonPropertyName("retry_generation")] public int RetryGeneration { get; set; }
}
