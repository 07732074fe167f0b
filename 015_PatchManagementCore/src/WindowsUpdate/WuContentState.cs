using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The PM server's content-state report to the cloud: its cache, its own state and sealed transfer counters.</summary>
public sealed class WuContentStateRequest
{
    [JsonPropertyName("generated_at")] public DateTimeOffset GeneratedAt { get; set; }
    [JsonPropertyName("server")] public WuContentServerState? Server { get; set; }
    /// <summary>The cache files: all of them in a full snapshot, else only the changed ones.</summary>
    [JsonPropertyName("files")] public List<WuContentFileState> Files { get; set; } = [];
    [JsonPropertyName("transfers")] public List<WuTransferReport> Transfers { get; set; } = [];
}

/// <summary>One cached update file.</summary>
public sealed class WuContentFileState
{
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("state")] public string? State { get; set; }
    [JsonPropertyName("bytes_done")] public long BytesDone { get; set; }
    [JsonPropertyName("bytes_total")] public long BytesTotal { get; set; }
    [JsonPropertyName("last_error")] public string? LastError { get; set; }
    [JsonPropertyName("release_ids")] public List<long>? ReleaseIds { get; set; }
    [JsonPropertyName("no_resume")] public bool NoResume { get; set; }
    [JsonPropertyName("ready_at")] public DateTimeOffset? ReadyAt { get; set; }
}

/// <summary>The PM server's own state beside its cache: clock, disk, bandwidth, budget, egress and outbox.</summary>
public sealed class WuContentServerState
{
    [JsonPropertyName("instance_id")] public Guid InstanceId { get; set; }
    [JsonPropertyName("utc_offset_minutes")] public int UtcOffsetMinutes { get; set; }
    [JsonPropertyName("clock_offset_seconds")] public int? ClockOffsetSeconds { get; set; }
    [JsonPropertyName("free_store_bytes")] public long? FreeStoreBytes { get; set; }
    [JsonPropertyName("effective_kbps_7d")] public int? EffectiveKbps7d { get; set; }
    [JsonPropertyName("window_hours_per_day")] public double? WindowHoursPerDay { get; set; }
    [JsonPropertyName("remaining_budget_mb")] public long? RemainingBudgetMb { get; set; }
    [JsonPropertyName("egress")] public string? Egress { get; set; }
    [JsonPropertyName("egress_error")] public string? EgressError { get; set; }
    [JsonPropertyName("outbox_depth")] public int OutboxDepth { get; set; }
    [JsonPropertyName("oldest_unsynced_seconds")] public long? OldestUnsyncedSeconds { get; set; }
    [JsonPropertyName("dead_letter_count")] public int DeadLetterCount { get; set; }
    [JsonPropertyName("wu_db_ready")] public bool WuDbReady { get; set; }
    [JsonPropertyName("capability_suppressed_reason")] public string? CapabilitySuppressedReason { get; set; }
    [JsonPropertyName("agent_integrity")] public string? AgentIntegrity { get; set; }
}

/// <summary>One sealed transfer counter: bytes of one file on one day, one direction and bearer.</summary>
public sealed class WuTransferReport
{
    [JsonPropertyName("report_uid")] public Guid ReportUid { get; set; }
    /// <summary>"yyyy-MM-dd".</summary>
    [JsonPropertyName("day")] public string Day { get; set; } = string.Empty;
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("direction")] public string Direction { get; set; } = string.Empty;
    [JsonPropertyName("bearer")] public string Bearer { get; set; } = string.Empty;
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
}

/// <summary>The cloud's answer: the transfer reports it took, and what it refused.</summary>
public sealed class WuContentStateResponse
{
    [JsonPropertyName("acked_reports")] public List<Guid>? AckedReports { get; set; }
    [JsonPropertyName("rejected")] public List<WuContentStateRejection>? Rejected { get; set; }
}

/// <summary>One refusal: a report uid or a file, the code, and the member at fault.</summary>
public sealed class WuContentStateRejection
{
    [JsonPropertyName("uid")] public string? Uid { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("field")] public string? Field { get; set; }
}
