namespace Guardian.Models.News;

/// <summary>
/// Server news item; property names follow the server's lowercase contract.
/// </summary>
public class NewsItem
{
    public int id { get; set; }
    public string? vessel_id { get; set; }
    public string? subject { get; set; }
    public string? message { get; set; }
    public string? url { get; set; }
    /// <summary>
    /// Null when the server sends no date; such items sort last in NewsRow.Build.
    /// </summary>
    public DateTime? date { get; set; }
}
