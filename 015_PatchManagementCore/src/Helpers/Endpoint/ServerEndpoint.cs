using System.Net;
using System.Net.Sockets;

namespace Patch.Management.Core.Helpers.Endpoint;

/// <summary>Addresses on the PM server's LAN port.</summary>
public interface IServerEndpoint
{
    /// <summary>The server's base address, e.g. <c>http://10.0.0.5:8816</c>.</summary>
    string BaseUrl(string serverIp);

    /// <summary><see cref="BaseUrl"/> followed by <paramref name="pathAndQuery"/> (which starts with "/").</summary>
    string Url(string serverIp, string pathAndQuery);
}

/// <summary>The PM server's LAN API: plain HTTP on <see cref="DefaultPort"/> (UDP discovery is on 8815).</summary>
public sealed class ServerEndpoint : IServerEndpoint
{
    public const int DefaultPort = 8816;

    public ServerEndpoint(int port = DefaultPort)
    {
        if (port is <= 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        Port = port;
    }

    public int Port { get; }

    public string BaseUrl(string serverIp)
    {
        if (string.IsNullOrWhiteSpace(serverIp)) throw new ArgumentException("No server address.", nameof(serverIp));
        var host = serverIp.Trim();
        // An IPv6 literal goes in brackets, so its colons are not read as the port.
        if (IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 && !host.StartsWith('['))
            host = "[" + host + "]";
        return $"http://{host}:{Port}";
    }

    public string Url(string serverIp, string pathAndQuery) =>
        BaseUrl(serverIp) + (pathAndQuery.StartsWith('/') ? pathAndQuery : "/" + pathAndQuery);
}
