using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Json;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Posts the host's Windows Update inventory to the management server and maps its answer to a result.
/// A 503 whose body says POLICY_PENDING means "retry later once the policy exists"; any other 503 takes the
/// generic retry-after path. The advertisement headers are only a discovery confirmation — never a way to
/// decide, therefore no health evaluation here.
/// </summary>
public sealed class WuServerClient : IWuServerClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServerEndpoint _endpoint;
    private readonly ILogger<WuServerClient> _logger;

    /// <summary>30 s is a safety net for the server's answer to the POST.</summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Honouring the server's backpressure without waiting it out: past an hour is a misconfigured or hostile server.</summary>
    internal static readonly TimeSpan MaxRetryAfter = TimeSpan.FromHours(1);

    public WuServerClient(IHttpClientFactory httpClientFactory, IServerEndpoint endpoint, ILogger<WuServerClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _endpoint = endpoint;
        _logger = logger;
    }

    /// <summary>
    /// Always yields a WuLanResult for network failure, timeout or any status; only cancellation of
    /// ct itself propagates to the caller.
    /// </summary>
    public async Task<WuLanResult> PostInventoryAsync(
        string serverIp,
        WuHostInventory inventory,
        CancellationToken ct)
    {
        var http = _httpClientFactory.CreateClient();
        using var cancelRequest = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout covers the POST and the reads of the response body below, because both use
        // cancelRequest.Token.
        cancelRequest.CancelAfter(RequestTimeout);

        HttpResponseMessage response;
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(inventory, JsonOptions.Default),
                Encoding.UTF8,
                "application/json");
            response = await http.PostAsync(
                _endpoint.Url(serverIp, "/Wu/Inventory"),
                content,
                cancelRequest.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation propagates unchanged; only the linked 30 s timeout is
            // turned into a Failed result below.
            throw;
        }
        // No route/refusal (HttpRequestException) and every version of
        // "it did not answer in time" (the linked timeout surfaces as a cancellation).
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            _logger.LogInformation(
                "WU inventory: PM server {ServerIp} not reachable ({Message})", serverIp, ex.Message);
            return new WuLanResult { Outcome = WuLanOutcome.Failed };
        }

        using (response)
        {
            // The AlbetroPmWu header only separates WrongUpdateHost from EndpointAbsent on a 404;
            // every result reports the capability header instead.
            var advertisesWu = response.Headers.TryGetValues("AlbetroPmWu", out var values)
                && values.Contains("1");
            // The server's capability statement (one comma-separated header); only the wu-*
            // names matter to the WU action, the server also carries bits from other products.
            var advertisesWuCaps = response.Headers.TryGetValues(
                "AlbetroPmCapabilities", out var capValues)
                && PmCapabilities.Parse(string.Join(",", capValues)).Any(c => c.StartsWith("wu-", StringComparison.Ordinal));

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Accepted:
                {
                    var accepted = new WuLanResult
                    {
                        Outcome = WuLanOutcome.Accepted,
                    };
                    // A null Response still counts as Accepted: an empty, oversized or unparsable
                    // body does not change the outcome.
                    var parsed = await ReadAsync(response, cancelRequest.Token);
                    accepted.Response = parsed;
                    accepted.ServerAdvertisesWu = advertisesWuCaps;
                    return accepted;
                }

                case HttpStatusCode.NotFound:
                    return new WuLanResult
                    {
                        Outcome = advertisesWu
                            ? WuLanOutcome.WrongUpdateHost   // endpoint advertised, route missing
                            : WuLanOutcome.EndpointAbsent,   // no WU at this server at all
                        ServerAdvertisesWu = advertisesWuCaps,
                    };

                case HttpStatusCode.ServiceUnavailable:
                    // The body is read before the status is decided, so a broken or oversized 503
                    // body falls through to RetryLater rather than failing the call.
                    if (await IsPolicyPendingAsync(response, cancelRequest.Token))
                    {
                        // Unlike RetryLater, this passes the server's Retry-After through
                        // unclamped and may be null when the header is absent or is a date.
                        return new WuLanResult
                        {
                            Outcome = WuLanOutcome.PolicyPending,
                            RetryAfter = response.Headers.RetryAfter?.Delta,
                            ServerAdvertisesWu = advertisesWuCaps,
                        };
                    }

                    return new WuLanResult
                    {
                        Outcome = WuLanOutcome.RetryLater,
                        RetryAfter = RetryAfterOf(response),
                        ServerAdvertisesWu = advertisesWuCaps,
                    };

                // 409 is mapped to ClientNotCapable without reading the body.
                case HttpStatusCode.Conflict:
                    return new WuLanResult
                    {
                        Outcome = WuLanOutcome.ClientNotCapable,
                        ServerAdvertisesWu = advertisesWuCaps,
                    };

                default:
                    _logger.LogWarning(
                        "WU inventory: PM server {ServerIp} answered {Status}",
                        serverIp, (int)response.StatusCode);
                    return new WuLanResult { Outcome = WuLanOutcome.Failed, ServerAdvertisesWu = advertisesWuCaps };
            }
        }
    }

    private async Task<WuLanInventoryResponse?> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // The answer is size-capped: an unbounded application/json body is not read.
            if (response.Content.Headers.ContentLength > 65536)
                return TooLarge();

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            // One extra byte detects overruns whose Content-Length was wrong (or absent behind a proxy) without buffering an arbitrary answer.
            var buffer = new byte[65536 + 1];
            var length = 0;
            // The loop ends either at end of stream or once the buffer is full, so at most 65537
            // bytes are ever read.
            while (length < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(length, buffer.Length - length), ct);
                if (read == 0) break;
                length += read;
            }

            if (length > 65536)
                return TooLarge();
            // An empty body is treated like an unreadable one and yields a null response.
            if (length == 0)
                return null;

            var parsed = JsonSerializer.Deserialize<WuLanInventoryResponse>(
                buffer.AsSpan(0, length), JsonOptions.Default);
            // The deserialized response passes through WuInventoryLimits.Bound before the caller
            // sees it.
            return WuInventoryLimits.Bound(parsed);
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpRequestException)
        {
            return null; // Preconditions still decide.
        }
    }

    private WuLanInventoryResponse? TooLarge()
    {
        _logger.LogWarning(
            "WU inventory: the PM server's answer is larger than {Limit} bytes and is ignored",
            65536);
        return null;
    }

    /// <summary>
    /// Retry-After from the server, but never less than the client's own backoff floor and
    /// never more than an hour; a missing header falls back to 2 minutes.
    /// </summary>
    private static TimeSpan RetryAfterOf(HttpResponseMessage response)
    {
        // Only the delta form counts; a Retry-After given as a date is treated as missing and gets
        // the 2 minute default.
        var retryAfter = response.Headers.RetryAfter?.Delta;
        // Zero or negative deltas also fall back to 2 minutes. For example, 10 s is raised to
        // WuRetryAfterMin, and 3 h is cut to 1 h.
        if (retryAfter is not { } delta || delta <= TimeSpan.Zero)
            return TimeSpan.FromMinutes(2);
        if (delta < ClientTimings.WuRetryAfterMin)
            return ClientTimings.WuRetryAfterMin;
        return delta > MaxRetryAfter ? MaxRetryAfter : delta;
    }

    /// <summary>POLICY_PENDING is only the 503 whose body says so — any other 503 keeps the generic retry-after path.</summary>
    internal static async Task<bool> IsPolicyPendingAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // Bounded for the same reason as ReadAsync: this body is read only on a 503, and a compromised or broken site should not turn into an unbounded client allocation.
            if (response.Content is null || response.Content.Headers.ContentLength > 1024)
                return false;
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            if (bytes.Length == 0 || bytes.Length > 1024)
                return false;
            using var document = JsonDocument.Parse(bytes);
            // The match is exact and case-sensitive on a string "error" property of a root object;
            // anything else is a plain 503.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String
                && error.GetString() == "wu_policy_pending";
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpRequestException)
        {
            return false;
        }
    }
}
