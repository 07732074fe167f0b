/*
 * One scan range entry, kept as its text, which may be null.
 */
namespace Guardian.Modals.RangesToScan.Models;

public class IpRange
{
    public string? IpAddress { get; set; }
}
