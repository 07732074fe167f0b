using Guardian.Core.Helpers.Connections.Socket;
using System.Net.Sockets;

namespace Guardian.Client.Service.Processors.Modules;

public class NetworkResponder : INetworkResponder
{
    public void Respond(ISocketHelper socket, Action<NetworkStream, StreamWriter> action)
    {
        using NetworkStream stream = new(socket.Socket);
        using StreamWriter sw = new(stream) { AutoFlush = true };
        action.Invoke(stream, sw);
    }
}
