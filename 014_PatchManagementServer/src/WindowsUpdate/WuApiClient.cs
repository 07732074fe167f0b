using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Json;
using Patch.Management.Core.Jobs;
using Patch.Management.Core.Models;
using Patch.Management.Core.Timing;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.Server.Cloud;
using Patch.Management.Server.Timing;
using Quartz;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>Typed Bearer calls to the WU cloud routes.</summary>
public sealed class WuApiClient : IWuApiClient
{
    /// <summary>Retry hint assumed when a 429/503 arrives without a usable Retry-After header.</summary>
    internal static readonly TimeSpan DefaultRetryAfter = ServerTimings.WuRetryBackoff.Base;

    /// <summary>Which cloud job each cloud stream belongs to: on a 429/503 the job that owns the stream is
    /// re-armed for the time the platform asked for.</summary>
    private static readonly IReadOnlyDictionary<string, JobKey> StreamJobs = new Dictionary<string, JobKey>(StringComparer.Ordinal)
    {
        ["policy"] = ServerTimings.WuPolicyJob,
        ["inventory"] = ServerTimings.WuInventoryUploadJob,
        ["content-state"] = ServerTimings.WuContentStateJob,
        ["events"] = ServerTimings.WuEventUploadJob,
        ["signature-result"] = ServerTimings.WuLabVerifierJob,
    };
    private readonly IHttpClientService _http;
    private readonly ICredentialsHelper _credentials;
    private readonly ICapabilityProvider _capabilities;
    private readonly IWuCloudEndpoint _endpoint;
    private readonly WuServerState _state;
    private readonly TimeProvider _time;
    private readonly ILogger<WuApiClient> _logger;
    private readonly CloudBodyEncoding? _encoding;
    private readonly PollHints? _hints;
    private readonly IJobKicks _kicks;
    private readonly Random _random;

    /// <summary>Growing pause of the whole plane after the cloud answers that it does not serve a route.</summary>
    private readonly BackoffCounter _notCapable;
    private readonly object _backoffGate = new();

    /// <summary>Per-stream backoff after 429/503 answers.</summary>
    private readonly ConcurrentDictionary<string, BackoffCounter> _retries = new(StringComparer.Ordinal);

    /// <summary>
    /// Only the optional collaborators are defaulted here; the required ones are stored as given.
    /// Without kicks, a throttled stream waits for its job's own interval; without hints, the
    /// stream hint gate never skips.
    /// </summary>
    public WuApiClient(IHttpClientService http, ICredentialsHelper credentials, ICapabilityProvider capabilities,
                       IWuCloudEndpoint endpoint, WuServerState state, TimeProvider time, ILogger<WuApiClient> logger,
                       CloudBodyEncoding? encoding = null, PollHints? hints = null, IJobKicks? kicks = null,
                       Random? random = null)
    {
        _encoding = encoding;
        _hints = hints;
        _kicks = kicks ?? NullJobKicks.Instance;
        _random = random ?? Random.Shared;
        // The not-capable backoff shares the injected Random with the per-stream retry counters,
        // so a seeded Random makes every backoff jitter reproducible.
        _notCapable = new BackoffCounter(ServerTimings.WuNotCapableBackoff, _random);
        _http = http;
        _credentials = credentials;
        _capabilities = capabilities;
        _endpoint = endpoint;
        _state = state;
        _time = time;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<WuApiResult> GetPolicyAsync(string? etag, CancellationToken ct)
    {
        var url = _endpoint.ApiBase + "/wu/policy";
        if (!string.IsNullOrEmpty(etag))
        {
            // The cached etag goes out as since_version, so the cloud can answer 304 when nothing
            // changed; with no etag the full policy is asked for.
            url += "?since_version=" + Uri.EscapeDataString(etag);
        }

        return SendAsync("policy", credentials => _http.GetAsync(url, credentials), ct);
    }

    /// <inheritdoc />
    public Task<WuApiResult> PostInventoryAsync(WuCloudInventoryRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var url = _endpoint.ApiBase + "/wu/inventory";
        var json = JsonSerializer.Serialize(request, JsonOptions.Default);
        // Only a full inventory asks the encoder to measure its body; other inventory modes and
        // the other streams never do.
        return PostJsonAsync("inventory", url, json, ct, measure: request.Mode == "full");
    }

    /// <inheritdoc />
    public Task<WuApiResult> PostContentStateAsync(WuContentStateRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var url = _endpoint.ApiBase + "/wu/content-state";
        var json = JsonSerializer.Serialize(request, JsonOptions.Default);
        return PostJsonAsync("content-state", url, json, ct);
    }

    /// <inheritdoc />
    public Task<WuApiResult> PostEventsAsync(WuEventsRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var url = _endpoint.ApiBase + "/wu/events";
        var json = JsonSerializer.Serialize(request, JsonOptions.Default);
        // Events and signature results pass sharesDormancy false: a 404, 409 or non-JSON answer on
        // them reports NotCapable without pausing the other streams. They are still skipped while
        // the plane is dormant.
        return PostJsonAsync("events", url, json, ct, sharesDormancy: false);
    }

    /// <inheritdoc />
    public Task<WuApiResult> PostSignatureResultAsync(long contentId, WuSignatureReport report, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (contentId <= 0)
        {
            // Zero and negative content ids are rejected before any gate or credential lookup, so
            // a bad id never costs a request.
            throw new ArgumentOutOfRangeException(nameof(contentId));
        }

        var url = _endpoint.ApiBase + string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "/wu/contents/{0}/signature-result", contentId);
        var json = JsonSerializer.Serialize(report, JsonOptions.Default);
        return SendAsync("signature-result", credentials => _http.PostAsync(url,
            new StringContent(json, Encoding.UTF8, "application/json"), credentials), ct, sharesDormancy: false);
    }

