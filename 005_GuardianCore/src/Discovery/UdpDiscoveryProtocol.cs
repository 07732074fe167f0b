using System.Text;

namespace Guardian.Core.Discovery;

/// <summary>
/// Vanir LAN handshake for Android <c>CoreIpScanner</c>: fixed ASCII payload on
/// <see cref="ProbePort"/>.
/// </summary>
public static class UdpDiscoveryProtocol
{
    /// <summary>UDP port used by <c>CoreIpScanner</c> (Android).</summary>
    public const int ProbePort = 8015;

    /// <summary>Reply prefix: the scanner only treats UDP replies that start with this.</summary>
    public const string ResponsePrefix = "GuardianServer:";

    /// <summary>Vanir build / product tag included in the reply (strongest filter).</summary>
    public const string ProductTag = "VANIR";

    /// <summary>
    /// The reply is always the same bytes, the prefix followed by the tag with no separator, so
    /// every server answers identically and the check below can compare the whole string.
    /// </summary>
    public static byte[] BuildResponse() =>
        Encoding.ASCII.GetBytes(ResponsePrefix + ProductTag);

    /// <summary>Same check the phone uses before logging a discovery reply.</summary>
    public static bool ResponseMatchesProduct(byte[] payload, int length)
    {
        if (payload is null || length <= 0)
            return false;
        // Exact equality over the first length bytes: trailing bytes, a shorter read or extra text
        // after the tag all fail the match.
        return Encoding.ASCII.GetString(payload, 0, length) == ResponsePrefix + ProductTag;
    }
}
