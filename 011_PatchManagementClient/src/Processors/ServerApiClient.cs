using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.Os;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors;

public class ServerApiClient : IServerApiClient
{
    private readonly ILogger<ServerApiClient> _logger;
    private readonly IPackageFileSyncClient _packageFileSync;
    private readonly IServerEndpointStore _endpointStore;
    private readonly IServerEndpoint _endpoint;
    private readonly HttpClient _httpClient;
    private readonly IHttpClientService _httpClientService;
    private readonly ILanKeyStore? _lanKeys;
    private readonly IAuthEventSink _events;
    private readonly TimeProvider _time;
    private readonly AuthEventThrottle _proofEvents;
    private readonly ServerContact _contact;
    private readonly IGuardianServerAddress? _guardian;
    private readonly ServerDiscoveryState _discovery;
    private readonly IDiscoveryTransport _transport;
    private readonly IGuardianProduct? _product;
    /// <summary>
    /// Listening window for one broadcast round. The "within 10s" log texts in DiscoverAsync assume
    /// this value.
    /// </summary>
    internal static readonly TimeSpan DiscoveryWindow = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Static, so the last values are shared by every instance in the process, not kept per client.
    /// </summary>
    public static PackageServerDetails? LastFetchedPackageDetails { get; private set; }
    public static string? LastResolvedServerIp { get; private set; }

    public ServerApiClient(
        IPackageFileSyncClient packageFileSync,
        IServerEndpointStore endpointStore,
        IServerEndpoint endpoint,
        IHttpClientFactory httpClientFactory,
        IHttpClientService httpClientService,
        ILanKeyStore? lanKeys,
        LanClientState? lanState,
        IAuthEventSink? events,
        TimeProvider time,
        ILogger<ServerApiClient> logger,
        ServerContact? contact = null,
        IGuardianServerAddress? guardian = null,
        ServerDiscoveryState? discovery = null,
        IDiscoveryTransport? transport = null,
        IGuardianProduct? product = null)
        : this(packageFileSync, endpointStore, endpoint, httpClientFactory, httpClientService, logger,
               contact, guardian, discovery, transport, product)
    {
        // Only this constructor sets the key store. An instance built through the test constructor
        // therefore always runs unkeyed discovery.
        _lanKeys = lanKeys;
        // Runs after the chained constructor, so these assignments replace its defaults for the
        // clock, the event sink and the proof-event throttle. A null lanState gets a fresh
        // throttle, so separate instances then do not share the discovery event limit.
        _proofEvents = lanState?.RejectEvents ?? new AuthEventThrottle();
        _events = events ?? NullAuthEventSink.Instance;
        _time = time ?? TimeProvider.System;
    }

    // host-name resolution (DNS round trips), replaced in tests so nothing leaves the machine
    internal Func<string, CancellationToken, Task<IReadOnlyCollection<IPAddress>>> HostLookup { get; set; } = HostAddresses.OfAsync;

    /// <summary>Test seam: no keys, clock or events.</summary>
    internal ServerApiClient(
        IPackageFileSyncClient packageFileSync,
        IServerEndpointStore endpointStore,
        IServerEndpoint endpoint,
        IHttpClientFactory httpClientFactory,
        IHttpClientService httpClientService,
        ILogger<ServerApiClient> logger,
        ServerContact? contact = null,
        IGuardianServerAddress? guardian = null,
        ServerDiscoveryState? discovery = null,
        IDiscoveryTransport? transport = null,
        IGuardianProduct? product = null)
    {
        _contact = contact ?? new ServerContact(TimeProvider.System);
        _guardian = guardian;
        _product = product;
        _discovery = discovery ?? new ServerDiscoveryState(TimeProvider.System);
        _transport = transport ?? new UdpDiscoveryTransport();
        _events = NullAuthEventSink.Instance;
        _time = TimeProvider.System;
        _proofEvents = new AuthEventThrottle();
        _logger = logger;
        _packageFileSync = packageFileSync;
        _endpointStore = endpointStore;
        _endpoint = endpoint;
        _httpClient = httpClientFactory.CreateClient();
        _httpClientService = httpClientService;
    }

