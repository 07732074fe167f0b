/*
 * Runs a reply action against a socket's network stream and a writer.
 */
using System.Net.Sockets;
using Guardian.Core.Helpers.Connections.Socket;

namespace Guardian.Client.Service.Processors.Modules;

public interface INetworkResponder
{
    public void Respond(ISocketHelper socket, Action<NetworkStream, StreamWriter> action);
}
