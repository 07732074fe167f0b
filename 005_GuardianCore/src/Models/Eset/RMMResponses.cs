using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Eset;

/// <summary>
/// One reply of the endpoint product's RMM interface: the request id, then either the result or
/// the error, as in <see cref="RMMStatusActivation"/>.
/// </summary>
public class RMMResponse<TResult> where TResult : class
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("result")] public TResult? Result { get; set; }
    [JsonPropertyName("error")] public RMMApplicationStatusError? Error { get; set; }
}

public class RMMStatusApplication : RMMResponse<RMMApplicationDetail> { }
public class RMMStatusLicense : RMMResponse<RMMLicenseDetail> { }
public class RMMStatusProtection : RMMResponse<RMMProtectionDetail> { }
public class RMMStatusUpdate : RMMResponse<RMMUpdateStatusDetail> { }
public class RMMLogAll : RMMResponse<RMMAllLogsResult> { }
public class RMMLogWarn : RMMResponse<RMMWarnLogResult> { }
public class RMMLogScan : RMMResponse<RMMScanLogResult> { }
public class RMMLogDeviceController : RMMResponse<RMMDeviceControllerLogResult> { }

/// <summary>The installed application with its modules (the detection engine among them).</summary>
public class RMMApplicationDetail
{
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("modules")] public List<RMMApplicationModule>? Modules { get; set; }
}

public class RMMApplicationModule
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("date")] public string? Date { get; set; }
}

/// <summary>The overall protection state and its single findings.</summary>
public class RMMProtectionDetail
{
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("statuses")] public List<RMMProtectionStatusItem>? Statuses { get; set; }
}

public class RMMProtectionStatusItem
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
}
