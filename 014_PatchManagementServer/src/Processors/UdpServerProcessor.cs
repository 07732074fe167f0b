using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Server.Processors.Interface;

namespace Patch.Management.Server.Processors;

/// <summary>
/// Answers the clients' discovery on UDP :8815. A keyed probe (<see cref="LanDiscoveryProof"/>) gets
/// the answer signed with the site LAN key in force, and none while the server holds no key. A keyless
/// probe ("Client data", tagged with this brand or untagged) gets this brand's tag and the product the
/// server names (<c>Server:Product</c>), unless the stored keys run in "enforce" mode, where only keyed
/// discovery is answered.
/// </summary>
public sealed class UdpServerProcessor(IPEndPoint endPoint, string? product, ILanKeyStore lanKeys, TimeProvider time,
    ILogger<UdpServerProcessor> logger) : IUdpServerProcessor, IDisposable
{
    public const int Port = 8815;
    public const string KeylessProbe = "Client data";
    public const string KeylessAnswer = "Server data";

    private readonly CancellationTokenSource _stop = new();
    private UdpClient? _udp;

    public void UdpConnection()
    {
        // Bound here, so a port that is taken fails the start instead of a background task.
        _udp = new UdpClient(endPoint);
        _ = Task.Run(() => ListenAsync(_udp, _stop.Token));
    }

    private async Task ListenAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var probe = await udp.ReceiveAsync(ct);
                if (probe.Buffer.Length > LanDiscoveryProof.MaxLength) continue;
                var answer = Answer(Encoding.ASCII.GetString(probe.Buffer));
                if (answer is not null)
                    await udp.SendAsync(Encoding.ASCII.GetBytes(answer), probe.RemoteEndPoint, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException ex)
            {
                // A reset from an unreachable prober (ICMP) must not end the listener.
                logger.LogDebug("UDP discovery: {Message}", ex.Message);
            }
        }
    }

    /// <summary>The answer to one datagram, or null when it gets none.</summary>
    internal string? Answer(string text)
    {
        var keys = Keys();
        if (LanDiscoveryProof.TryReadProbe(text, out var nonce))
            return keys is null ? null : LanDiscoveryProof.Answer(nonce, keys, time.GetUtcNow());
        var word = text.Split('|')[0];
        if (word != KeylessProbe || !DiscoveryBrand.IsOwnOrUntagged(text) || keys?.Mode == "enforce")
            return null;
        return DiscoveryBrand.Tagged(KeylessAnswer, product);
    }

    private LanKeySet? Keys()
    {
        try
        {
            return lanKeys.Load(out var status) is { } keys && status == AuthFileStatus.Ok ? keys : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("The LAN key file cannot be read: {Message}", ex.Message);
            return null;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp?.Dispose();
    }
}