    private async Task<WuApiResult> PostJsonAsync(string stream, string url, string json,
                                                  CancellationToken ct, bool sharesDormancy = true, bool measure = false)
    {
        // The body goes out in the configured encoding, or as plain JSON when there is none.
        var body = _encoding?.Encode(stream, json, measure) ?? EncodedBody.Plain(Encoding.UTF8.GetBytes(json));
        // Set inside the send delegate, so it is true only when the first response was an encoding
        // refusal and the body went out a second time.
        var refused = false;

        var result = await SendAsync(stream, async credentials =>
        {
            var content = body.ToContent();
            var response = await _http.PostAsync(url, content, credentials);
            // Any other status, errors included, goes to the normal handling below unchanged. Only
            // a refusal of this body's encoding triggers the plain resend.
            if (!CloudBodyEncoding.IsEncodingRefusal(body, (int)response.StatusCode))
            {
                return response;
            }

            // The ingress refused the encoding: report it and send the same body again as plain JSON.
            refused = true;
            _encoding?.Refused(body.Encoding, stream, (int)response.StatusCode);
            // The refused response is disposed here because SendAsync only disposes the response
            // it gets back, which is the plain resend.
            response.Dispose();
            // Reassigning body means a later run of this delegate on the same call sends plain
            // JSON straight away.
            body = EncodedBody.Plain(Encoding.UTF8.GetBytes(json));
            return await _http.PostAsync(url, body.ToContent(), credentials);
        }, ct, sharesDormancy);

        if (refused)
        {
            _logger.LogDebug("WU {Stream}: sent again as plain JSON ({Status})", stream, result.Status);
        }

        return result;
    }

