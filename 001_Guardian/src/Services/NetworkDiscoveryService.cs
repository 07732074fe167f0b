/*
 * Passes every network discovery call unchanged to the shared server client, along with the
 * caller's cancellation token. It adds no caching, retry or error handling, so any exception from
 * the client reaches the caller as it is.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.NetworkScan;
using Guardian.Models.NetworkDiscovery;
using Guardian.Modals.RangesToScan.Models;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class NetworkDiscoveryService : INetworkDiscoveryService
{
    private readonly IServerServiceClient _client;

    public NetworkDiscoveryService(IServerServiceClient client)
    {
        _client = client;
    }
    
    public Task<NetworkScanViewModelResponse> GetNetworkScanViewAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetNetworkScanViewAsync(cancellationToken);
    }

    public Task<Clients.GuardianServerService.Models.NetworkScan.NetworkScanStateResponse> GetNetworkScanStateAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetNetworkScanStateAsync(cancellationToken);
    }

    /// <summary>
    /// Only asks the server to start a scan. The scan's state is read separately through
    /// GetNetworkScanStateAsync.
    /// </summary>
    public Task StartNetworkScanAsync(CancellationToken cancellationToken = default)
    {
        return _client.StartNetworkScanAsync(cancellationToken);
    }
    
    /// <summary>
    /// Looks up one device by host name or MAC address. The nullable return type allows for no
    /// match.
    /// </summary>
    public Task<ClientInfo?> GetNetworkDeviceAsync(string hostOrMac, CancellationToken cancellationToken = default)
    {
        return _client.GetNetworkDeviceAsync(hostOrMac, cancellationToken);
    }

    /// <summary>
    /// Sends the whole device object back to the server. Nothing is checked or merged here.
    /// </summary>
    public Task UpdateNetworkDeviceAsync(ClientInfo device, CancellationToken cancellationToken = default)
    {
        return _client.UpdateNetworkDeviceAsync(device, cancellationToken);
    }

    /// <summary>
    /// The Boolean result comes straight from the client.
    /// </summary>
    public Task<bool> SendDeviceReportAsync(CancellationToken cancellationToken = default)
    {
        return _client.SendDeviceReportAsync(cancellationToken);
    }

    /// <summary>
    /// Found ranges and custom ranges are separate lists. Custom ones are written back through
    /// SaveCustomRangesAsync and read again through GetCustomRangesAsync.
    /// </summary>
    public Task<List<IpRange>> GetFoundRangesAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetFoundRangesAsync(cancellationToken);
    }

    public Task<List<IpRange>> GetCustomRangesAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetCustomRangesAsync(cancellationToken);
    }

    public Task SaveCustomRangesAsync(IReadOnlyList<IpRange> ranges, CancellationToken cancellationToken = default)
    {
        return _client.SaveCustomRangesAsync(ranges, cancellationToken);
    }
}
