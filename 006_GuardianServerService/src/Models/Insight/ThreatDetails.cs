namespace Guardian.Server.Service.Models.Insight;

/// <summary>
/// One virus, HIPS, firewall or URL log entry in the shared shape the console lists.
/// </summary>
public class ThreatDetails
{
    public int Id { get; set; }
    public string? LogType { get; set; }
    public string? ThreatType { get; set; }
    public string? ThreatName { get; set; }
    public string? ThreatFlags { get; set; }
    public string? Severity { get; set; }
    public string? ScannerId { get; set; }
    public string? EngineVersion { get; set; }
    public string? ObjectType { get; set; }
    public string? FirstSeenTime { get; set; }
    public string? Hash { get; set; }
    public string? DetectionEventID { get; set; }
    public string? RawThreatName { get; set; }
}