    private async Task<WuApiResult> SendAsync(string stream, Func<Credentials, Task<HttpResponseMessage>> send, CancellationToken ct,
                                              bool sharesDormancy = true)
    {
        // Every cloud call of the plane passes the same gates: authorization, API access, capability,
        // the stream hint and the stored dormancy.
        var skip = SkipReason();
        if (skip != null)
        {
            _logger.LogDebug("WU {Stream} call skipped: {Reason}", stream, skip);
            return new WuApiResult { Status = WuApiStatus.Skipped, Reason = skip };
        }

        // Credentials are fetched only after every gate passes, so a skipped call never touches
        // the credentials helper. A missing credential is a skip, not an error.
        var credentials = _credentials.GetCredentials(PmBackendRole.WuCloud);
        if (credentials == null)
        {
            return new WuApiResult { Status = WuApiStatus.Skipped, Reason = "no_credentials" };
        }

        HttpResponseMessage response;
        try
        {
            // A token cancelled before the send rethrows to the caller instead of being reported
            // as a transient failure.
            ct.ThrowIfCancellationRequested();
            response = await send(credentials);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("WU {Stream} call failed: {Message}", stream, ex.Message);
            return new WuApiResult { Status = WuApiStatus.TransientError, Reason = ex.GetType().Name };
        }

        using (response)
        {
            // The Date header is kept on 304 and 2xx results so the caller can relate the answer
            // to the server's clock.
            var status = (int)response.StatusCode;
            var serverDate = response.Headers.Date;

            switch (response.StatusCode)
            {
                case HttpStatusCode.NotModified:
                {
                    // 304 is the cloud's "what I gave you last time is still current": a healthy answer.
                    Succeeded(stream);
                    return new WuApiResult { Status = WuApiStatus.NotModified, HttpStatus = status, ServerDate = serverDate };
                }
                case HttpStatusCode.NotFound:    // unknown WU tenant ⇒ a deployment with no entitlement at all
                case HttpStatusCode.Conflict:
                {
                    if (!sharesDormancy)
                    {
                        // A stream that does not share the plane's dormancy reports the refusal without
                        // pausing the other streams.
                        return new WuApiResult
                        {
                            Status = WuApiStatus.NotCapable,
                            HttpStatus = status,
                            Reason = $"http_{status}",
                        };
                    }
                    // 409 pauses for the fixed conflict time; 404 grows the shared not-capable
                    // backoff.
                    return await GoDormantAsync(stream, status, $"http_{status}",
                        conflict: response.StatusCode == HttpStatusCode.Conflict, ct);
                }
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                {
                    // Either the credential is refused or the endpoint is wrong. There is no honest retry
                    // with the same inputs: the caller stops, and the next run — after whatever the
                    // admin changed — tries again.
                    _logger.LogWarning("WU {Stream} call refused with {Status}", stream, status);
                    return new WuApiResult { Status = WuApiStatus.Unauthorized, HttpStatus = status };
                }
                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.ServiceUnavailable:
                {
                    // Retry-After is passed on only when it points to the future. Otherwise the
                    // per-stream counter picks the wait alone.
                    return await RetryLaterAsync(stream, status, RetryAfterOf(response));
                }
                case HttpStatusCode.RequestEntityTooLarge:
                case HttpStatusCode.UnprocessableEntity:
                {
                    // Our bug, not the network: retrying the same shape would fail the same way.
                    return new WuApiResult { Status = WuApiStatus.Rejected, HttpStatus = status };
                }
                default:
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogWarning("WU {Stream} call answered {Status}", stream, status);
                        return new WuApiResult { Status = WuApiStatus.TransientError, HttpStatus = status };
                    }
                    string body;
                    try
                    {
                        body = await response.Content.ReadAsStringAsync(ct);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested)
                    {
                        return new WuApiResult { Status = WuApiStatus.TransientError, HttpStatus = status,
                            Reason = ex.GetType().Name };
                    }
                    // A 2xx that is not a JSON object is a route the cloud does not serve: handled like a 404.
                    if (!IsJsonObject(body))
                    {
                        if (!sharesDormancy)
                        {
                            return new WuApiResult
                            {
                                Status = WuApiStatus.NotCapable,
                                HttpStatus = status,
                                Reason = "non_json_body",
                            };
                        }
                        return await GoDormantAsync(stream, status, "non_json_body", conflict: false, ct);
                    }
                    // A 2xx counts as success only when its body is a JSON object. Only then are
                    // the plane backoff and this stream's retry counter reset.
                    Succeeded(stream);
                    return new WuApiResult { Status = WuApiStatus.Ok, HttpStatus = status, Body = body, ServerDate = serverDate };
                }
            }
        }
    }

    /// <summary>Why this server does not speak to the WU plane right now, or <c>null</c> when it may. The
    /// authorization and API access gates apply only when the plane is not configured separately.</summary>
    private string? SkipReason()
    {
        // A separately configured plane has its own authorization, so the main authorization and
        // API-access flags are not consulted for it.
        if (!_endpoint.IsSeparate)
        {
            if (!_http.AuthorizationIsValid())
            {
                return "authorization_invalid";
            }
            if (!_http.GetApiAccessFlag())
            {
                return "no_api_access";
            }
        }

        // The same capability id gates every WU stream, not just inventory.
        var suppressed = _capabilities.SuppressedReason("wu-inventory-v1");
        if (suppressed != null)
        {
            return "suppressed:" + suppressed;
        }

        if (_hints?.WuStreamOff ?? false)
        {
            return "wu_stream_off";
        }

        // The stored dormancy is compared to the injected clock; a time equal to now no longer
        // blocks.
        var until = _state.DormantUntil;
        if (until.HasValue && until.Value > _time.GetUtcNow())
        {
            return "dormant";
        }

        return null;
    }

    /// <summary>A route nothing serves: the shared cloud streams pause until the stored time has passed.
    /// <paramref name="conflict"/> marks a 409, which waits the fixed conflict pause instead of the growing
    /// backoff.</summary>
    private async Task<WuApiResult> GoDormantAsync(string stream, int status, string reason, bool conflict,
                                                   CancellationToken ct)
    {
        // The start time is read before the state write, so until is measured from the refusal,
        // not from when storage finished.
        var now = _time.GetUtcNow();
        TimeSpan wait;
        lock (_backoffGate)
        {
            // Fail() mutates the shared counter, so concurrent refusals on different streams take
            // the lock and each grows the wait once.
            wait = conflict ? ServerTimings.WuConflictPause : _notCapable.Fail();
        }
        var until = now + wait;
        // Captured before the update, so a refusal during an existing pause extends it without
        // logging the dormancy again.
        var wasDormant = _state.DormantUntil is { } already && already > now;
        try
        {
            await _state.UpdateAsync(p => p.dormant_until = until, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A pause that cannot be stored is only logged; the answer is still reported as not capable.
            _logger.LogWarning(ex, "Could not store the WU dormancy");
        }

        if (!wasDormant)
        {
            _logger.LogInformation("WU cloud stream dormant until {Until:u}: the platform answered {Reason} on {Stream} "
                + "(a restart or the next wu_stream hint clears it)", until, reason, stream);
        }
        return new WuApiResult { Status = WuApiStatus.NotCapable, HttpStatus = status, Reason = reason };
    }

    private async Task<WuApiResult> RetryLaterAsync(string stream, int status, TimeSpan? asked)
    {
        // One counter per stream name, so throttling on one route does not lengthen another
        // route's wait.
        var counter = _retries.GetOrAdd(stream, _ => new BackoffCounter(ServerTimings.WuRetryBackoff, _random));
        TimeSpan wait;
        // The counter is locked per stream; a concurrent success on the same stream resets it
        // under the same lock.
        lock (counter)
        {
            wait = counter.Fail(asked);
        }
        var at = _time.GetUtcNow() + wait;

        // The job that owns this stream re-runs at the wait the platform asked for instead of when its own
        // interval happens to come around.
        if (StreamJobs.TryGetValue(stream, out var job))
        {
            await _kicks.RequestAsync(job, reason: $"WU {stream} answered {status}", notBefore: at);
        }
        _logger.LogInformation("WU {Stream} answered {Status}; next try at {At:u}", stream, status, at);
        return new WuApiResult
        {
            Status = WuApiStatus.RetryAfter,
            HttpStatus = status,
            RetryAfter = wait,
            RetryAt = at,
        };
    }

    /// <summary>Back to the short cadence: the next refusal waits only as long as the first one did.</summary>
    private void Succeeded(string stream)
    {
        // Any healthy answer on any stream clears the shared not-capable growth, but it does not
        // clear a dormancy already stored.
        lock (_backoffGate)
        {
            _notCapable.Reset();
        }
        if (_retries.TryGetValue(stream, out var counter))
        {
            lock (counter)
            {
                counter.Reset();
            }
        }
    }

    /// <summary>The platform's Retry-After, or <c>null</c> when it is absent or already in the past.</summary>
    private TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        // A zero or negative delta is treated as absent, so the counter's own backoff applies.
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
        {
            return delta;
        }
        if (retryAfter?.Date is { } date)
        {
            // Example: a Date 30 s after now gives 30 s; a Date already passed falls through to
            // null.
            var due = date - _time.GetUtcNow();
            if (due > TimeSpan.Zero)
            {
                return due;
            }
        }
        return null;
    }

    // Only a JSON object is a usable answer.
    private static bool IsJsonObject(string body)
    {
        // An empty or whitespace 2xx body is not a usable answer and counts as a route that is not
        // served.
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }
        try
        {
            // A JSON array, string or number parses but is still refused; only an object counts.
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
