using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>One event of a host's WU cycle (an install step, a restart), as the agent reports it.</summary>
public sealed class WuHostEvent
{
    [JsonPropertyName("event_uid")] public string EventUid { get; set; } = string.Empty;
    [JsonPropertyName("hostname")] public string Hostname { get; set; } = string.Empty;
    [JsonPropertyName("logged_at")] public DateTimeOffset LoggedAt { get; set; }
    [JsonPropertyName("event_type")] public string EventType { get; set; } = string.Empty;
    [JsonPropertyName("release_id")] public long ReleaseId { get; set; }
    /// <summary>A KB or empty.</summary>
    [JsonPropertyName("kb")] public string Kb { get; set; } = string.Empty;
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    /// <summary>Who caused it: agent, user or operator.</summary>
    [JsonPropertyName("actor_kind")] public string ActorKind { get; set; } = string.Empty;
    [JsonPropertyName("interactive_user")] public bool InteractiveUser { get; set; }
    [JsonPropertyName("approved_by")] public string ApprovedBy { get; set; } = string.Empty;
    [JsonPropertyName("policy_etag")] public string PolicyEtag { get; set; } = string.Empty;
    /// <summary>A reason code, never free text.</summary>
    [JsonPropertyName("reason")] public string Reason { get; set; } = string.Empty;
}
