using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// What one servicing exit code means: <see cref="Code"/> as "0x" and eight upper-case hex digits,
/// an outcome (reconcile, pending_reboot, retry, blocked, failed), the reason for blocked and
/// failed, and whether a failure counts as an install attempt.
/// </summary>
public sealed class WuExitCodeRule
{
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("outcome")] public string Outcome { get; set; } = string.Empty;
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("counts_attempt")] public bool CountsAttempt { get; set; }
}
