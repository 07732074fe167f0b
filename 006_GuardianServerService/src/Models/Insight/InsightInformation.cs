namespace Guardian.Server.Service.Models.Insight;

/// <summary>
/// Per-client counts of the current logs.
/// </summary>
public class InsightInformation
{
    public int ClientId { get; set; }
    public string ClientName { get; set; }
    public int EpfwLogsCount { get; set; }
    public int UrlLogsCount { get; set; }
    public int VirusLogsCount { get; set; }
    public int HipsLogsCount { get; set; }
}
