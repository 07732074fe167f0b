using System.Net;
using System.Net.Sockets;
using System.Text;
using Guardian.Core.Discovery;
using Serilog;

namespace Guardian.Server.Service.Helpers;

/// <summary>
/// Answers the clients' discovery broadcast ("Client data" on UDP 8015) with this product's tag,
/// so a client that knows no server address finds this one.
/// </summary>
public sealed class UdpDiscoveryResponder(IPEndPoint endPoint)
{
    public const string Probe = "Client data";

    private readonly ILogger _logger = Log.ForContext<UdpDiscoveryResponder>();

    public async Task RunAsync(CancellationToken ct)
    {
        using UdpClient udp = new(endPoint);
        byte[] answer = UdpDiscoveryProtocol.BuildResponse();
        _logger.Information("UDP discovery listener started on {EndPoint}", endPoint);
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult probe;
            try
            {
                probe = await udp.ReceiveAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (SocketException ex)
            {
                // A reset from an unreachable prober (ICMP) must not end the listener.
                _logger.Debug("UDP discovery receive failed: {Message}", ex.Message);
                continue;
            }

            if (Encoding.ASCII.GetString(probe.Buffer) != Probe) continue;
            await udp.SendAsync(answer, probe.RemoteEndPoint, ct);
        }
    }
}
