namespace Guardian.Models.Overview;

/// <summary>
/// Display-ready server news row for the overview card.
/// </summary>
public sealed record OverviewNewsRow(string Subject, string Message, string DateText)
{
    /// <summary>
    /// Summary holds only subject and date; the message body is left out.
    /// </summary>
    public override string ToString() => $"{Subject}, {DateText}";
}
