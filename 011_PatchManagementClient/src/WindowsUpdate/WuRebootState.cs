using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Patch.Management.Core.Reboot;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>The client's durable reboot-orchestration state. It survives Scheduler restarts
/// and client-update restarts. An absent file means "no WU reboot cycle pending".</summary>
public sealed class WuRebootState
{
    /// <summary>Reboot cycle identity.</summary>
    [JsonPropertyName("cycle")] public string? Cycle { get; set; }

    /// <summary>What is pending.</summary>
    [JsonPropertyName("pending_kind")] public string? PendingKind { get; set; }

    /// <summary>
    /// Release the cycle belongs to; 0 when none has been recorded.
    /// </summary>
    [JsonPropertyName("release_id")] public long ReleaseId { get; set; }

    /// <summary>KB number.</summary>
    [JsonPropertyName("kb")] public string? Kb { get; set; }

    [JsonPropertyName("installed_at")] public DateTimeOffset? InstalledAt { get; set; }

    /// <summary>True while a reboot hold is in effect.</summary>
    [JsonPropertyName("reboot_hold")] public bool RebootHold { get; set; }

    /// <summary>
    /// True when the pending cycle is a rollback rather than an install.
    /// </summary>
    [JsonPropertyName("rollback")] public bool Rollback { get; set; }

    /// <summary>
    /// Offset between the server clock and the local clock, in milliseconds.
    /// </summary>
    [JsonPropertyName("server_offset_ms")] public long ServerOffsetMs { get; set; }

    /// <summary>The server-authored policy used for the cycle.</summary>
    [JsonPropertyName("assignment")] public WuAssignmentResponse? Assignment { get; set; }

    /// <summary>
    /// The release that DeferralsUsed and DeferredUntil count against.
    /// </summary>
    [JsonPropertyName("deferral_release_id")] public long DeferralReleaseId { get; set; }

    [JsonPropertyName("deferrals_used")] public int DeferralsUsed { get; set; }

    [JsonPropertyName("deferred_until")] public DateTimeOffset? DeferredUntil { get; set; }

    /// <summary>
    /// Identity of a cycle already cancelled.
    /// </summary>
    [JsonPropertyName("cancelled_cycle")] public string? CancelledCycle { get; set; }

    /// <summary>The initiation record of the cycle's reboot.</summary>
    [JsonPropertyName("initiated")] public WuRebootInitiation? Initiated { get; set; }

    /// <summary>Cycle restart timestamps.</summary>
    [JsonPropertyName("restarts")] public List<DateTimeOffset> Restarts { get; set; } = new();

    /// <summary>Actions completed in this cycle, in order.</summary>
    [JsonPropertyName("done_actions")] public List<string> DoneActions { get; set; } = new();

    /// <summary>Guardrail clamps already reported for this cycle.</summary>
    [JsonPropertyName("clamps_reported")] public List<string> ClampsReported { get; set; } = new();

    /// <summary>Completion-boot attribution matched to the initiation.</summary>
    [JsonPropertyName("completed_boot_id")] public int? CompletedBootId { get; set; }

    /// <summary>
    /// Last boot time that, with CompletedBootId, attributes the completion boot to the initiation.
    /// </summary>
    [JsonPropertyName("completed_last_boot")] public DateTimeOffset? CompletedLastBoot { get; set; }

    /// <summary>Observed maintenance-window boundaries.</summary>
    [JsonPropertyName("maintenance_confirmed")] public DateTimeOffset[]? MaintenanceConfirmed { get; set; }

    /// <summary>
    /// Host class as signed by the server.
    /// </summary>
    [JsonPropertyName("signed_host_class")] public string? SignedHostClass { get; set; }

    /// <summary>
    /// Null when no operator reboot request is carried in this cycle.
    /// </summary>
    [JsonPropertyName("operator_request")] public WuOperatorRequest? OperatorRequest { get; set; }

    /// <summary>Cumulative WU cycle reports.</summary>
    [JsonPropertyName("reboot_reports")] public List<WuRebootReport> RebootReports { get; set; } = new();
}

/// <summary>The record of a reboot initiation.</summary>
public sealed class WuRebootInitiation
{
    [JsonPropertyName("event_uid")] public string? EventUid { get; set; }
    [JsonPropertyName("at")] public DateTimeOffset At { get; set; }
    [JsonPropertyName("due")] public DateTimeOffset Due { get; set; }
    /// <summary>
    /// With LastBoot, the boot baseline taken at initiation that a later boot is compared against.
    /// </summary>
    [JsonPropertyName("boot_id")] public int? BootId { get; set; }
    [JsonPropertyName("last_boot")] public DateTimeOffset? LastBoot { get; set; }
    [JsonPropertyName("actor_kind")] public string? ActorKind { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("interactive_user")] public bool InteractiveUser { get; set; }
    [JsonPropertyName("release_id")] public long ReleaseId { get; set; }
    [JsonPropertyName("trigger")] public string? Trigger { get; set; }
    /// <summary>
    /// These three default to empty strings rather than null, so they serialize as "" when unset.
    /// </summary>
    [JsonPropertyName("approved_by")] public string ApprovedBy { get; set; } = "";
    [JsonPropertyName("kb")] public string Kb { get; set; } = "";
    [JsonPropertyName("policy_etag")] public string PolicyEtag { get; set; } = "";
}

/// <summary>One cumulative cycle report as it travels in the check-in, paired with the
/// hold posture observed at send time.</summary>
public sealed class WuRebootReport
{
    /// <summary>
    /// Hold posture observed at the time the report was sent.
    /// </summary>
    [JsonPropertyName("hold")] public bool Hold { get; set; }
    [JsonPropertyName("report")] public PmRebootStateReport? Report { get; set; }
}

/// <summary>An operator's reboot request carried into the cycle: the request identity, the
/// per-cycle deadline and counters, and the cycle's boot baseline.</summary>
public sealed class WuOperatorRequest
{
    [JsonPropertyName("action_uid")] public string? ActionUid { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("timer_minutes")] public int TimerMinutes { get; set; }
    [JsonPropertyName("max_postpones")] public int MaxPostpones { get; set; }
    [JsonPropertyName("max_postpone_minutes")] public int MaxPostponeMinutes { get; set; }
    [JsonPropertyName("phase")] public string? Phase { get; set; }
    [JsonPropertyName("due_utc")] public DateTimeOffset? DueUtc { get; set; }
    /// <summary>
    /// PostponesUsed is counted against MaxPostpones, and PostponedMinutes against
    /// MaxPostponeMinutes.
    /// </summary>
    [JsonPropertyName("postpones_used")] public int PostponesUsed { get; set; }
    [JsonPropertyName("postponed_minutes")] public int PostponedMinutes { get; set; }
    [JsonPropertyName("report_seq")] public int ReportSeq { get; set; }
    [JsonPropertyName("started_utc")] public DateTimeOffset StartedUtc { get; set; }
    /// <summary>
    /// Boot baseline recorded when the request started, used to tell when a boot has happened
    /// since.
    /// </summary>
    [JsonPropertyName("boot_id")] public int? BootId { get; set; }
    [JsonPropertyName("last_boot")] public DateTimeOffset? LastBoot { get; set; }
    [JsonPropertyName("doc_seq")] public long DocSeq { get; set; }
    [JsonPropertyName("restart_at_utc")] public DateTimeOffset? RestartAtUtc { get; set; }
}
