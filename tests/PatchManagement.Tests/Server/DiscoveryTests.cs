using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Helpers.Endpoint;

namespace PatchManagement.Tests.Server;

/// <summary>The UDP discovery answer on :8815, to the datagrams 011's ServerApiClient sends.</summary>
[Collection(PmServerCollection.Name)]
public sealed class DiscoveryTests(PmServerHost host)
{
    [Fact]
    public async Task KeylessProbeIsAnsweredWithTheBrandAndProductAndAKeyedProbeWithTheSiteKeyProof()
    {
        // Keyless, as a client without LAN keys sends it: the answer carries this brand and the product.
        var keyless = await AskAsync(DiscoveryBrand.Tagged("Client data", PmServerHost.Product));
        Assert.True(DiscoveryBrand.IsOwnOrUntagged(keyless));
        Assert.Equal(PmServerHost.Product, DiscoveryBrand.ProductOf(keyless));
        Assert.Null(await AskAsync(DiscoveryBrand.Tagged("Client data", null).Replace("Albetro", "OtherBrand")));

        // Keyed: no answer while the server holds no key, then the proof the client verifies.
        var nonce = PmAuthEncoding.NewNonce();
        var store = host.Services.GetRequiredService<ILanKeyStore>();
        Assert.Null(await AskAsync(LanDiscoveryProof.Probe(nonce)));
        var keys = new LanKeySet(1, "discovery", "site-1", [new LanKey("k1", RandomNumberGenerator.GetBytes(32), null, null)]);
        store.Save(keys);
        var keyed = await AskAsync(LanDiscoveryProof.Probe(nonce));
        Assert.True(LanDiscoveryProof.Verify(keyed, keys, nonce, DateTimeOffset.UtcNow));
        Assert.False(LanDiscoveryProof.Verify(keyed, keys, PmAuthEncoding.NewNonce(), DateTimeOffset.UtcNow));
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