    public async Task<List<PackageManifest>?> GetPackagesAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        string? serverIp = await ResolveServerIpAsync(ct);
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            _logger.LogWarning("GetPackages: no server IP could be resolved");
            return null;
        }

        // Recorded before the request, so even a failed fetch makes this the server for later
        // status reports.
        LastResolvedServerIp = serverIp;
        try
        {
            OsType ostype = OsHelper.GetOsType();
            bool isClientOs = ostype != OsType.OsServer;
            const string bitVersion = "x64";
            // Falls back to the environment's computer name only when DNS gives no host name. The
            // value may still be null.
            string? clientName = Dns.GetHostName();
            if (string.IsNullOrEmpty(clientName))
            {
                clientName = Environment.GetEnvironmentVariable("COMPUTERNAME");
            }
            _logger.LogInformation("Getting package manifest from {ServerIp}", serverIp);
            string url = _endpoint.Url(serverIp,
                $"/configuration/getpackages?isClientOs={isClientOs}&bitVersion={bitVersion}&clientName={clientName}");
            using var message = await _httpClient.GetAsync(url, ct);

            string json = await message.Content.ReadAsStringAsync(ct);
            LogStatusCode(message.StatusCode);

            if (!message.IsSuccessStatusCode || string.IsNullOrEmpty(json))
            {
                return null;
            }

            // An empty body returns null, but a body of JSON "null" returns an empty list. Callers
            // can tell "no answer" from "no packages".
            return JsonSerializer.Deserialize<List<PackageManifest>>(json, JsonOptions.Default)
                   ?? new List<PackageManifest>();
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("GetPackages: server unreachable at {ServerIp} ({Message})", serverIp, ex.Message);
            _contact.NoAnswer(serverIp);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetPackages failed");
            return null;
        }
    }

    public async Task<PackageServerDetails?> GetPackageDetailsAsync(string packageId, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        string? serverIp = await ResolveServerIpAsync(ct);
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            _logger.LogWarning("GetPackageDetails: no server IP could be resolved");
            return null;
        }

        LastResolvedServerIp = serverIp;
        try
        {
            _logger.LogInformation("Getting package details ({PackageId}) from {ServerIp}", packageId, serverIp);
            string url = _endpoint.Url(serverIp, $"/configuration/getpackageDetails?packageId={packageId}");
            using var message = await _httpClient.GetAsync(url, ct);

            string json = await message.Content.ReadAsStringAsync(ct);
            LogStatusCode(message.StatusCode);

            if (!message.IsSuccessStatusCode || string.IsNullOrEmpty(json))
            {
                return null;
            }

            var details = JsonSerializer.Deserialize<PackageServerDetails>(json, JsonOptions.Default);
            if (details != null)
            {
                details.ServerRootDownloadUrl = $"{_endpoint.BaseUrl(serverIp)}/SyncFiles/{{0}}?packageId={packageId}";
            }

            // Only a successful parse reaches here, so a failed call leaves the previous details
            // in place.
            LastFetchedPackageDetails = details;
            return details;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("GetPackageDetails: server unreachable at {ServerIp} ({Message})", serverIp, ex.Message);
            _contact.NoAnswer(serverIp);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetPackageDetails failed");
            return null;
        }
    }

    public async Task<bool> SyncPackageFilesAsync(string packageId,
        string manifestJsonPath,
        PackageServerDetails details,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        string? serverIp = await ResolveServerIpAsync(ct);
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            _logger.LogWarning("SyncPackageFiles: no server IP could be resolved");
            return false;
        }

        LastResolvedServerIp = serverIp;
        string? clientName = Dns.GetHostName();
        if (string.IsNullOrEmpty(clientName))
        {
            clientName = Environment.GetEnvironmentVariable("COMPUTERNAME");
        }
        _logger.LogInformation("Syncing files for package {PackageId} with {ServerIp}", packageId, serverIp);

        return await _packageFileSync.SyncFilesAsync(serverIp, clientName, packageId, manifestJsonPath, details, ct);
    }

    public async Task<bool> SendStatusResponseAsync(StatusRequest statusRequest, CancellationToken ct = default)
    {
        try
        {
            // Status reports go to the server last resolved by any fetch, without probing it
            // again. Discovery only runs when no fetch has resolved a server yet in this process.
            string? serverIp = LastResolvedServerIp ?? await ResolveServerIpAsync(ct);
            if (string.IsNullOrWhiteSpace(serverIp))
            {
                _logger.LogWarning("SendStatusResponse: no server IP available");
                return false;
            }

            string url = _endpoint.Url(serverIp, "/StatusReport/Send");
            return await _httpClientService.PostStatusAsync(url, statusRequest);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SendStatusResponse failed");
            return false;
        }
    }

    public async Task<string?> ResolveServerIpAsync(CancellationToken ct = default)
    {
        (string? ip, string? probed) = await ResolveCoreAsync(ct);
        // Every resolution updates the contact record. On failure, the address that was probed
        // (pin or cache, or none for a fresh endpoint) is the one charged.
        if (!string.IsNullOrWhiteSpace(ip))
        {
            _contact.Answered(ip);
        }
        else
        {
            _contact.NoAnswer(probed);
        }
        return ip;
    }

    private async Task<(string? Ip, string? Probed)> ResolveCoreAsync(CancellationToken ct)
    {
        // An operator-set IP always wins.
        string? networkIp = _endpointStore.GetNetworkIp();
        string ownProduct = OwnProduct();
        if (!string.IsNullOrWhiteSpace(networkIp))
        {
            // A pinned address is probed but never replaced. A product mismatch only logs, once
            // per server and product as NoteServerProduct decides.
            var pinned = await ProbeServerAsync(networkIp, ct);
            if (pinned.Ok)
            {
                if (IsOtherProduct(pinned.Product, ownProduct) &&
                    _discovery.NoteServerProduct(networkIp, pinned.Product!))
                {
                    _logger.LogWarning("The pinned PM server {ServerIp} belongs to {Product}, this endpoint to {Own}; it is used because it is pinned",
                        networkIp, pinned.Product, ownProduct);
                }
                _logger.LogDebug("Using the pinned PM server {ServerIp}", networkIp);
                return (networkIp, networkIp);
            }
            _logger.LogWarning("The pinned PM server {ServerIp} does not answer; no other server is used while the pin is set", networkIp);
            // No fallback to cache or broadcast while a pin is set. The caller gets null, and the
            // pin is charged with no answer.
            return (null, networkIp);
        }

        // Endpoint identity lives in the stored Guardian address: it leads to the Guardian server, and the
        // brand code of its answer identifies the product this endpoint was built for.
        string? guardianHost = GuardianHost();
        LanKeySet? keys = KeySet();
        string? cachedIp = _endpointStore.GetServerIp()?.Trim();
        // With no cached address, default gives Ok=false, so the flow goes straight to broadcast.
        var cached = string.IsNullOrEmpty(cachedIp) ? default : await ProbeServerAsync(cachedIp, ct);
        if (cached.Ok && IsOtherProduct(cached.Product, ownProduct))
        {
            IReadOnlyCollection<IPAddress> known = guardianHost == null
                ? Array.Empty<IPAddress>()
                : await GuardianAddressesAsync(guardianHost, ct);
            // The cache is dropped only when all three hold. The client is unkeyed. The Guardian
            // host resolved to at least one address. The cached server is not one of them. A keyed
            // client or an unknown Guardian address keeps the cache.
            if (keys == null && known.Count > 0 && !HostAddresses.Contains(known, cachedIp!))
            {
                // The stored address is a proven PM server of a different product that is not this
                // endpoint's Guardian server. Guardian rebrands the SAME server (brand code only in the
                // discovery answer), living on the same host (guardian.server.ip); any other host is
                // another Guardian's server, its traffic uses its own protocol -> never bind to it.
                _logger.LogWarning("The PM server {ServerIp} this endpoint is bound to names {Product}, this endpoint is {Own}, and it is not this endpoint's Guardian server {Guardian}; it is no longer used and discovery looks for a {Own} PM server",
                    cachedIp, cached.Product, ownProduct, guardianHost, ownProduct);
                _endpointStore.ClearServerIp();
                _discovery.Moved();                                       // a fresh bind is expected: restore the initial window
                cachedIp = null;
                // Resetting both makes the rest of the method treat this endpoint as fresh, so
                // broadcast runs with the fresh-endpoint stop rule.
                cached = default;
            }
            else if (_discovery.NoteServerProduct(cachedIp!, cached.Product!))
            {
                // This is only reached when the cached server belongs to another product, so the
                // reason is given only for that case.
                string why = keys != null ? "the site key ties it to this site"
                    : known.Count == 0 ? "the Guardian server address of this endpoint is unknown, so it is kept to be safe"
                    : "it is this endpoint's Guardian server (a rebranded server of this vessel)";
                _logger.LogInformation("The PM server {ServerIp} this endpoint is bound to names {Product}, this endpoint is {Own}; it stays this endpoint's server: {Why}",
                    cachedIp, cached.Product, ownProduct, why);
            }
        }
        if (cached.Ok)
        {
            _discovery.CachedAnswered();
            // Watchdog, twice an hour: while the cached server keeps answering on every check, the host of
            // this endpoint's Guardian server is probed; a PM server there means the Guardian server was
            // made the server, and the client swaps ONLY when the same server on that host answered the
            // FIRST check too and has kept answering until then.
            if (keys != null && guardianHost != null && _discovery.GuardianRecheckDue())
            {
                IReadOnlyCollection<IPAddress> ownHost = await GuardianAddressesAsync(guardianHost, ct);
                // If the Guardian host resolved to nothing, or the cache already sits on it, there
                // is nothing to move to.
                if (ownHost.Count == 0 || HostAddresses.Contains(ownHost, cachedIp!))
                {
                    // unknown address retries at the next check; an already-answering cache needs no watchdog
                    _discovery.GuardianRecheckSkipped();
                }
                else
                {
                    // Scans only until a proven answer from the Guardian host's addresses. Other
                    // answers are collected but never chosen here.
                    var probe = await DiscoverAsync(keys, ip => HostAddresses.Contains(ownHost, ip), ct);
                    string? moved = probe.Ips.FirstOrDefault(ip => HostAddresses.Contains(ownHost, ip));
                    // The state decides whether the Guardian-host server has answered long enough.
                    // A false result keeps the cache for this call.
                    if (_discovery.GuardianRechecked(guardianHost, moved != null))
                    {
                        _discovery.Moved();
                        _endpointStore.SetServerIp(moved!);
                        _logger.LogInformation("Moved from PM server {Cached} to {ServerIp}, the PM server on the host of this endpoint's Guardian server {Guardian}; it answered every check for {Minutes} minutes",
                            cachedIp, moved, guardianHost, (int)ServerDiscoveryState.SwitchAfter.TotalMinutes);
                        return (moved, moved);
                    }
                    _logger.LogDebug(moved == null
                            ? "No PM server answered on the Guardian server's host {Guardian}; staying with {ServerIp}"
                            : "The PM server on the Guardian server's host {Guardian} answers; staying with {ServerIp} until it has answered for the full wait",
                        guardianHost, cachedIp);
                }
            }
            _logger.LogDebug("Using cached server IP {ServerIp}", cachedIp);
            return (cachedIp!, cachedIp);
        }

        // Broadcast: a transient server (Guardian) rebinds this endpoint to the host of its Guardian
        // server; a known PM server is never replaced this way. No guardian address: an unbound endpoint
        // accepts any full-protocol answer, a bound one keeps its cached IP.
        IReadOnlyCollection<IPAddress> guardian = guardianHost == null
            ? Array.Empty<IPAddress>()
            : await GuardianAddressesAsync(guardianHost, ct);
        bool fresh = string.IsNullOrEmpty(cachedIp);
        // A bound endpoint passes no stop rule, so it listens the whole window and collects every
        // answer for the silent-cache count. A fresh endpoint stops at any answer, or at one on
        // the Guardian host when that host is known.
        Func<string, bool>? stopAt = fresh
            ? (guardian.Count == 0 ? ip => true : ip => HostAddresses.Contains(guardian, ip))
            : null;
        var found = await DiscoverAsync(keys, stopAt, ct, host => HostAddresses.Contains(guardian, host));
        var ips = found.Ips;
        HashSet<string> sameProduct = found.SameProduct;
        if (ips.Count == 0)
        {
            // A bound endpoint whose broadcast got no answers still reports the empty round, so
            // the silent-cache tracking sees this check.
            if (!fresh)
            {
                _discovery.ObserveWhileCacheSilent(ips);
            }
            return (null, cachedIp);
        }
        // A cached server that shows up in the broadcast is kept and re-stored, even if others
        // also answered.
        if (fresh || ips.Contains(cachedIp!, StringComparer.OrdinalIgnoreCase))
        {
            // A fresh endpoint prefers the Guardian host. Otherwise it takes the first entry,
            // which DiscoverAsync has already sorted with its own product first.
            string chosen = fresh ? ips.FirstOrDefault(ip => HostAddresses.Contains(guardian, ip)) ?? ips[0] : cachedIp!;
            _discovery.Moved();                       // bound again / trusted answer: restore the initial window
            _endpointStore.SetServerIp(chosen);
            _logger.LogInformation(HostAddresses.Contains(guardian, chosen)
                    ? "Server IP discovered via UDP: {ServerIp}, the host of this endpoint's Guardian server"
                    : "Server IP discovered via UDP: {ServerIp}",
                chosen);
            return (chosen, chosen);
        }

        // The cached server is silent and broadcast answered with others (Guardian hand-off): count the
        // consecutive checks, switch only after answering for the wait. The chosen server is the one that
        // keeps answering THIS endpoint's Guardian server's host (if one did), else a PM server of this
        // endpoint's product, else the lexically first: see ServerDiscoveryState.ObserveWhileCacheSilent.
        var (candidates, window) = _discovery.ObserveWhileCacheSilent(ips);
        if (candidates.Count > 0)
        {
            // The Guardian host wins first, then its own product, then the lowest address by
            // HostAddresses.Compare. The order is fixed whatever the network order was.
            string chosen = candidates.FirstOrDefault(ip => HostAddresses.Contains(guardian, ip))
                            ?? candidates.OrderBy(ip => sameProduct.Contains(ip) ? 0 : 1).ThenBy(ip => ip, Comparer<string>.Create(HostAddresses.Compare)).First();
            _discovery.Moved();
            _endpointStore.SetServerIp(chosen);
            _logger.LogWarning("PM server {Cached} has not answered for {Minutes} minutes and {ServerIp} answered every discovery in that time; this client now uses {ServerIp}",
                cachedIp, (int)ServerDiscoveryState.SwitchAfter.TotalMinutes, chosen, chosen);
            return (chosen, chosen);
        }
        // Logged as a warning only when the state flags the window.
        _logger.Log(window ? LogLevel.Warning : LogLevel.Debug,
            "PM server {Cached} does not answer and {Others} answered discovery; the client moves only to a server that keeps answering for {Minutes} minutes",
            cachedIp, string.Join(", ", ips), (int)ServerDiscoveryState.SwitchAfter.TotalMinutes);
        return (null, cachedIp);
    }

    // DNS round trips, so at most one per Guardian host per guardian.ip TTL and at most one in flight
    private async Task<IReadOnlyCollection<IPAddress>> GuardianAddressesAsync(string guardianHost, CancellationToken ct)
    {
        // Cached lookups avoid a DNS round trip on every resolution. An empty result is cached and
        // returned the same way as a filled one.
        if (_discovery.TryGetHostAddresses(guardianHost, out var cached))
        {
            return cached;
        }
        var resolved = await HostLookup(guardianHost, ct);
        _discovery.StoreHostAddresses(guardianHost, resolved);
        return resolved;
    }

    private string? GuardianHost()
    {
        // A failing address source counts as "no Guardian host", which disables the Guardian rules
        // without stopping resolution.
        try { return _guardian?.Read(); }
        catch (Exception ex)
        {
            _logger.LogDebug("The Guardian server address cannot be read: {Message}", ex.Message);
            return null;
        }
    }

    // One GET to the client data port over the routable LAN addresses: the product brand code of the
    // answer identifies the PM server, or null = unidentified.
    private async Task<(bool Ok, string? Product)> ProbeServerAsync(string ip, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each probe is capped at 3 seconds. The linked token means caller cancellation also
            // ends it, and it is then reported as not answering.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            using var response = await _httpClient.GetAsync(_endpoint.BaseUrl(ip) + "/", cts.Token);
            string? product = response.Headers.TryGetValues("X-PM-Product", out var values)
                ? values.FirstOrDefault()?.Trim()
                : null;
            // Any HTTP response counts as answering, whatever its status code. Only a transport
            // failure or the timeout makes Ok false. An empty header gives a null product.
            return (true, string.IsNullOrEmpty(product) ? null : product);
        }
        catch { return (false, null); }
    }

    private string? OwnProduct()
    {
        // A failing product source means "own product unknown", which turns off every product
        // comparison.
        try { return _product?.Code; }
        catch (Exception ex)
        {
            _logger.LogDebug("The Guardian product of this endpoint cannot be read: {Message}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Unknown on either side never counts as a mismatch, so unidentified servers are never treated
    /// as foreign.
    /// </summary>
    private static bool IsOtherProduct(string? product, string? own) =>
        !string.IsNullOrEmpty(product) && !string.IsNullOrEmpty(own) && !string.Equals(product, own, StringComparison.Ordinal);

    // Full discovery: broadcast, collect until the brand-matching answer or the window closes. Of the
    // servers seen, the one of this endpoint's product ("SameProduct") wins, the NETWORK order is kept
    // within a product (auto-discovery takes the first found).
    //
    // stopAt, when given, ends the scan at the first answer with a verified site-key proof for which it
    // returns true: a late autonomous unkeyed answer, or a keyed answer from another site's server, cannot
    // move a client that already has its own server. And when this endpoint's own product is known, no
    // cross-product answer ends the scan either, so a trusted PM server of its own product is never cut
    // off by another (Guardian) server answering first. Even keyed, this is how an old Guardian endpoint
    // on a shared subnet discovers its Guardian vessel before the first answer (the 3.0 server) keeps
    // arriving.
    private async Task<(List<string> Ips, HashSet<string> SameProduct)> DiscoverAsync(
        LanKeySet? keys, Func<string, bool>? stopAt, CancellationToken ct,
        Func<string, bool>? guardianHost = null)
    {
        // Keyed discovery sends a nonce probe and ignores the brand tag. Unkeyed discovery sends a
        // product-tagged query and has no nonce. The branches below rely on this split.
        string? own = keys == null ? OwnProduct() : null;
        string? nonce = keys == null ? null : PmAuthEncoding.NewNonce();
        byte[] payload = Encoding.ASCII.GetBytes(
            keys == null ? Patch.Management.Core.Helpers.Endpoint.DiscoveryBrand.Tagged("Client data", own) : LanDiscoveryProof.Probe(nonce!));
        _logger.LogDebug(keys == null ? "Resolving server via UDP broadcast on :8815…" : "Resolving server via UDP broadcast on :8815 with the site LAN key…");

        var found = new List<string>();
        var sameProduct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // verified answers of this endpoint's own product (Guardian vessel or PM server)
        int refused = 0;        // answers without a valid site key proof, malformed or of a different site
        int otherBrand = 0;     // keyless answers of another PM brand (an own client)
        int otherProduct = 0;   // keyless answers of the other product (Guardian endpoint / PM server)

        try
        {
            await foreach (var answer in _transport.BroadcastAsync(payload, DiscoveryWindow, ct))
            {
                // Null or oversized datagrams are skipped silently, without raising any counter.
                if (answer == null || answer.From == null || answer.Data == null || answer.Data.Length > 256)
                {
                    continue;
                }
                var from = HostAddresses.Normalize(answer.From);
                string text = Encoding.ASCII.GetString(answer.Data);
                if (keys != null)
                {
                    if (!IsProvenAnswer(answer.Data, keys, nonce!, _time.GetUtcNow()))
                    {
                        refused++;
                        _logger.Log(_discovery.FirstReport("refused " + from) ? LogLevel.Warning : LogLevel.Debug,
                            "UDP discovery: {ServerIp} answered without a valid site key proof; ignored", from);
                        continue;
                    }
                }
                else if (!Patch.Management.Core.Helpers.Endpoint.DiscoveryBrand.IsOwnOrUntagged(text))
                {
                    otherBrand++;
                    _logger.LogDebug("UDP discovery: {ServerIp} is a PM server of another brand ({Tag}); ignored", from,
                        Patch.Management.Core.Helpers.Endpoint.DiscoveryBrand.TagOf(text));
                    continue;
                }
                else if (Patch.Management.Core.Helpers.Endpoint.DiscoveryBrand.IsOtherProduct(text, own))
                {
                    // a process reachable only through the Guardian address pairs is the guardian.server.ip
                    // PROCESS of this host, whatever runs in it: trusted and kept like a Guardian vessel
                    if (guardianHost?.Invoke(from.ToString()) != true)
                    {
                        otherProduct++;
                        _logger.Log(_discovery.FirstReport("product " + from) ? LogLevel.Information : LogLevel.Debug,
                            "UDP discovery: {ServerIp} is a PM server of {Product}, this endpoint is {Own}; ignored", from,
                            Patch.Management.Core.Helpers.Endpoint.DiscoveryBrand.ProductOf(text), own);
                        continue;
                    }
                }
                string candidate = from.ToString();
                // Repeated answers from one host keep their first position, so network order is
                // preserved.
                if (!found.Contains(candidate))
                {
                    found.Add(candidate);
                }
                bool isOwnProduct = own != null && Patch.Management.Core.Helpers.Endpoint.DiscoveryBrand.ProductOf(text) == own;
                if (isOwnProduct)
                {
                    sameProduct.Add(candidate);   // verified (keyed or keyless) answer of this endpoint's own product
                }
                // Even when stopAt matches, the scan stops only on a same-product answer or a
                // Guardian-host answer, unless the own product is unknown.
                if (stopAt != null && stopAt(candidate) && (own == null || isOwnProduct || guardianHost?.Invoke(candidate) == true))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.Log(_discovery.FirstReport("failed") ? LogLevel.Warning : LogLevel.Debug,
                "UDP discovery failed: {Message}", ex.Message);
        }

        // At most one event per 10 minutes for refused proofs, however many rounds refuse answers.
        if (refused > 0 && _proofEvents.TryAcquire("discovery", TimeSpan.FromMinutes(10), _time.GetUtcNow()))
        {
            _events.Write(3201, AuthEventLevel.Warning,
                $"PM server discovery: {refused} answer(s) without a valid site key proof were ignored. A 2.x server or another host answered; this keyed client binds only to a PM 3.0 server of its site.");
        }

        if (found.Count > 0)
        {
            _discovery.Answered();
            // OrderBy is stable, so same-product servers come first and network order is kept
            // within each group.
            return (found.OrderBy(ip => sameProduct.Contains(ip) ? 0 : 1).ToList(), sameProduct);
        }

        // Only the first "none" outcome is a warning. Repeats log at debug level.
        var noAnswer = _discovery.FirstReport("none") ? LogLevel.Warning : LogLevel.Debug;
        if (keys != null)
        {
            _logger.Log(noAnswer, "UDP discovery: no server with a valid site key proof answered within 10s.");
        }
        else if (otherBrand + otherProduct > 0)
        {
            _logger.Log(noAnswer, "UDP discovery: only PM servers of another brand or product answered within 10s; ignored");
        }
        else
        {
            _logger.Log(noAnswer, "UDP discovery: no server responded on :8815 within 10s — server is likely down.");
        }
        return (found, sameProduct);
    }

    private LanKeySet? KeySet()
    {
        if (_lanKeys == null)
        {
            return null;
        }
        try
        {
            var keys = _lanKeys.Load(out var status);
            // Keys are used only when the file loads cleanly and has a signing key valid now. An
            // expired or damaged set falls back to unkeyed discovery.
            return status == AuthFileStatus.Ok && keys?.SigningKey(_time.GetUtcNow()) != null ? keys : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("The LAN key file cannot be read: {Message}", ex.Message);
            return null; // unkeyed discovery: a 3.0 server keeps unkeyed queries in the discovery only window
        }
    }

    // A discovery datagram counts as a server answer only if it carries the one line, well formed, fresh
    // answer for this nonce, verifies against a site key, names the site named in that key (its
    // site_server.ip), and the answering host is one of those addresses. UDP answered.<server> is never
    // taken as the rule: a client host starts no servers and must not adopt a host that sends its own
    // probe nonce back at it, whether from another subnet or from a spoofed source.
    internal static bool IsProvenAnswer(byte[] datagram, LanKeySet keys, string nonce, DateTimeOffset now)
    {
        if (datagram == null || datagram.Length > 256)
        {
            // Checked again here because this method is also reachable without DiscoverAsync's
            // size filter.
            return false; // the protocol's one datagram is tiny; an oversized answer is a flood, not a server
        }
        return LanDiscoveryProof.Verify(Encoding.ASCII.GetString(datagram), keys, nonce, now);
    }

    private void LogStatusCode(HttpStatusCode statusCode)
    {
        // Only 403 is raised to information level. Every other status code, including failures,
        // logs at debug.
        if (statusCode == HttpStatusCode.Forbidden)
        {
            _logger.LogInformation("StatusCode: {Status} — request denied, check internet and/or proxy settings", statusCode);
        }
        else
        {
            _logger.LogDebug("StatusCode: {Status}", statusCode);
        }
    }
}
