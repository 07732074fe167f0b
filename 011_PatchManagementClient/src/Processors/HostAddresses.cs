/*
 * Expands a host name or IP literal into every address that identifies it, so Contains can test
 * whether an incoming address string belongs to that host. OfAsync gathers addresses from the
 * literal itself, a reverse lookup, or a forward lookup. It adds the machine's own addresses when
 * any result is loopback. Every address passes through Normalize, so IPv4-mapped IPv6 forms equal
 * plain IPv4. Each DNS call goes through Bounded.
 */
using System.Net;
using System.Net.Sockets;

namespace Patch.Management.Client.Processors;

public static class HostAddresses
{
    /// <summary>
    /// Per-lookup cap; the caller's token can still end a lookup sooner.
    /// </summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);

    public static async Task<IReadOnlyCollection<IPAddress>> OfAsync(string? host, CancellationToken ct = default)
    {
        var result = new HashSet<IPAddress>();
        // Null or blank input yields an empty set rather than an exception.
        if (string.IsNullOrWhiteSpace(host)) return result;

        host = host.Trim();

        if (IPAddress.TryParse(host, out var literal))
        {
            result.Add(Normalize(literal));

            if (!IPAddress.IsLoopback(literal))
            {
                // For a non-loopback literal, GetHostEntryAsync on an address string does a
                // reverse lookup, and its entry can add the host's other addresses. A failed or
                // timed-out lookup gives null, so only the literal remains.
                var entry = await Bounded(t => Dns.GetHostEntryAsync(literal.ToString(), t), ct);
                foreach (var address in entry?.AddressList ?? [])
                    result.Add(Normalize(address));
            }
        }
        else
        {
            var addresses = await Bounded(t => Dns.GetHostAddressesAsync(host, t), ct);
            foreach (var address in addresses ?? [])
                result.Add(Normalize(address));
        }

        if (result.Any(IPAddress.IsLoopback))
        {
            var local = await Bounded(t => Dns.GetHostAddressesAsync(Dns.GetHostName(), t), ct);
            foreach (var address in local ?? [])
                result.Add(Normalize(address));
        }

        return result;
    }

    public static bool Contains(IReadOnlyCollection<IPAddress> addresses, string? address)
    {
        if (addresses == null || addresses.Count == 0 || string.IsNullOrWhiteSpace(address)) return false;
        return IPAddress.TryParse(address.Trim(), out var parsed) && addresses.Contains(Normalize(parsed));
    }

    public static IPAddress Normalize(IPAddress address)
        => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    public static int Compare(string? a, string? b)
    {
        // If either side is not an address, both strings are ordered by ordinal text comparison.
        if (!IPAddress.TryParse(a, out var parsedA) || !IPAddress.TryParse(b, out var parsedB))
            return string.CompareOrdinal(a, b);

        var bytesA = Normalize(parsedA).GetAddressBytes();
        var bytesB = Normalize(parsedB).GetAddressBytes();
        if (bytesA.Length != bytesB.Length) return bytesA.Length.CompareTo(bytesB.Length);

        for (var i = 0; i < bytesA.Length; i++)
            if (bytesA[i] != bytesB[i]) return bytesA[i].CompareTo(bytesB[i]);

        return 0;
    }

    private static async Task<T?> Bounded<T>(Func<CancellationToken, Task<T>> lookup, CancellationToken ct) where T : class
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(LookupTimeout);
            return await lookup(cts.Token).WaitAsync(cts.Token);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException)
        {
            // A timeout or lookup error yields null, but cancellation of the caller's own token is
            // rethrown.
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }
}
