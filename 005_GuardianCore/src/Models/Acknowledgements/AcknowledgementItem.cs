using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Acknowledgements;

/// <summary>One acknowledgement on the wire, with the log entries it covers.</summary>
public class AcknowledgementItem
{
    [JsonPropertyName("ackId")] public string? AckId { get; set; }
    [JsonPropertyName("createdAtUtc")] public DateTime? CreatedAtUtc { get; set; }
    [JsonPropertyName("actor")] public string? Actor { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("comment")] public string? Comment { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("logCount")] public int LogCount { get; set; }
    [JsonPropertyName("logs")] public List<AcknowledgementLogItem>? Logs { get; set; }
}

/// <summary>One acknowledged log entry, named by class, hostname, time, name and process.</summary>
public class AcknowledgementLogItem
{
    [JsonPropertyName("logClass")] public string? LogClass { get; set; }
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("time")] public string? Time { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("process")] public string? Process { get; set; }
}
