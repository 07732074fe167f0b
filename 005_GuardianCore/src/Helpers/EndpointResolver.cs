using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Guardian.Core.Helpers
{
    /// <summary>
    /// Chooses the URL a module talks to: a preferred one (normally the public hostname) or the same service
    /// on the loopback address. The choice is made from a DNS lookup bounded by
    /// <see cref="LookupTimeout"/> and cached for a while.
    ///
    /// A lookup against a broken resolver can block for a long time and cannot be cancelled, so it runs
    /// on a worker thread and the caller stops waiting once <see cref="LookupTimeout"/> has elapsed.
    /// </summary>
    public static class EndpointResolver
    {
        private static readonly TimeSpan SuccessTtl = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan FailureTtl = TimeSpan.FromMinutes(1);

        /// <summary>How long a caller waits inline for DNS.</summary>
        private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);

        private static readonly ConcurrentDictionary<string, CacheEntry> Cache
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns <paramref name="preferredUrl"/> when its host currently resolves (or is already an IP
        /// literal, which needs no resolving); otherwise <paramref name="fallbackUrl"/>, unless that is
        /// null or the same URL.
        /// </summary>
        public static string PreferDns(string preferredUrl, string fallbackUrl)
        {
            if (string.IsNullOrWhiteSpace(preferredUrl))
                return fallbackUrl;
            if (string.IsNullOrWhiteSpace(fallbackUrl))
                return preferredUrl;
            if (string.Equals(preferredUrl, fallbackUrl, StringComparison.OrdinalIgnoreCase))
                return preferredUrl;
            if (!Uri.TryCreate(preferredUrl, UriKind.Absolute, out var uri))
                return fallbackUrl;
            if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
                return preferredUrl;

            // An unresolved host keeps the fallback until its failure entry expires.
            return HostResolves(uri.DnsSafeHost) ? preferredUrl : fallbackUrl;
        }

        private static bool HostResolves(string host)
        {
            var now = DateTime.UtcNow;
            // Concurrent callers can both miss the cache and look up the same host; the later
            // write wins.
            if (Cache.TryGetValue(host, out var cached) && cached.ExpiresUtc > now)
                return cached.Resolved;

            var resolved = Lookup(host);
            // Failures are kept for 1 minute and successes for 10, so recovery from a DNS outage
            // is noticed sooner.
            Cache[host] = new CacheEntry
            {
                Resolved = resolved,
                ExpiresUtc = now.Add(resolved ? SuccessTtl : FailureTtl)
            };
            return resolved;
        }

        private sealed class CacheEntry
        {
            public bool Resolved;
            public DateTime ExpiresUtc;
        }

        private static bool Lookup(string host)
        {
            try
            {
                var task = Task.Run(() => System.Net.Dns.GetHostAddresses(host));
                // On timeout the lookup keeps running on its pool thread and its result is
                // dropped.
                if (!task.Wait(LookupTimeout))
                    return false;
                var addresses = task.Result;
                // A lookup that returns no addresses counts as a failure.
                return addresses != null && addresses.Length > 0;
            }
            catch (AggregateException ex) when (ex.InnerException is SocketException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
