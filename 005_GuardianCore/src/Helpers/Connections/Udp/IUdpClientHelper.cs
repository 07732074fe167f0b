/*
 * Wraps a UDP client: enabling broadcast, sending a datagram to an endpoint, receiving one and
 * closing.
 */
using System.Net;

namespace Guardian.Core.Helpers.Connections.Udp;

public interface IUdpClientHelper
{
    void EnableBroadcast(bool condition);
    void Send(byte[] digram, int bytes, IPEndPoint endPoint);
    byte[] Receive(ref IPEndPoint remoteEP);
    void Close();
}
