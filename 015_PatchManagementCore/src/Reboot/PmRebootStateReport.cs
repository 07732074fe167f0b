using System.Text.Json.Serialization;

namespace Patch.Management.Core.Reboot;

/// <summary>
/// One state of an operator restart request on a host (countdown, postponed, rebooting, done,
/// failed, canceled), numbered per request so the platform can order them.
/// </summary>
public sealed class PmRebootStateReport
{
    [JsonPropertyName("action_uid")] public string? ActionUid { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("state")] public string? State { get; set; }
    [JsonPropertyName("report_seq")] public int ReportSeq { get; set; }
    /// <summary>In <see cref="PmRebootProtocol.Time"/>'s format.</summary>
    [JsonPropertyName("at_utc")] public string? AtUtc { get; set; }
    /// <summary>While counting down: when the restart is due.</summary>
    [JsonPropertyName("due_utc")] public string? DueUtc { get; set; }
    [JsonPropertyName("postpones_used")] public int PostponesUsed { get; set; }
    [JsonPropertyName("postponed_minutes")] public int PostponedMinutes { get; set; }
    [JsonPropertyName("interactive_user")] public bool InteractiveUser { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
}

/// <summary>A page of reports for the platform (<c>/reboot-requests/states</c>).</summary>
public sealed class PmRebootStatesRequest
{
    [JsonPropertyName("states")] public List<PmRebootStateReport> States { get; set; } = [];
}

/// <summary>The platform's answer: the request uids whose reports it took, and those it refused.</summary>
public sealed class PmRebootStatesResponse
{
    [JsonPropertyName("accepted")] public List<string>? Accepted { get; set; }
    [JsonPropertyName("rejected")] public List<PmRebootStateRejection>? Rejected { get; set; }
}

public sealed class PmRebootStateRejection
{
    [JsonPropertyName("action_uid")] public string? ActionUid { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
}
