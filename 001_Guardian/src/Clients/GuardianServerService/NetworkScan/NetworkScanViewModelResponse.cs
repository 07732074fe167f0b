/*
 * Holds network scan view data: start, finish and next scheduled times, plus the ClientInfo
 * entries from Guardian.Models.NetworkDiscovery listed for the scan.
 */
using Guardian.Models.NetworkDiscovery;

namespace Guardian.Clients.GuardianServerService.NetworkScan;

public class NetworkScanViewModelResponse
{
    public DateTimeOffset? NetworkScanStarted
    {
        get;
        set;
    }

    public DateTimeOffset? NetworkScanFinished
    {
        get;
        set;
    }

    public DateTimeOffset? NextTimeNetworkScan
    {
        get;
        set;
    }

    public List<ClientInfo> NetworkScanClients
    {
        get;
        set;
    }
}
