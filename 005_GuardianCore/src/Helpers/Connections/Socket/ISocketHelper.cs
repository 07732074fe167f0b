using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Guardian.Core.Helpers.Connections.Socket;

/// <summary>
/// Wraps Socket so network code can be tested without a real connection.
/// </summary>
public interface ISocketHelper
{
    //TCP tcpClient.Client
    public System.Net.Sockets.Socket Socket { get; set; }

    //TCP tcpClient.Client.Receive
    public (byte[] data, int bytes) Receive(int? length);

    //TCP Socket.Connect(IPEndPoint endpoint)
    public void Connect(IPEndPoint endPoint);

    //TCP Socket.Connected
    public bool Connected();
    //TCP Socket.Shutdown
    public void Shutdown(SocketShutdown shutdown);
    //TCP Socket.Close();
    public void Close();
}
