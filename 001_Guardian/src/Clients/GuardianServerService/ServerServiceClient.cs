/*
 * Carries HTTP over a local named pipe: the three HttpClient instances all use ConnectViaPipeAsync
 * as their connection callback, so requests reach the local service through the pipe instead of
 * TCP. Most calls take the same path: UnwrapAsync wraps WaitWhileStartingAsync, which repeats the
 * request while the service answers 503, then EnsureSuccess checks the status and ReadJsonAsync or
 * DeserializeResponse parse the body with the shared permissive JsonOpts. Pipe failures become
 * ServerUnreachableException, and UnwrapAsync lifts that out of the HttpRequestException the
 * handler wraps it in. EventsStreamAsync holds a server-sent-events connection open, reconnecting
 * with backoff, and yields snapshot versions that pair with GetSnapshotAsync's ETag-based
 * conditional fetch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.NetworkScan;
using Guardian.Clients.GuardianServerService.NetworkScan;
using Guardian.Helpers;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Models.Awareness;
using Guardian.Models.Insight;
using Guardian.Models.News;

namespace Guardian.Clients.GuardianServerService;

public class ServerServiceClient : IServerServiceClient
{
    /// <summary>
    /// Pipe name on the local machine (".") that every connection opens; the host in BaseAddress is
    /// never resolved, because ConnectViaPipeAsync ignores the connection context and always
    /// returns this pipe.
    /// </summary>
    private const string PipeName = "guardian-admin";
    /// <summary>
    /// Reading options used for every response: names match case-insensitively, numbers may arrive
    /// as strings, comments and trailing commas are tolerated, and the listed converters loosen
    /// enum and date parsing. The resolver tries the source-generated GuardianJsonContext first and
    /// falls back to reflection, so a type missing from that context still deserializes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = JsonNumberHandling.AllowReadingFromString |
                         JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters =
        {
            new CaseInsensitiveEnumConverter(),
            new PermissiveDateTimeConverter(),
            new PermissiveNullableDateTimeConverter(),
            new PermissiveDateTimeOffsetConverter(),
            new PermissiveNullableDateTimeOffsetConverter()
        },
        TypeInfoResolver = JsonTypeInfoResolver.Combine(GuardianJsonContext.Default, new DefaultJsonTypeInfoResolver())
    };
    /// <summary>
    /// Writing options for request bodies; they have the same resolver chain but none of the
    /// lenient reading settings or converters of JsonOpts.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        TypeInfoResolver = JsonTypeInfoResolver.Combine(GuardianJsonContext.Default, new DefaultJsonTypeInfoResolver())
    };
    /// <summary>
    /// Shared client for ordinary calls, with a two-minute overall request timeout.
    /// </summary>
    private readonly HttpClient _client;
    /// <summary>
    /// Client used only by GetLongRunning; it differs from _client only in its twelve-minute
    /// timeout, so slow report endpoints are not cut off at two minutes.
    /// </summary>
    private readonly HttpClient _reportClient;
    /// <summary>
    /// Total time ConnectWithoutSpinAsync keeps retrying the pipe before its TimeoutException is
    /// allowed to escape.
    /// </summary>
    private const int PipeConnectTimeoutMs = 5000;
    /// <summary>
    /// Pause between pipe connection attempts, and also the margin checked against the deadline
    /// before another retry.
    /// </summary>
    private const int PipeConnectRetryMs = 250;
    /// <summary>
    /// How long WaitWhileStartingAsync keeps repeating a request that gets 503 before it hands that
    /// 503 back.
    /// </summary>
    private static readonly TimeSpan ReadinessTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Wait used between 503 retries when the response carries no usable Retry-After header.
    /// </summary>
    private static readonly TimeSpan ReadinessDefaultDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Starting and reset value of the event stream reconnect delay; Next doubles it up to
    /// EventsMaxBackoff.
    /// </summary>
    private static readonly TimeSpan EventsMinBackoff = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan EventsMaxBackoff = TimeSpan.FromSeconds(30);
    /// <summary>
    /// If no line at all arrives on the event stream within this time, ReadSnapshotEventAsync
    /// treats the stream as ended so the caller reconnects.
    /// </summary>
    private static readonly TimeSpan EventsStaleAfter = TimeSpan.FromSeconds(60);
    public async Task<List<AwarenessData>> GetAwarenessDataAsync(bool refresh,
                                                                 CancellationToken cancellationToken = default)
    {
        // A null deserialization result (JSON "null") becomes an empty list, so callers never see
        // null; HTTP errors still throw from GetJsonAsync.
        return await GetJsonAsync($"Awareness/GetAwarenessData?refresh={(refresh ? "true" : "false")}",
                            TypeInfo<List<AwarenessData>>(),
                            cancellationToken)
                   .ConfigureAwait(false) ??
               new List<AwarenessData>();
    }

    public Task SyncAwarenessExamsAsync(CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            // The request is built inside the lambda because an HttpRequestMessage can be sent
            // only once; each 503 retry needs a fresh one.
            using var response = await WaitWhileStartingAsync(
                                        () => _client.SendAsync(
                                            new HttpRequestMessage(
                                                HttpMethod.Post,
                                                _client.BaseAddress + "Api/Awareness/Sync/Exams"),
                                            cancellationToken))
                                    .ConfigureAwait(false);
            // Turns a non-success status, including a 503 that outlasted the readiness timeout,
            // into an HttpRequestException carrying the status code.
            EnsureSuccess(response, "POST", "Api/Awareness/Sync/Exams");
            return true;
        });
    }

    /// <summary>
    /// Created lazily, only when the event stream is first opened. The infinite timeout and
    /// connection lifetime stop HttpClient from cutting the long-lived SSE response or recycling
    /// its pipe connection; staleness is detected by ReadSnapshotEventAsync instead.
    /// </summary>
    private readonly Lazy<HttpClient> _eventsClient = new(() =>
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = ConnectViaPipeAsync,
            PooledConnectionLifetime = Timeout.InfiniteTimeSpan
        })
        {
            BaseAddress = new Uri("http://guardian-admin/"),
            Timeout = Timeout.InfiniteTimeSpan
        };
        return client;
    });

    /// <summary>
    /// Each client gets its own handler, so _client and _reportClient keep separate connection
    /// pools; the two-minute pooled lifetime makes each pool open a fresh pipe connection after
    /// that age.
    /// </summary>
    public ServerServiceClient()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = ConnectViaPipeAsync,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        _client = new HttpClient(handler)
        {
            BaseAddress = new Uri("http://guardian-admin/"),
            Timeout = TimeSpan.FromMinutes(2)
        };

        var reportHandler = new SocketsHttpHandler
        {
            ConnectCallback = ConnectViaPipeAsync,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        _reportClient = new HttpClient(reportHandler)
        {
            BaseAddress = new Uri("http://guardian-admin/"),
            Timeout = TimeSpan.FromMinutes(12)
        };
    }

    /// <summary>
    /// Opens one pipe connection per pooled HTTP connection. Identification level lets the service
    /// learn the caller's identity without impersonating it. On failure the pipe is disposed here
    /// because the handler owns only a stream that was returned. Timeouts, I/O errors and access
    /// denial are turned into ServerUnreachableException with a readable message, while
    /// cancellation passes through unchanged.
    /// </summary>
    private static async ValueTask<Stream> ConnectViaPipeAsync(
        SocketsHttpConnectionContext _,
        CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(
            ".", PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        try
        {
            await ConnectWithoutSpinAsync(pipe, ct);
        }
        catch (OperationCanceledException)
        {
            pipe.Dispose();
            throw;
        }
        catch (TimeoutException ex)
        {
            pipe.Dispose();
            throw new ServerUnreachableException(
                "Cannot reach the server service. Is it running?", ex);
        }
        catch (IOException ex)
        {
            pipe.Dispose();
            throw new ServerUnreachableException(
                "Connection to the server service failed.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            pipe.Dispose();
            throw new ServerUnreachableException(
                "Access denied to the admin pipe — Administrator rights required.", ex);
        }

        // On success the handler takes ownership of the pipe and disposes it with the connection.
        return pipe;
    }

    /// <summary>
    /// A zero timeout makes each ConnectAsync a single immediate attempt that throws
    /// TimeoutException when no pipe instance is free; the loop then sleeps instead of letting
    /// ConnectAsync wait internally. Retries continue only while now + 250 ms is still before the
    /// deadline, e.g. a failure at 4800 ms gives 5050, which is not below 5000, so the
    /// TimeoutException escapes to ConnectViaPipeAsync.
    /// </summary>
    private static async Task ConnectWithoutSpinAsync(NamedPipeClientStream pipe,
                                                      CancellationToken ct)
    {
        var deadline = Environment.TickCount64 + PipeConnectTimeoutMs;
        while (true)
        {
            try
            {
                await pipe.ConnectAsync(0, ct).ConfigureAwait(false);
                return;
            }
            catch (TimeoutException) when (Environment.TickCount64 + PipeConnectRetryMs < deadline)
            {
                // Cancellation during the pause ends the loop with OperationCanceledException,
                // which ConnectViaPipeAsync rethrows after disposing the pipe.
                await Task.Delay(PipeConnectRetryMs, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Calls send repeatedly while the service replies 503, waiting the Retry-After time or two
    /// seconds between tries. Any other status returns at once, and once two minutes have passed
    /// the 503 itself is returned, so callers must still check status. The factory is called again
    /// on each try and must build a new request each time.
    /// </summary>
    private static async Task<HttpResponseMessage> WaitWhileStartingAsync(
        Func<Task<HttpResponseMessage>> send)
    {
        var deadline = DateTime.UtcNow + ReadinessTimeout;
        while (true)
        {
            var response = await send();
            if (response.StatusCode != HttpStatusCode.ServiceUnavailable)
            {
                return response;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return response;
            }

            var wait = RetryAfterDelay(response) ?? ReadinessDefaultDelay;
            // The discarded 503 is disposed before waiting; only the finally returned response
            // belongs to the caller, which disposes it with using.
            response.Dispose();
            await Task.Delay(wait);
        }
    }

    /// <summary>
    /// Reads Retry-After in either form: a positive delta such as "5" gives 5 seconds, and a date
    /// gives the time left until it. A zero delta or a date already passed yields null, so
    /// WaitWhileStartingAsync uses its two-second default.
    /// </summary>
    private static TimeSpan? RetryAfterDelay(HttpResponseMessage response)
    {
        if (response.Headers.RetryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
        {
            return delta;
        }

        if (response.Headers.RetryAfter?.Date is { } when)
        {
            var remaining = when - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero)
            {
                return remaining;
            }
        }

        return null;
    }

    /// <summary>
    /// The handler reports connect-callback failures wrapped in HttpRequestException, so this
    /// rethrows the innermost ServerUnreachableException found in the chain, letting callers catch
    /// one exception type for an unreachable service. An HttpRequestException without one, such as
    /// those from EnsureSuccess, and all other exceptions pass through unchanged.
    /// </summary>
    private static async Task<T> UnwrapAsync<T>(Func<Task<T>> op)
    {
        try
        {
            return await op();
        }
        catch (HttpRequestException ex) when (FindServerUnreachable(ex) is { } unreachable)
        {
            throw unreachable;
        }
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception inward and returns the first
    /// match, or null if none is present.
    /// </summary>
    private static ServerUnreachableException? FindServerUnreachable(Exception ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is ServerUnreachableException sue)
            {
                return sue;
            }
        }

        return null;
    }

    /// <summary>
    /// Sends content serialized with WriteOpts as a JSON body and parses the reply as T. The status
    /// code is not checked here; DeserializeResponse uses it only in its messages, so any body that
    /// parses as T is returned.
    /// </summary>
    public Task<T?> RequestContent<T, C>(
        HttpMethod method,
        string uri,
        C? content) where T : class where C : class, new()
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                            () =>
            {
                // Content is re-serialized on every retry, because each attempt needs a new
                // request and content object.
                var request = new HttpRequestMessage(
                    method,
                    _client.BaseAddress + uri)
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(content, WriteOpts),
                        Encoding.UTF8,
                        "application/json")
                };
                return _client.SendAsync(request);
            });
            // The whole body is buffered as a string, since DeserializeResponse needs it for its
            // empty check and error preview.
            var body = await response.Content.ReadAsStringAsync();
            return DeserializeResponse<T>(uri, response, body);
        });
    }

    public Task<T?> RequestContent<T>(HttpMethod method, string uri)
        where T : class
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                            () => _client.SendAsync(new HttpRequestMessage(method,
                                                _client.BaseAddress +
                                                uri)));
            var body = await response.Content.ReadAsStringAsync();
            return DeserializeResponse<T>(uri, response, body);
        });
    }

    /// <summary>
    /// An empty or whitespace body throws ServerUnreachableException whatever the status. Invalid
    /// JSON is also reported as ServerUnreachableException with up to 200 characters of the body: a
    /// 500-character body shows its first 200 characters plus "…".
    /// </summary>
    private static T? DeserializeResponse<T>(string uri,
                                             HttpResponseMessage response,
                                             string? body) where T : class
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            throw new ServerUnreachableException(
$"The endpoint service returned an empty response for {VendorText.Strip(uri)} " +
$"(HTTP {(int)response.StatusCode} {response.StatusCode}). " +
"It may be starting up or not running.");
        }

        try
        {
            // A body of JSON "null" yields null here, unlike Get<T>, which substitutes a new T.
            return JsonSerializer.Deserialize<T>(body, JsonOpts);
        }
        catch (JsonException ex)
        {
            var preview = body.Length > 200 ? body[..200] + "…" : body;
            throw new ServerUnreachableException(
$"The endpoint service returned an unexpected response for {VendorText.Strip(uri)} " +
$"(HTTP {(int)response.StatusCode} {response.StatusCode}). Body: {preview}", ex);
        }
    }

    /// <summary>
    /// Returns the raw response after the 503 retry loop; the caller owns it, must dispose it and
    /// must check the status itself.
    /// </summary>
    public Task<HttpResponseMessage> Request<T>(HttpMethod method,
                                                string uri,
                                                T? content) where T : class, new()
    {
        return UnwrapAsync(() => WaitWhileStartingAsync(() =>
        {
            var request = new HttpRequestMessage(method,
                                                 _client.BaseAddress +
                                                 uri)
            {
                Content = new StringContent(
                    JsonSerializer.Serialize(content, WriteOpts),
                    Encoding.UTF8,
                    "application/json")
            };
            return _client.SendAsync(request);
        }));
    }

    public Task<HttpResponseMessage> Request(HttpMethod method, string uri)
    {
        return UnwrapAsync(() => WaitWhileStartingAsync(() => _client.SendAsync(new HttpRequestMessage(method,
            _client.BaseAddress + uri))));
    }

    public Task<HttpResponseMessage> Get(string uri)
    {
        return UnwrapAsync(() => WaitWhileStartingAsync(
            () => _client.GetAsync(_client.BaseAddress + uri)));
    }

    /// <summary>
    /// Same as Get, but through _reportClient with its twelve-minute timeout, for endpoints that
    /// take long to answer.
    /// </summary>
    public Task<HttpResponseMessage> GetLongRunning(string uri)
    {
        return UnwrapAsync(() => WaitWhileStartingAsync(
            () => _reportClient.GetAsync(_reportClient.BaseAddress + uri)));
    }

    /// <summary>
    /// Unlike the other readers, this reports bad JSON as JsonException rather than
    /// ServerUnreachableException and never checks the status. An empty body fails deserialization
    /// and shows as "&lt;empty body&gt;" in the message, and a "null" body becomes a new T.
    /// </summary>
    public Task<T?> Get<T>(string uri) where T : class, new()
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(_client.BaseAddress +
                                         uri));

            var raw = await response.Content.ReadAsStringAsync();
            try
            {
                return JsonSerializer.Deserialize<T>(raw, JsonOpts) ?? new T();
            }
            catch (JsonException ex)
            {
                var snippet = string.IsNullOrEmpty(raw)
                    ? "<empty body>"
                    : raw.Length > 200 ? raw[..200] + "…" : raw;
                throw new JsonException(
                    $"GET {uri} → HTTP {(int)response.StatusCode} {response.StatusCode}. " +
                    $"Body: {snippet}", ex);
            }
        });
    }

    /// <summary>
    /// Fetches the metadata from JsonOpts, so parsing through it keeps JsonOpts' lenient settings
    /// and converters; the cast holds because GetTypeInfo(typeof(T)) returns metadata for T.
    /// </summary>
    private static JsonTypeInfo<T> TypeInfo<T>()
        => (JsonTypeInfo<T>)JsonOpts.GetTypeInfo(typeof(T));

    /// <summary>
    /// Main typed GET path: headers-only completion lets ReadJsonAsync stream the body,
    /// EnsureSuccess throws on any non-2xx status first, and parse or connection failures become
    /// ServerUnreachableException. Returns null only when the body is JSON "null".
    /// </summary>
    private Task<T?> GetJsonAsync<T>(string uri, JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken) where T : class
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(
                                         _client.BaseAddress + uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                                 .ConfigureAwait(false);
            EnsureSuccess(response, "GET", uri);
            return await ReadJsonAsync(response, typeInfo, uri, cancellationToken).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// The thrown HttpRequestException has no inner exception, so UnwrapAsync leaves it as is and
    /// callers can read its StatusCode.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response, string method, string uri)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        throw new HttpRequestException(
            $"{method} {VendorText.Strip(uri)} → HTTP {(int)response.StatusCode} {response.StatusCode}.",
            null, response.StatusCode);
    }

    /// <summary>
    /// Parses straight from the response stream. Bad JSON and an IOException from the pipe closing
    /// mid-body are both reported as ServerUnreachableException naming the endpoint; cancellation
    /// is not caught and propagates.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(HttpResponseMessage response, JsonTypeInfo<T> typeInfo, string uri, CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return await JsonSerializer.DeserializeAsync(stream, typeInfo, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException ex)
        {
            throw new ServerUnreachableException(
                $"The endpoint service returned an unexpected response for {VendorText.Strip(uri)} " +
$"(HTTP {(int)response.StatusCode} {response.StatusCode}). It may be starting up or be an older version.", ex);
        }
        catch (IOException ex)
        {
            throw new ServerUnreachableException(
                $"The connection to the server service closed while it sent {VendorText.Strip(uri)}. Try again.", ex);
        }
    }

    public async Task<List<InsightData>> GetInsightLogsAsync(CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync("Insight/GetInsightLogs", TypeInfo<List<InsightData>>(), cancellationToken)
                   .ConfigureAwait(false) ??
               new List<InsightData>();
    }

    public async Task<List<ThreatDetails>> GetInsightThreatsAsync(int clientId,
                                                                  CancellationToken cancellationToken =
                                                                      default)
    {
        return await GetJsonAsync(
                        $"Insight/GetInsightThreatDetails?clientId={clientId}",
                        TypeInfo<List<ThreatDetails>>(),
                        cancellationToken)
                   .ConfigureAwait(false) ??
               new List<ThreatDetails>();
    }

    /// <summary>
    /// Yields one string for each snapshot event and reconnects until cancelled. The reconnect
    /// delay starts at 1 s and doubles after each wait (1, 2, 4, 8, 16, then 30, 30…), returning to
    /// 1 s after every successful open. connectionChanged gets true when a stream opens and false
    /// when it ends without cancellation.
    /// </summary>
    public async IAsyncEnumerable<string> EventsStreamAsync(
        Action<bool>? connectionChanged = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var backoff = EventsMinBackoff;
        while (!cancellationToken.IsCancellationRequested)
        {
            // Null covers a refused, failed or unreachable connection; none of these end the
            // enumeration, they only lead to a backoff wait.
            var sse = await TryOpenEventsAsync(cancellationToken).ConfigureAwait(false);
            if (sse is null)
            {
                if (!await DelayAsync(backoff, cancellationToken).ConfigureAwait(false))
                {
                    yield break;
                }

                backoff = Next(backoff);
                continue;
            }

            backoff = EventsMinBackoff;
            connectionChanged?.Invoke(true);
            // The read is inside its own try/catch because C# does not allow yield return inside a
            // try that has a catch clause; this outer try has only a finally, which also runs when
            // the consumer stops enumerating early.
            try
            {
                while (true)
                {
                    SseStream.Next next;
                    try
                    {
                        next = await sse.ReadSnapshotEventAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or IOException or HttpRequestException
                                                         or ObjectDisposedException)
                    {
                        // These exceptions end the whole enumeration rather than reconnecting, and
                        // connectionChanged(false) is not raised on this path.
                        yield break;
                    }

                    if (next.Ended)
                    {
                        break;
                    }

                    // Only non-null versions are passed on to the consumer.
                    if (next.Version is null)
                    {
                        continue;
                    }

                    yield return next.Version;
                }
            }
            finally
            {
                sse.Dispose();
            }

            if (cancellationToken.IsCancellationRequested)
            {
                yield break;
            }

            connectionChanged?.Invoke(false);

            // Even after a successful session the next attempt waits the current backoff, 1 s
            // right after a reset, and the backoff then doubles.
            if (!await DelayAsync(backoff, cancellationToken).ConfigureAwait(false))
            {
                yield break;
            }

            backoff = Next(backoff);
        }
    }

    /// <summary>
    /// Doubles the delay but caps it at EventsMaxBackoff, e.g. 16 s gives 30 s rather than 32 s,
    /// and 30 s stays 30 s.
    /// </summary>
    private static TimeSpan Next(TimeSpan backoff)
    {
        return TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, EventsMaxBackoff.Ticks));
    }

    /// <summary>
    /// Returns false instead of throwing when cancelled, so the iterator can end with yield break.
    /// </summary>
    private static async Task<bool> DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens GET Gui/Events as a text/event-stream, returning as soon as headers arrive. A
    /// non-success status or any of the listed connection exceptions gives null, disposing the
    /// response first. On success the response is handed to SseStream, which disposes it; the
    /// request itself is disposed here once sent.
    /// </summary>
    private async Task<SseStream?> TryOpenEventsAsync(CancellationToken cancellationToken)
    {
        HttpResponseMessage? response = null;
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get, _eventsClient.Value.BaseAddress + "Gui/Events");
            request.Headers.Accept.ParseAdd("text/event-stream");
            response = await _eventsClient.Value.SendAsync(
                           request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                       .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                return null;
            }

            var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            return new SseStream(response, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or ServerUnreachableException
                                             or OperationCanceledException
                                             or UnauthorizedAccessException)
        {
            response?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Holds an open SSE response and parses its lines into events; disposing it closes the reader
    /// and the response.
    /// </summary>
    private sealed class SseStream : IDisposable
    {
        private readonly HttpResponseMessage _response;

        private readonly StreamReader _reader;

        public SseStream(HttpResponseMessage response, Stream body)
        {
            _response = response;
            _reader = new StreamReader(body, Encoding.UTF8);
        }

        /// <summary>
        /// Reads lines until a complete "snapshot" event is seen and returns its version, or
        /// returns Ended when the stream ends, times out or fails. Event name and data build up
        /// until a blank line; events of other types are discarded. The stale timer is reset for
        /// every line, so comment keep-alives alone keep the stream alive.
        /// </summary>
        public async Task<Next> ReadSnapshotEventAsync(CancellationToken cancellationToken)
        {
            string? eventName = null;
            StringBuilder? data = null;
            while (true)
            {
                string? line;
                // The linked source cancels either on the caller's token or after 60 s with no
                // line, and is disposed after each read so its timer does not outlive it.
                using (var stale = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    stale.CancelAfter(EventsStaleAfter);
                    try
                    {
                        line = await _reader.ReadLineAsync(stale.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException or IOException or HttpRequestException
                                                         or ObjectDisposedException)
                    {
                        return new Next(true, null);
                    }
                }

                if (line is null)
                {
                    return new Next(true, null);
                }

                if (line.Length == 0)
                {
                    // A blank line dispatches the event; an event without an "event" field counts
                    // as "message", so only events explicitly named snapshot are returned.
                    if (data is not null && (eventName ?? "message") == "snapshot")
                    {
                        return new Next(false, ParseVersion(data.ToString()));
                    }

                    eventName = null;
                    data = null;
                    continue;
                }

                // Lines starting with ':' are SSE comments and are skipped.
                if (line[0] == ':')
                {
                    continue;
                }

                // Splits at the first colon: "data: x" gives field "data" and value "x" after one
                // leading space is removed; a line without a colon is a field name with an empty
                // value. Fields other than event and data are ignored.
                var colon = line.IndexOf(':');
                var field = colon < 0 ? line : line[..colon];
                var value = colon < 0 ? string.Empty : line[(colon + 1)..];
                if (value.StartsWith(' '))

                {
                    value = value[1..];
                }

                switch (field)
                {
                    case "event":
                        eventName = value;
                        break;
                    case "data":
                        // Repeated data lines are joined with '\n', as SSE requires, before
                        // parsing.
                        data = data is null ? new StringBuilder(value) : data.Append('\n').Append(value);
                        break;
                }
            }
        }

        /// <summary>
        /// Deserializes the data as a snapshot event; a missing Version or a JSON "null" gives an
        /// empty string. Data that is not valid JSON is used trimmed as the version, e.g. "abc "
        /// gives "abc".
        /// </summary>
        private static string? ParseVersion(string data)
        {
            try
            {
                return JsonSerializer.Deserialize<GuiSnapshotEvent>(data, TypeInfo<GuiSnapshotEvent>())
                                     ?.Version ?? string.Empty;
            }
            catch (JsonException)
            {
                return data.Trim();
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
            _response.Dispose();
        }

        /// <summary>
        /// Ended true means the stream is finished and Version is null; otherwise Version carries
        /// the snapshot version.
        /// </summary>
        public readonly record struct Next(bool Ended, string? Version);
    }

    /// <summary>
    /// Reads the credentials document and returns only its subscription part; when the body is JSON
    /// "null" the result is null.
    /// </summary>
    public async Task<Models.Tools.UtmSubscription> GetFirewallSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        var credential = await GetJsonAsync("StartupGui/GetCredentials", TypeInfo<Models.Tools.CredentialOptions>(), cancellationToken)
                               .ConfigureAwait(false);
        return credential?.UtmSubscription;
    }

    public Task<global::Guardian.Clients.GuardianServerService.Models.Utm.Utm.UtmResponse> GetFirewallDashboardAsync(
        CancellationToken cancellationToken = default)
        => GetJsonAsync("Utm/GetDashboardData", TypeInfo<global::Guardian.Clients.GuardianServerService.Models.Utm.Utm.UtmResponse>(), cancellationToken);

    /// <summary>
    /// Conditional GET of the snapshot. The caller's ETag goes in If-None-Match unvalidated, so its
    /// quoting is kept as given. A 304 returns a null snapshot together with the same ETag, so the
    /// caller keeps its cached copy. The fetch time is traced with the status.
    /// </summary>
    public Task<(GuiSnapshot? Snapshot, string? ETag)> GetSnapshotAsync(string? etag,
                                                                         CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            var started = Stopwatch.GetTimestamp();
            using var response = await WaitWhileStartingAsync(
                                     () =>
            {
                var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    _client.BaseAddress + "Gui/Snapshot");
                if (!string.IsNullOrEmpty(etag))
                {
                    request.Headers.TryAddWithoutValidation("If-None-Match", etag);
                }

                return _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            })
                                 .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                TraceFetch(started, "304");
                return (null, etag);
            }

            EnsureSuccess(response, "GET", "Gui/Snapshot");
            var snapshot = await ReadJsonAsync(
                               response,
                               TypeInfo<GuiSnapshot>(),
                               "Gui/Snapshot",
                               cancellationToken)
                           .ConfigureAwait(false);
            TraceFetch(started, "200");

            // Prefer the response ETag; fall back to the document's own version.
            var tag = ReadETag(response) ??
                      (snapshot?.Version is { Length: > 0 } version ? "\"" + version + "\"" : null);
            return (snapshot, tag);
        });
    }

    /// <summary>
    /// Does nothing unless tracing is enabled; otherwise records the elapsed milliseconds since
    /// started, rounded to whole numbers, with the status label.
    /// </summary>
    private static void TraceFetch(long started, string status)
    {
        if (!PerfTrace.Enabled)
        {
            return;
        }

        var ms = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        PerfTrace.Mark("snapshot-fetch", $"{ms:0} {status}");
    }

    /// <summary>
    /// Uses the typed ETag header when it parsed; otherwise falls back to the first raw value of
    /// the header, and null when there is none.
    /// </summary>
    private static string? ReadETag(HttpResponseMessage response)
    {
        var value = response.Headers.ETag;
        if (value is not null)
        {
            return value.ToString();
        }

        return response.Headers.TryGetValues("ETag", out var raw)
            ? raw.FirstOrDefault()
            : null;
    }

    /// <summary>
    /// kind is URI-escaped; the defaults give "Gui/Detections?days=30&amp;kind=all&amp;limit=200".
    /// </summary>
    public async Task<List<GuiDetection>> GetDetectionsAsync(int days = 30,
                                                             string kind = "all",
                                                             int limit = 200,
                                                             CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync(
                        $"Gui/Detections?days={days}&kind={Uri.EscapeDataString(kind)}&limit={limit}",
                        TypeInfo<List<GuiDetection>>(),
                        cancellationToken)
                   .ConfigureAwait(false) ??
               new List<GuiDetection>();
    }

    public async Task<List<GuiAcknowledgement>> GetAcknowledgementsAsync(int days = 30,
                                                                         CancellationToken cancellationToken =
                                                                             default)
    {
        return await GetJsonAsync(
                        $"Gui/Acknowledgements?days={days}",
                        TypeInfo<List<GuiAcknowledgement>>(),
                        cancellationToken)
                   .ConfigureAwait(false) ??
               new List<GuiAcknowledgement>();
    }

    public async Task<List<GuiComputer>> GetComputersAsync(CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync("Gui/Computers", TypeInfo<List<GuiComputer>>(), cancellationToken)
                   .ConfigureAwait(false) ??
               new List<GuiComputer>();
    }

    /// <summary>
    /// Returns null only when the body is JSON "null"; HTTP errors throw.
    /// </summary>
    public Task<GuiComputerFacts?> GetComputerFactsAsync(string computerId, CancellationToken cancellationToken = default)
    {
        return GetJsonAsync($"Gui/Computers/{Uri.EscapeDataString(computerId)}/Facts", TypeInfo<GuiComputerFacts>(),
            cancellationToken);
    }

    /// <summary>
    /// Maps the reply status to a result without throwing on HTTP errors: 404 gives NotFound, 409
    /// NotSupported, any 2xx Accepted, and every other status Refused, including a 503 that
    /// outlasted the readiness wait.
    /// </summary>
    public Task<GuiActionResult> PostComputerActionAsync(string computerId,
                                                         string action,
                                                         CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            var uri = $"Gui/Computers/{Uri.EscapeDataString(computerId)}/Actions/{Uri.EscapeDataString(action)}";
            using var response = await WaitWhileStartingAsync(
                                     () => _client.SendAsync(
                                         new HttpRequestMessage(
                                             HttpMethod.Post,
                                             _client.BaseAddress + uri),
                                         cancellationToken))
                                 .ConfigureAwait(false);
            return response.StatusCode switch
            {
                HttpStatusCode.NotFound => GuiActionResult.NotFound,
                HttpStatusCode.Conflict => GuiActionResult.NotSupported,
                _ when response.IsSuccessStatusCode => GuiActionResult.Accepted,
                _ => GuiActionResult.Refused
            };
        });
    }

    public Task<GuiRmmDiagnostics?> GetRmmDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        return GetJsonAsync("Gui/Diagnostics/Rmm", TypeInfo<GuiRmmDiagnostics>(), cancellationToken);
    }

    public async Task<NetworkScanViewModelResponse> GetNetworkScanViewAsync(CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync("NetworkScan/GetNetworkScanView", TypeInfo<NetworkScanViewModelResponse>(), cancellationToken)
                   .ConfigureAwait(false) ??
               new NetworkScanViewModelResponse();
    }

    public async Task<NetworkScanStateResponse> GetNetworkScanStateAsync(CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync("NetworkScan/GetNetworkScanState", TypeInfo<NetworkScanStateResponse>(), cancellationToken)
                   .ConfigureAwait(false) ??
               new NetworkScanStateResponse();
    }

    public Task StartNetworkScanAsync(CancellationToken cancellationToken = default)
    {
        return PostNetworkDiscoveryAsync("NetworkScan/PostNetworkScan", null, cancellationToken);
    }

    /// <summary>
    /// A 400 reply yields null instead of an exception; other non-success statuses throw via
    /// EnsureSuccess.
    /// </summary>
    public Task<global::Guardian.Models.NetworkDiscovery.ClientInfo?> GetNetworkDeviceAsync(
        string hostOrMac, CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            var uri = "ClientInfo/GetClientInfoByHostOrMac?HostOrMac=" + Uri.EscapeDataString(hostOrMac);
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(
                                         _client.BaseAddress + uri,
                                         HttpCompletionOption.ResponseHeadersRead,
                                         cancellationToken))
                                 .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                return null;
            }

            EnsureSuccess(response, "GET", uri);
            return await ReadJsonAsync(
                               response,
                               TypeInfo<global::Guardian.Models.NetworkDiscovery.ClientInfo>(),
                               uri,
                               cancellationToken)
                           .ConfigureAwait(false);
        });
    }

    public Task UpdateNetworkDeviceAsync(
        global::Guardian.Models.NetworkDiscovery.ClientInfo device,
        CancellationToken cancellationToken = default)
    {
        // The device is serialized once here, so every 503 retry sends the same JSON string.
        return PostNetworkDiscoveryAsync(
            "ClientInfo/UpdateClientInfo",
            JsonSerializer.Serialize(device, WriteOpts),
            cancellationToken);
    }

    /// <summary>
    /// Returns false on 400, true on success, and throws on any other failure status.
    /// </summary>
    public Task<bool> SendDeviceReportAsync(CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.SendAsync(
                                         new HttpRequestMessage(
                                             HttpMethod.Post,
                                             _client.BaseAddress + "ClientInfo/PostClientInfo"),
                                         cancellationToken))
                                 .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                return false;
            }

            EnsureSuccess(response, "POST", "ClientInfo/PostClientInfo");
            return true;
        });
    }

    /// <summary>
    /// Shared POST helper: a null json sends no body at all; any non-success status throws.
    /// </summary>
    private Task PostNetworkDiscoveryAsync(string uri, string? json, CancellationToken cancellationToken)
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, _client.BaseAddress + uri);
                    if (json is not null)
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }

                    return _client.SendAsync(request, cancellationToken);
                })
                                 .ConfigureAwait(false);
            EnsureSuccess(response, "POST", uri);
            return true;
        });
    }

    /// <summary>
    /// sync is passed as the refresh query value, written in lowercase.
    /// </summary>
    public async Task<List<NewsItem>> GetNewsAsync(bool sync, CancellationToken cancellationToken = default)
    {
        return await GetJsonAsync($"News/GetEmergencyCyberNews?refresh={(sync ? "true" : "false")}",
                            TypeInfo<List<NewsItem>>(), cancellationToken)
                   .ConfigureAwait(false) ?? new List<NewsItem>();
    }

    /// <summary>
    /// Marks the news as read with a GET request and throws on a non-success status.
    /// </summary>
    public Task MarkNewsReadAsync(CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(
                                         _client.BaseAddress + "News/MarkExistingNewsAsRead",
                                         cancellationToken))
                                 .ConfigureAwait(false);
            EnsureSuccess(response, "GET", "News/MarkExistingNewsAsRead");
            return true;
        });
    }

    /// <summary>
    /// The body must parse as an int; a failure is reported as ServerUnreachableException by
    /// ReadJsonAsync.
    /// </summary>
    public Task<int> GetUnreadNewsCountAsync(CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(
                                         _client.BaseAddress + "News/GetUnreadNewsCount",
                                         HttpCompletionOption.ResponseHeadersRead,
                                         cancellationToken))
                                 .ConfigureAwait(false);
            EnsureSuccess(response, "GET", "News/GetUnreadNewsCount");
            return await ReadJsonAsync(
                               response,
                               TypeInfo<int>(),
                               "News/GetUnreadNewsCount",
                               cancellationToken)
                           .ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Only the Tasks list of the view is returned, or an empty list when the view or its list is
    /// null.
    /// </summary>
    public async Task<List<Models.Tasks.TaskInformation>> GetTasksAsync(
        CancellationToken cancellationToken = default)
    {
        var view = await GetJsonAsync(
                                 "TaskManager/GetTaskManagerView",
                                 TypeInfo<Models.Tasks.TasksViewModelResponse>(),
                                 cancellationToken)
                             .ConfigureAwait(false);
        return view?.Tasks ?? new List<Models.Tasks.TaskInformation>();
    }

    public Task<bool> StartTaskAsync(Models.Tasks.TaskEnum task, CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            // The enum is sent as its integer value, and the result reflects only whether the
            // status was 2xx.
            var uri = $"TaskManager/PostStartTask?Task={(int)task}";
            using var response = await WaitWhileStartingAsync(
                                     () => _client.SendAsync(
                                         new HttpRequestMessage(
                                             HttpMethod.Post,
                                             _client.BaseAddress + uri),
                                         cancellationToken))
                                 .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        });
    }

    /// <summary>
    /// The body may be a bare or JSON-quoted string: "\"abc\"\n" trims to "\"abc\"" and then to
    /// abc.
    /// </summary>
    public Task<string> GetServiceVersionAsync(CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(
                                         _client.BaseAddress + "StartupGui/GetVersion",
                                         cancellationToken))
                                 .ConfigureAwait(false);
            EnsureSuccess(response, "GET", "StartupGui/GetVersion");
            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return raw.Trim().Trim('"');
        });
    }

    /// <summary>
    /// Returns the status code itself rather than throwing, so callers can tell, for example, 401
    /// from 200.
    /// </summary>
    public Task<HttpStatusCode> CheckPortalSignInAsync(CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(
                                         _client.BaseAddress + "StartupGui/CheckCredentials",
                                         cancellationToken))
                                 .ConfigureAwait(false);
            return response.StatusCode;
        });
    }

    /// <summary>
    /// Reads the same endpoint as GetNetworkScanViewAsync but through a different model, keeping
    /// only its client list.
    /// </summary>
    public async Task<List<Models.Tools.ToolsClientInfo>> GetClientInfosAsync(CancellationToken cancellationToken = default)
    {
        var view = await GetJsonAsync("NetworkScan/GetNetworkScanView",
                                      TypeInfo<Models.Tools.ToolsNetworkView>(),
                                      cancellationToken).ConfigureAwait(false);
        return view?.NetworkScanClients ?? new List<Models.Tools.ToolsClientInfo>();
    }

    public Task<bool> TriggerLogCollectionAsync(string hostName, CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            var uri = "Logcollector/TriggerClient?hostName=" + Uri.EscapeDataString(hostName);
            using var response = await WaitWhileStartingAsync(
                                     () => _client.SendAsync(
                                         new HttpRequestMessage(
                                             HttpMethod.Post,
                                             _client.BaseAddress + uri),
                                         cancellationToken))
                                 .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        });
    }

    public async Task<List<Modals.RangesToScan.Models.IpRange>> GetFoundRangesAsync(
        CancellationToken cancellationToken = default)
    {
        var ranges = await GetJsonAsync(
                                 "NetworkScan/GetFoundedRanges",
                                 TypeInfo<List<Modals.RangesToScan.Models.IpRange>>(),
                                 cancellationToken)
                             .ConfigureAwait(false);
        return ranges ?? new List<Modals.RangesToScan.Models.IpRange>();
    }

    public async Task<List<Modals.RangesToScan.Models.IpRange>> GetCustomRangesAsync(
        CancellationToken cancellationToken = default)
    {
        var ranges = await GetJsonAsync(
                                 "NetworkScan/GetCustomRanges",
                                 TypeInfo<List<Modals.RangesToScan.Models.IpRange>>(),
                                 cancellationToken)
                             .ConfigureAwait(false);
        return ranges ?? new List<Modals.RangesToScan.Models.IpRange>();
    }

    public Task SaveCustomRangesAsync(IReadOnlyList<Modals.RangesToScan.Models.IpRange> ranges,
                                      CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            // The ranges are copied into a List and serialized once, outside the retry lambda, so
            // retries resend the same body.
            var body = JsonSerializer.Serialize(new List<Modals.RangesToScan.Models.IpRange>(ranges), WriteOpts);
            using var response = await WaitWhileStartingAsync(
                                     () =>
            {
                var request = new HttpRequestMessage(
                                  HttpMethod.Post,
                                  _client.BaseAddress + "NetworkScan/PostAddCustomRanges")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                return _client.SendAsync(request, cancellationToken);
            })
                                .ConfigureAwait(false);
            EnsureSuccess(response, "POST", "NetworkScan/PostAddCustomRanges");
            return true;
        });
    }

    public async Task<Modals.ConnectionTest.ViewModel.TestResult> PingAsync(string host, CancellationToken cancellationToken = default)
    {
        var result = await GetJsonAsync("Tools/PingTest?host=" + Uri.EscapeDataString(host),
                                        TypeInfo<Modals.ConnectionTest.ViewModel.TestResult>(), cancellationToken)
                             .ConfigureAwait(false);
        return result ?? new Modals.ConnectionTest.ViewModel.TestResult();
    }

    public async Task<Modals.ConnectionTest.ViewModel.TestResult> TraceRouteHopAsync(string host, int timeout, int bufferSize, int ttl,
        bool fragment, CancellationToken cancellationToken = default)
    {
        // host is escaped while the numbers go in as they are; fragment is formatted by
        // bool.ToString, giving "True" or "False".
        var uri = $"Tools/TraceRouteTest?host={Uri.EscapeDataString(host)}&timeout={timeout}&buffersize={bufferSize}&ttl={ttl}&fragment={fragment}";
        var result = await GetJsonAsync(uri, TypeInfo<Modals.ConnectionTest.ViewModel.TestResult>(), cancellationToken)
                           .ConfigureAwait(false);
        return result ?? new Modals.ConnectionTest.ViewModel.TestResult();
    }

    public Task<global::Guardian.Clients.GuardianServerService.Downloads.DownloadResponse> GetUpdateViewAsync(
        CancellationToken cancellationToken = default)
    {
        return GetUpdatesJsonAsync("EsetUpdates/GetUpdateView",
                                   TypeInfo<global::Guardian.Clients.GuardianServerService.Downloads.DownloadResponse>(), cancellationToken);
    }

    public Task<global::Guardian.Clients.GuardianServerService.Downloads.DownloadStateResponse> GetDownloadStateAsync(
        CancellationToken cancellationToken = default)
    {
        return GetUpdatesJsonAsync("EsetUpdates/GetDownloadState",
                                   TypeInfo<global::Guardian.Clients.GuardianServerService.Downloads.DownloadStateResponse>(),
                                   cancellationToken);
    }

    public Task<global::Guardian.Models.Updates.UpdateEmailView> GetEmailUpdateViewAsync(
        CancellationToken cancellationToken = default)
    {
        return GetUpdatesJsonAsync("EsetUpdates/GetEmailUpdateView",
                                   TypeInfo<global::Guardian.Models.Updates.UpdateEmailView>(),
                                   cancellationToken);
    }

    public Task<bool> StartUpdateAsync(bool allowOver20Mb, CancellationToken cancellationToken = default)
    {
        return UnwrapAsync(async () =>
        {
            // The flag is written in lowercase by hand, unlike the fragment flag in
            // TraceRouteHopAsync.
            var uri = "EsetUpdates/PostLatestDownloads?allowBiggerThen20Mb=" + (allowOver20Mb ? "true" : "false");
            using var response = await WaitWhileStartingAsync(
                                     () => _client.SendAsync(
                                         new HttpRequestMessage(
                                             HttpMethod.Post,
                                             _client.BaseAddress + uri),
                                         cancellationToken))
                                 .ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        });
    }

    /// <summary>
    /// Same as GetJsonAsync except that 204 No Content returns null without reading the body.
    /// </summary>
    private Task<T?> GetUpdatesJsonAsync<T>(string uri, JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken) where T : class
    {
        return UnwrapAsync(async () =>
        {
            using var response = await WaitWhileStartingAsync(
                                     () => _client.GetAsync(
                                         _client.BaseAddress + uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                                 .ConfigureAwait(false);
            EnsureSuccess(response, "GET", uri);
            return response.StatusCode == HttpStatusCode.NoContent
                ? default
                : await ReadJsonAsync(response, typeInfo, uri, cancellationToken).ConfigureAwait(false);
        });
    }
}
