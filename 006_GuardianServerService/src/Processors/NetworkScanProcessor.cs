using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Arp;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Serilog;
using NodeType = Guardian.EfCore.Models.ClientInfo.Type;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Pings every address of the found ranges (the /24 networks of the installed clients) and of the
/// custom ranges the console saved (client rows of type CustomRange whose Ip holds an address or
/// CIDR range). An answering address updates the client it belongs to or is recorded as an unknown
/// (rogue) device, with the MAC address the ARP table gives it; then the node retention runs.
/// </summary>
public sealed class NetworkScanProcessor(IClientInfoRepository clients) : INetworkScanProcessor
{
    private const int PingTimeoutMs = 1000;
    private const int ParallelPings = 64;
    private static readonly TimeSpan NameLookupTimeout = TimeSpan.FromSeconds(2);
    private static readonly ILogger Logger = Log.ForContext<NetworkScanProcessor>();

    private readonly TaskRecord _record = new(TaskEnum.NetworkScan);

    public TaskInformation GetTaskInformation() => _record.Information;

    public Task ScanNetwork(CancellationToken ct = default) => _record.Run(async () =>
    {
        List<ClientInfo> known = await clients.GetClientInfos();
        var ranges = FoundRanges(known)
            .Concat(known.Where(c => c.Type == NodeType.CustomRange && !string.IsNullOrWhiteSpace(c.Ip)).Select(c => c.Ip.Trim()))
            .Distinct().ToList();
        List<IPAddress> addresses = ranges.SelectMany(Addresses).Distinct().ToList();
        Logger.Information("Network scan of {Ranges} ({Count} addresses)", ranges, addresses.Count);

        var answered = new ConcurrentBag<IPAddress>();
        await Parallel.ForEachAsync(addresses, new ParallelOptions { MaxDegreeOfParallelism = ParallelPings, CancellationToken = ct }, async (address, _) =>
        {
            using var ping = new Ping();
            try
            {
                if ((await ping.SendPingAsync(address, PingTimeoutMs)).Status == IPStatus.Success) answered.Add(address);
            }
            catch (PingException)
            {
            }
        });

        var macs = ArpTable.GetEntries().GroupBy(e => e.Address).ToDictionary(g => g.Key, g => NetworkHelper.FormatMacs(g.Select(e => e.Mac.ToString())));
        foreach (IPAddress address in answered)
        {
            List<string> mac = macs.GetValueOrDefault(address) ?? [];
            string hostname = await HostName(address);
            ClientInfo client = await clients.GetClientInfoByHostName(hostname, mac, address.ToString());
            DateTime now = DateTime.UtcNow;
            if (client is null || client.Type == NodeType.CustomRange)
            {
                client = new ClientInfo { Hostname = hostname, Type = NodeType.Rogue, FirstSeenDate = now, MacAddresses = mac };
            }
            else if (mac.Count > 0)
            {
                client.MacAddresses = mac;
            }
            client.Ip = address.ToString();
            client.Pingable = true;
            client.LastSeenDate = now;
            await clients.AddorUpdateClientInfo(client);
        }
        Logger.Information("Network scan done: {Count} addresses answered", answered.Count);

        await clients.RemoveDuplicateAndEmptyHostnames();
        await clients.CheckNodeRetention();
        return true;
    });

    public async Task<List<string>> GetFoundRanges() => FoundRanges(await clients.GetClientInfos()).Distinct().ToList();

    private static IEnumerable<string> FoundRanges(IEnumerable<ClientInfo> known)
        => known.Where(c => c.Type == NodeType.Installed && IPAddress.TryParse(c.Ip, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            .Select(c => string.Join('.', c.Ip.Split('.').Take(3)) + ".0/24");

    /// <summary>The name the address resolves to, or the address itself.</summary>
    private static async Task<string> HostName(IPAddress address)
    {
        try
        {
            string name = (await Dns.GetHostEntryAsync(address).WaitAsync(NameLookupTimeout)).HostName;
            return string.IsNullOrWhiteSpace(name) ? address.ToString() : name;
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException)
        {
            return address.ToString();
        }
    }

    /// <summary>
    /// The host addresses of an address ("192.168.1.7") or CIDR range ("192.168.1.0/24"; the
    /// network and broadcast addresses are left out of ranges wider than /31). None for text that
    /// is neither.
    /// </summary>
    public static IEnumerable<IPAddress> Addresses(string range)
    {
        string[] parts = range.Split('/');
        int prefix = 32;
        if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out IPAddress? address) || address.AddressFamily != AddressFamily.InterNetwork
            || (parts.Length == 2 && (!int.TryParse(parts[1], out prefix) || prefix is < 0 or > 32)))
        {
            Logger.Warning("Scan range {Range} is no IPv4 address or range", range);
            yield break;
        }

        uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
        byte[] bytes = address.GetAddressBytes();
        uint first = ((uint)bytes[0] << 24 | (uint)bytes[1] << 16 | (uint)bytes[2] << 8 | bytes[3]) & mask;
        uint last = first | ~mask;
        if (prefix < 31)
        {
            first++;
            last--;
        }
        for (ulong value = first; value <= last; value++)
            yield return new IPAddress(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
    }
}
