using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Eset;

// One log kind each: its entries under "logs" (the list the client filters by name).

public class RMMVirusLogDetail
{
    [JsonPropertyName("logs")] public List<RMMVirusLogRecord>? Logs { get; set; }
}

public class RMMWarnLogDetail
{
    [JsonPropertyName("logs")] public List<RMMWarnLogRecord>? Logs { get; set; }
}

public class RMMSentLogDetail
{
    [JsonPropertyName("logs")] public List<RMMSentLogRecord>? Logs { get; set; }
}

public class RMMAuditLogDetail
{
    [JsonPropertyName("logs")] public List<RMMAuditLogRecord>? Logs { get; set; }
}

public class RMMEPFWLogDetail
{
    [JsonPropertyName("logs")] public List<RMMEPFWLogRecord>? Logs { get; set; }
}

public class RMMUrlLogDetail
{
    [JsonPropertyName("logs")] public List<RMMUrlLogRecord>? Logs { get; set; }
}

public class RMMDeviceControllerLogDetail
{
    [JsonPropertyName("logs")] public List<RMMDeviceControllerLogRecord>? Logs { get; set; }
}

public class RMMHIPSLogDetail
{
    [JsonPropertyName("logs")] public List<RMMHIPSLogRecord>? Logs { get; set; }
}

/// <summary>
/// Scan log: the completed scans under "records", the general list under "logs".
/// </summary>
public class RMMScanLogDetail
{
    [JsonPropertyName("records")] public List<RMMScanLogRecord>? Records { get; set; }
    [JsonPropertyName("logs")] public List<RMMScanLogRecord>? Logs { get; set; }
}

/// <summary>Audit log entry, the fields the audit log table stores.</summary>
public class RMMAuditLogRecord
{
    [JsonPropertyName("Time")] public string? Time { get; set; }
    [JsonPropertyName("Type")] public string? Type { get; set; }
    [JsonPropertyName("Description")] public string? Description { get; set; }
    [JsonPropertyName("Source")] public string? Source { get; set; }
    [JsonPropertyName("User")] public string? User { get; set; }
}
