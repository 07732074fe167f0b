/*
 * Reports network scan progress as a found-row total, a current row count and a started flag, each
 * nullable so absent values stay null.
 */
using Guardian.Models.NetworkDiscovery;

namespace Guardian.Clients.GuardianServerService.Models.NetworkScan;

public class NetworkScanStateResponse
{
    public int? TotalFoundIpRows
    {
        get;
        set;
    }

    public int? IpRowCount
    {
        get;
        set;
    }

    public bool? NetworkScanStarted
    {
        get;
        set;
    }
}
