using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Helpers.Endpoint;

namespace PatchManagement.Tests.Server;

/// <summary>The UDP discovery answer on :8815, found by 011's ServerApiClient.</summary>
[Collection(PmServerCollection.Name)]
public sealed class DiscoveryTests(PmServerHost host)
{
    [Fact]
    public async Task AClientWithoutKeysAndThenAKeyedClientDiscoverTheServer()
    {
        // Keyless: the answer carries this brand and the client's own product.
        Assert.Equal(host.Address, await PmClient.For(host, out var store).ResolveServerIpAsync());
        Assert.Equal(host.Address, store.ServerIp);
        Assert.Null(await AskAsync("Client data|OtherBrand"));

        // Keyed: no answer while the server holds no key, then the site-key proof the client verifies.
        var nonce = PmAuthEncoding.NewNonce();
        Assert.Null(await AskAsync(LanDiscoveryProof.Probe(nonce)));
        var keys = new LanKeySet(1, "discovery", "site-1", [new LanKey("k1", RandomNumberGenerator.GetBytes(32), null, null)]);
        host.Services.GetRequiredService<ILanKeyStore>().Save(keys);
        var keyed = PmClient.For(host, out _, new PmClient.MemoryKeyStore { Keys = keys });
        Assert.Equal(host.Address, await keyed.ResolveServerIpAsync());
    }

    /// <summary>The answer to one datagram, or null when none comes within a second.</summary>
    private async Task<string?> AskAsync(string probe)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await udp.SendAsync(Encoding.ASCII.GetBytes(probe), new IPEndPoint(IPAddress.Parse(host.Address), 8815));
        using var window = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try
        {
            return Encoding.ASCII.GetString((await udp.ReceiveAsync(window.Token)).Buffer);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}
