using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// The PM server's answer to an inventory: what the next inventory collects (KB prefixes, ESU
/// activation ids, vendor names, the fingerprint key) and the host's assignment.
/// </summary>
public sealed class WuLanInventoryResponse
{
    [JsonPropertyName("hotfix_watch")] public List<string>? HotfixWatch { get; set; }
    [JsonPropertyName("esu_activation_ids")] public List<WuEsuActivationId>? EsuActivationIds { get; set; }
    [JsonPropertyName("ot_oem_list")] public List<string>? OtOemList { get; set; }
    /// <summary>Base64 key of the keyed hardware fingerprint.</summary>
    [JsonPropertyName("fingerprint_key")] public string? FingerprintKey { get; set; }
    [JsonPropertyName("assignment")] public WuAssignmentResponse? Assignment { get; set; }
}

/// <summary>How an inventory post to the PM server ended.</summary>
public enum WuLanOutcome
{
    /// <summary>The server took the inventory (200/202).</summary>
    Accepted,
    /// <summary>The server has WU but not this route (404 with the WU header).</summary>
    WrongUpdateHost,
    /// <summary>No WU at this server (404).</summary>
    EndpointAbsent,
    /// <summary>The server has no policy yet (503 wu_policy_pending).</summary>
    PolicyPending,
    /// <summary>Any other 503: try again later.</summary>
    RetryLater,
    /// <summary>The server does not take this client (409).</summary>
    ClientNotCapable,
    /// <summary>No answer, or an unexpected one.</summary>
    Failed,
}
