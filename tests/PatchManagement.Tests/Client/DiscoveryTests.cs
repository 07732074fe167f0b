using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Patch.Management.Client.Processors;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Endpoint;

namespace PatchManagement.Tests.Client;

/// <summary>
/// How the client finds its PM server, through the client host's own server link against the real
/// server: discovery by broadcast (keyless and with the site LAN key), the pin, and the Guardian-host
/// watchdog. Each test leaves the client unbound to any key, with the server as its cached address.
/// </summary>
[Collection(PmClientCollection.Name)]
public sealed class DiscoveryTests(PmClientHost client) : IDisposable
{
    private static readonly string Nobody = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.1";
    private IServerApiClient Api => client.Get<IServerApiClient>();
    private string Cached => client.Get<IServerEndpointStore>().GetServerIp();

    public void Dispose()
    {
        client.Get<AuthFolder>().Delete(LanKeyStore.FileName);
        client.Server.Services.GetRequiredService<AuthFolder>().Delete(LanKeyStore.FileName);
        client.Registry.SetRegistryValue(RegistryServerEndpointStore.ConfigKey + @"\" + RegistryGuardianEndpoint.AddressValue, "");
        client.Addresses("", client.Server.Address);
    }

    [Fact]
    public async Task UnboundClientFindsTheServerByBroadcastAndKeepsItsAddress()
    {
        client.Addresses("", "");

        Assert.Equal(client.Server.Address, await Api.ResolveServerIpAsync());
        Assert.Equal(client.Server.Address, Cached);
    }

    [Fact]
    public async Task PinnedAddressIsTheOnlyOneTried()
    {
        client.Addresses(Nobody, "");
        Assert.Null(await Api.ResolveServerIpAsync());
        Assert.Equal("", Cached);

        client.Addresses(client.Server.Address, "");
        Assert.Equal(client.Server.Address, await Api.ResolveServerIpAsync());
    }

    [Fact]
    public async Task SilentCachedServerIsReplacedOnlyByOneThatAnsweredDiscoveryForTheWholeWait()
    {
        client.Addresses("", Nobody);
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var api = Link(new ServerDiscoveryState(clock));

        Assert.Null(await api.ResolveServerIpAsync());
        Assert.Equal(Nobody, Cached);

        clock.Advance(ServerDiscoveryState.SwitchAfter);
        Assert.Equal(client.Server.Address, await api.ResolveServerIpAsync());
        Assert.Equal(client.Server.Address, Cached);
    }

    [Fact]
    public async Task KeyedClientTakesOnlyTheServerThatProvesItsSiteKey()
    {
        var site = Keys("site-1");
        client.Server.Services.GetRequiredService<ILanKeyStore>().Save(site);
        client.Get<ILanKeyStore>().Save(Keys("site-2"));
        client.Addresses("", "");
        Assert.Null(await Api.ResolveServerIpAsync());

        client.Get<ILanKeyStore>().Save(site);
        Assert.Equal(client.Server.Address, await Api.ResolveServerIpAsync());
        Assert.Equal(client.Server.Address, Cached);
    }

    [Fact]
    public async Task ClientMovesToThePmServerOnItsGuardianHostOnlyAfterItAnsweredForTheWholeWait()
    {
        // The client is bound to another PM server that keeps answering; the real server runs on the
        // host of this endpoint's Guardian server and holds the site key.
        using var other = new AnyHttpAnswer();
        var site = Keys("site-1");
        client.Server.Services.GetRequiredService<ILanKeyStore>().Save(site);
        client.Get<ILanKeyStore>().Save(site);
        client.Registry.SetRegistryValue(RegistryServerEndpointStore.ConfigKey + @"\" + RegistryGuardianEndpoint.AddressValue, client.Server.Address);
        client.Addresses("", other.Address);
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        var api = Link(new ServerDiscoveryState(clock));

        Assert.Equal(other.Address, await api.ResolveServerIpAsync());
        clock.Advance(ServerDiscoveryState.SwitchAfter - TimeSpan.FromMinutes(1));
        Assert.Equal(other.Address, await api.ResolveServerIpAsync());
        Assert.Equal(other.Address, Cached);

        clock.Advance(TimeSpan.FromMinutes(1));
        Assert.Equal(client.Server.Address, await api.ResolveServerIpAsync());
        Assert.Equal(client.Server.Address, Cached);
    }

    private static LanKeySet Keys(string site) =>
        new(1, "discovery", site, [new LanKey("k-" + site, RandomNumberGenerator.GetBytes(32), null, null)]);

    // The client's server link as the start composes it, with the discovery state on a clock of its own.
    private ServerApiClient Link(ServerDiscoveryState discovery) => new(
        client.Get<IPackageFileSyncClient>(), client.Get<IServerEndpointStore>(), client.Get<IServerEndpoint>(),
        client.Get<IHttpClientFactory>(), client.Get<IHttpClientService>(), client.Get<ILanKeyStore>(), new LanClientState(),
        null, TimeProvider.System, NullLogger<ServerApiClient>.Instance, new ServerContact(TimeProvider.System),
        client.Get<IGuardianServerAddress>(), discovery, client.Get<IDiscoveryTransport>(), client.Get<IGuardianProduct>());

    /// <summary>A host on a loopback address of its own that answers every request on the LAN port with 200.</summary>
    private sealed class AnyHttpAnswer : IDisposable
    {
        private readonly TcpListener _listener;

        public AnyHttpAnswer()
        {
            Address = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.2";
            _listener = new TcpListener(IPAddress.Parse(Address), ServerEndpoint.DefaultPort);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var connection = await _listener.AcceptTcpClientAsync();
                    var stream = connection.GetStream();
                    await stream.ReadAsync(new byte[4096]);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                }
            });
        }

        public string Address { get; }

        public void Dispose() => _listener.Stop();
    }
}
