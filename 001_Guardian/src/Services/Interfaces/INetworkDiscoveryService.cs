/*
 * Network-discovery calls that match the server client's scan, device and range methods one for
 * one, in name and signature. A scan is started with StartNetworkScanAsync and its state is read
 * back with GetNetworkScanStateAsync.
 */
using Guardian.Clients.GuardianServerService.Models.NetworkScan;
using Guardian.Clients.GuardianServerService.NetworkScan;
using Guardian.Models.NetworkDiscovery;
using Guardian.Modals.RangesToScan.Models;

namespace Guardian.Services.Interfaces
{
    public interface INetworkDiscoveryService
    {
        Task<NetworkScanViewModelResponse> GetNetworkScanViewAsync(CancellationToken cancellationToken = default);

        Task<NetworkScanStateResponse> GetNetworkScanStateAsync(CancellationToken cancellationToken = default);

        Task StartNetworkScanAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The lookup takes a host name or a MAC address; UpdateNetworkDeviceAsync writes back the
        /// same ClientInfo type.
        /// </summary>
        Task<ClientInfo> GetNetworkDeviceAsync(string hostOrMac, CancellationToken cancellationToken = default);

        Task UpdateNetworkDeviceAsync(ClientInfo device, CancellationToken cancellationToken = default);

        Task<bool> SendDeviceReportAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Found ranges and custom ranges are two separate lists of the same IpRange type; only the
        /// custom list has a save call.
        /// </summary>
        Task<List<IpRange>> GetFoundRangesAsync(CancellationToken cancellationToken = default);

        Task<List<IpRange>> GetCustomRangesAsync(CancellationToken cancellationToken = default);

        Task SaveCustomRangesAsync(IReadOnlyList<IpRange> ranges, CancellationToken cancellationToken = default);
    }
}
