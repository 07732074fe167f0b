using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Client.Processors;
using Patch.Management.Client.Processors.Service;
using Patch.Management.Client.Stubs;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Helpers.Directory;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Helpers.Os;
using Patch.Management.Core.Helpers.Security.Hash;

namespace PatchManagement.Tests.Server;

/// <summary>
/// 011's server client as its start composes it, with nothing pinned or cached, discovering on the
/// host's own address instead of the broadcast address.
/// </summary>
public static class PmClient
{
    public static readonly IHttpClientFactory Http = new ServiceCollection().AddHttpClient().BuildServiceProvider()
        .GetRequiredService<IHttpClientFactory>();

    public static ServerApiClient For(PmServerHost host, out MemoryEndpointStore store, ILanKeyStore? keys = null)
    {
        // The client's start reads the kind of Windows from its registry stand-in: a workstation.
        var registry = Path.Combine(host.StoreFolder, "client-registry.json");
        File.WriteAllText(registry, """{"SYSTEM\\CurrentControlSet\\Control\\ProductOptions": {"ProductType": "WinNT"}}""");
        OsHelper.Registry = new FileRegistry(registry);
        store = new MemoryEndpointStore();
        var endpoint = new ServerEndpoint();
        var files = new PackageFileSyncClient(new DirectoryHelper(), new FileHelper(), new CryptoHelper(), Http, endpoint,
            keys ?? new MemoryKeyStore(), NullLogger<PackageFileSyncClient>.Instance);
        return new ServerApiClient(files, store, endpoint, Http, new HttpClientService(new HttpClient()), keys, null, null,
            TimeProvider.System, NullLogger<ServerApiClient>.Instance,
            transport: new UdpDiscoveryTransport(IPAddress.Parse(host.Address)), product: new Product());
    }

    public sealed class MemoryEndpointStore : IServerEndpointStore
    {
        public string ServerIp { get; set; } = "";
        public string GetNetworkIp() => "";
        public string GetServerIp() => ServerIp;
        public void SetServerIp(string serverIp) => ServerIp = serverIp;
        public void ClearServerIp() => ServerIp = "";
    }

    public sealed class MemoryKeyStore : ILanKeyStore
    {
        public LanKeySet? Keys { get; set; }

        public LanKeySet? Load(out AuthFileStatus status)
        {
            status = Keys is null ? AuthFileStatus.Absent : AuthFileStatus.Ok;
            return Keys;
        }

        public void Save(LanKeySet keys) => Keys = keys;
    }

    private sealed class Product : IGuardianProduct
    {
        public string? Code => PmServerHost.Product;
    }
}
