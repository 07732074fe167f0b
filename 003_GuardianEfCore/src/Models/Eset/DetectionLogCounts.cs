namespace Guardian.EfCore.Models.Eset;

/// <summary>
/// Count of recent detection-log rows per category, across all clients.
/// </summary>
public sealed class DetectionLogCounts
{
    /// <summary>
    /// Defaults to zero for any category that was not counted.
    /// </summary>
    public int Virus   { get; set; }
    public int Url     { get; set; }
    public int DevCtrl { get; set; }
    public int Hips    { get; set; }
    public int Epfw    { get; set; }
}
