using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Timing;
using Patch.Management.EFCore.Backup;
using Patch.Management.Server.Auth;
using Patch.Management.Server.Timing;

namespace Patch.Management.Server.Backup;

/// <summary>Enforces backup device authentication on every route that carries
/// <see cref="BackupRouteAttribute"/>.
///
/// <para>A pre-auth route relies on the verified LAN signature and only spends its nonce. A device
/// route is signed under <c>PM-BKP-HMAC-SHA256</c> with the request's LAN timestamp and nonce
/// reused. What is left here is what needs the device row: look it up, derive its session keys,
/// verify the device signature, and check the nonce again against the per-device bucket.</para>
///
/// <para>On success the middleware unseals a sealed request body in place, publishes an
/// <see cref="IBackupCaller"/>, and seals the buffered response under the same nonce.</para>
///
/// <para>State: the derived key pair is cached per device with its <c>key_thumbprint</c> in the
/// cache key, so a recreate misses the cache and re-derives — the cache cannot serve a key for a
/// row it no longer matches. <c>TouchAsync</c> is throttled per device, so <c>last_seen_at</c> is
/// not written on every request.</para></summary>
public sealed class BackupDeviceAuthMiddleware : IMiddleware
{
    /// <summary>Memory ceiling for the derived-key cache: a fuzz of distinct Device-Ids cannot grow it
    /// past this. Normal use is one entry per device, so the bound is invisible in production; on
    /// reaching it the cache is dropped wholesale (a re-derivation, never a stale serve).</summary>
    private const int MaxCachedKeys = 4096;

    private readonly BackupDbReadyState _ready;
    private readonly IBackupDeviceRepository _devices;
    private readonly BackupServerIdentity _identity;
    private readonly BackupNonceCache _nonces;
    private readonly ICapabilityProvider _capabilities;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupDeviceAuthMiddleware> _logger;
    private readonly BackupIngestLimiter? _ingest;
    private readonly ConcurrentDictionary<string, BackupLanKeys> _keys = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastSeenWritten = new();

    public BackupDeviceAuthMiddleware(BackupDbReadyState ready, IBackupDeviceRepository devices,
        BackupServerIdentity identity, BackupNonceCache nonces, ICapabilityProvider capabilities,
        TimeProvider time, ILogger<BackupDeviceAuthMiddleware> logger,
        BackupIngestLimiter? ingest = null)
    {
        _ingest = ingest;
        _ready = ready ?? throw new ArgumentNullException(nameof(ready));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _nonces = nonces ?? throw new ArgumentNullException(nameof(nonces));
        _capabilities = capabilities ?? throw new ArgumentNullException(nameof(capabilities));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // The attribute, not an HTTP method, marks the backup surface.
        BackupRouteAttribute? route = context.GetEndpoint()?.Metadata.GetMetadata<BackupRouteAttribute>();
        if (route is null)
        {
            await next(context);
            return;
        }

        // Every backup response carries the capabilities header, failure responses too.
        context.Response.Headers["AlbetroPmCapabilities"] =
            PmBackendRouting.LanCapabilitiesHeader(_capabilities.HeaderValue, true);

        ILanVerifiedRequest? lan = context.Features.Get<ILanVerifiedRequest>();
        // NonceDeferred means the LAN layer left the nonce unspent, so this middleware spends it
        // exactly once in the proper bucket.
        if (lan is null || !lan.NonceDeferred)
        {
            // LanAuthMiddleware runs first, so a backup route reached without its verified signature
            // is a wiring bug: logged and refused.
            _logger.LogError("Backup route {Path} reached without a verified LAN signature; refused",
                context.Request.Path.Value);
            await PlainAsync(context, StatusCodes.Status401Unauthorized, "lan_auth_required");
            return;
        }

        // While the backup database is not ready the backup verbs pause: 503 with a jittered Retry-After.
        if (!_ready.IsReady)
        {
            // The jitter spreads retries, so waiting devices do not all come back in the same
            // second.
            context.Response.Headers.RetryAfter = RetryAfterSeconds(
                Jitter.Between(ServerTimings.BackupUnavailableRetryMin, ServerTimings.BackupUnavailableRetryMax));
            await PlainAsync(context, StatusCodes.Status503ServiceUnavailable, "backup_unavailable");
            return;
        }

        DateTimeOffset now = _time.GetUtcNow();
        if (route.Kind == BackupAuthKind.SiteOnly)
        {
            // Bootstrap: the LAN signature is the authentication here, so only its nonce is spent,
            // in the pre-auth bucket of its key.
            if (await NonceAcceptedAsync(context, BackupNonceCache.PreAuthBucket(lan.Kid), lan.Nonce, now))
                await next(context);
            return;
        }

        await DeviceAsync(context, next, lan, now);
    }

    private async Task DeviceAsync(HttpContext context, RequestDelegate next,
        ILanVerifiedRequest lan, DateTimeOffset now)
    {
        // The backup auth header names the device and carries its signature; a missing or malformed
        // header, or a bad request target, is refused before any lookup.
        string authHeader = context.Request.Headers["X-PM-Backup-Auth"].ToString();
        if (string.IsNullOrEmpty(authHeader))
        {
            await PlainAsync(context, StatusCodes.Status401Unauthorized, "bkp_auth_required");
            return;
        }

        string method = context.Request.Method;
        string path = LanAuthMiddleware.RequestTarget(context);
        // A header with the wrong scheme, or a target that fails the check, gets the same reply as
        // a bad signature, so the reason is not revealed.
        if (!BackupCrypto.TryParseAuthHeader(authHeader, "PM-BKP-HMAC-SHA256", out string deviceId,
                out string signature)
            || !BackupCrypto.IsRequestTarget(path))
        {
            await PlainAsync(context, StatusCodes.Status401Unauthorized, "bkp_invalid_signature");
            return;
        }

        // An unknown device and a pending enrolment past its lifetime are refused alike.
        BackupDeviceRecord? row = await _devices.FindAsync(Guid.ParseExact(deviceId, "D"), context.RequestAborted);
        // The pending age is measured from enrolled_at, which is read as UTC. With a one-hour
        // lifetime, a row enrolled at 10:00 is refused as unknown from just after 11:00.
        if (row is null || (row.status == "pending"
            && now - new DateTimeOffset(DateTime.SpecifyKind(row.enrolled_at, DateTimeKind.Utc))
                > ServerTimings.BackupPendingLifetime))
        {
            await PlainAsync(context, StatusCodes.Status401Unauthorized, "bkp_unknown_device");
            return;
        }

        BackupLanKeys? keys = Keys(row, deviceId);
        if (keys is null)
        {
            await PlainAsync(context, StatusCodes.Status503ServiceUnavailable, "backup_unavailable");
            return;
        }

        var codec = new BackupLanCodec(deviceId, keys);
        // The device signature reuses the LAN timestamp, nonce and body hash, so it covers the
        // same request the LAN layer already verified.
        if (!codec.VerifyRequest(method, path, lan.Timestamp, lan.Nonce, lan.BodyHash, signature))
        {
            _logger.LogWarning("Backup request {Method} {Path} for device {DeviceId}: the device "
                + "signature does not verify", method, context.Request.Path.Value, row.device_id);
            await PlainAsync(context, StatusCodes.Status401Unauthorized, "bkp_invalid_signature");
            return;
        }

        // A failed request must not leave a nonce behind, so the nonce is spent only once the
        // signature verifies.
        if (!await NonceAcceptedAsync(context, BackupNonceCache.DeviceBucket(deviceId), lan.Nonce, now))
            return;

        // A revoked device is told so explicitly; any other status that is not active is still pending.
        if (row.status == "revoked")
        {
            await PlainAsync(context, StatusCodes.Status401Unauthorized, "bkp_device_revoked");
            return;
        }
        if (row.status != "active")
        {
            await PlainAsync(context, StatusCodes.Status403Forbidden, "bkp_device_pending");
            return;
        }

        // The touch runs before the ingest check, so a device refused as busy is still recorded as
        // seen.
        await TouchAsync(row.device_id, now, context);

        // The limiter slot is taken before the body is read, so a second upload from a busy device
        // is refused without buffering its body. A refused body is left unread and answered with
        // 429 and Retry-After.
        bool busy = false;
        if (_ingest is not null && context.GetEndpoint()?.Metadata
            .GetMetadata<BackupIngestAttribute>() is not null)
        {
            // A null slot means the device already holds an upload; the refusal is still sealed
            // and signed below like any other response.
            IDisposable? slot = _ingest.TryEnter(row.device_id);
            if (slot is null)
            {
                busy = true;
            }
            else
            {
                // Released once the response has been written, not at next's return.
                context.Response.RegisterForDispose(slot);
                // The slot is also exposed as a feature so the handler can reach it; its disposal
                // stays tied to the response.
                context.Features.Set<BackupIngestSlot>(new BackupIngestSlot(slot));
            }
        }

        // The body is ciphertext (or empty): it is read raw here and handed downstream already opened.
        HttpRequest request = context.Request;
        // A busy device's body is never read, so nothing is buffered for a refused upload.
        var ciphertext = busy ? [] : await ReadBodyAsync(request);

        // The handler's status and body are buffered: a sealed response is a ciphertext plus a
        // response signature over its hash, and neither exists until the body is complete.
        Stream original = context.Response.Body;
        await using var captured = new MemoryStream();
        context.Response.Body = captured;
        try
        {
            byte[] plaintext = [];
            if (busy)
            {
                context.Response.Headers.RetryAfter = RetryAfterSeconds(
                    Jitter.Between(ServerTimings.BackupBusyRetryMin, ServerTimings.BackupBusyRetryMax));
                await WriteJsonAsync(context, StatusCodes.Status429TooManyRequests,
                    BackupJson.Serialize(new BackupError { Error = "busy" }));
            }
            else if (ciphertext.Length == 0
                || codec.TryOpenRequest(method, path, lan.Nonce, ciphertext, out plaintext))
            {
                // An empty body has no seal to check.
                request.Body = new MemoryStream(plaintext, writable: false);
                // Length and type are reset to match the plaintext, so downstream sees a plain
                // JSON request, or no body at all.
                request.ContentLength = plaintext.Length;
                request.ContentType = plaintext.Length == 0 ? null : "application/json";
                // The caller is published only once the body has opened, so the handler never sees
                // a device with a sealed body it could not read.
                context.Features.Set<IBackupCaller>(new BackupCaller(row));
                await next(context);
            }
            else
            {
                // 400, not 401: the device authenticated, only the body did not open.
                await WriteJsonAsync(context, StatusCodes.Status400BadRequest,
                    BackupJson.Serialize(new BackupError { Error = "bkp_seal_invalid" }));
            }
        }
        finally
        {
            // The original stream is restored even if the handler throws, so later middleware and
            // the host never write into the discarded buffer.
            context.Response.Body = original;
        }

        int status = context.Response.StatusCode;
        byte[] responseBody = captured.ToArray();
        // An empty handler body stays empty and unsealed; only a non-empty body is sealed, bound
        // to the status and the request nonce, so the client can tie the response to this exact
        // request.
        byte[] sealed_ = responseBody.Length == 0 ? responseBody : codec.SealResponse(status, lan.Nonce, responseBody);
        if (sealed_.Length != 0)
            context.Response.ContentType = "application/vnd.pm.bkp-sealed";
        // The response signature always covers a hash, even of an empty body, so a 204 or an error
        // with no body is still signed under the same nonce.
        context.Response.Headers["X-PM-Backup-Signature"] = codec.ResponseSignatureHeader(
            status, lan.Nonce, lan.ResponseTimestamp,
            BackupCrypto.Sha256Hex(sealed_));
        // A 204 or 304 must carry no Content-Length, so the sealed length is set only for other
        // statuses.
        if (status != StatusCodes.Status204NoContent && status != StatusCodes.Status304NotModified)
            context.Response.ContentLength = sealed_.Length;

        if (sealed_.Length != 0)
            await original.WriteAsync(sealed_, context.RequestAborted);
    }

    /// <summary>Spends a nonce in its bucket: a replay is refused with <c>bkp_replay</c>, a full
    /// cache with 429 and a Retry-After.</summary>
    private async Task<bool> NonceAcceptedAsync(HttpContext context, string bucket, string nonce, DateTimeOffset now)
    {
        switch (_nonces.TryAdd(bucket, nonce, now))
        {
            case BackupNonceResult.Added:
                return true;
            case BackupNonceResult.Replay:
                await PlainAsync(context, StatusCodes.Status401Unauthorized, "bkp_replay");
                return false;
            default:
                _logger.LogWarning("Backup nonce cache full for {Bucket}; request refused", bucket);
                // The retry hint is a tenth of the nonce lifetime; for a five-minute lifetime that
                // is 30 seconds.
                context.Response.Headers.RetryAfter = RetryAfterSeconds(PmAuthConstants.NonceLifetime / 10d);
                await PlainAsync(context, StatusCodes.Status429TooManyRequests, "rate_limited");
                return false;
        }
    }

    /// <summary>The device's derived session keys, cached per device.</summary>
    private BackupLanKeys? Keys(BackupDeviceRecord device, string deviceId)
    {
        // The thumbprint separates generations: a recreate changes it and misses the cache.
        string slot = deviceId + ":" + device.key_thumbprint;
        if (_keys.TryGetValue(slot, out BackupLanKeys? cached))
            return cached;

        BackupServerKey? server = _identity.Key;
        // Without a server key no device can be verified, so the caller answers 503 rather than
        // 401.
        if (server is null)
            return null;
        if (!server.TryDeriveLanKeys(device.kx_pub, deviceId, out BackupLanKeys? derived))
        {
            _logger.LogError("Backup device {DeviceId}: its stored key does not import", device.device_id);
            return null;
        }
        // The bound is reached only by many distinct Device-Id and thumbprint pairs; clearing
        // everything costs a re-derivation per device, never a wrong key.
        if (_keys.Count >= MaxCachedKeys)
            _keys.Clear();
        // GetOrAdd keeps whichever entry landed first when two requests derive at once; both hold
        // keys for the same thumbprint.
        return _keys.GetOrAdd(slot, derived);
    }

    /// <summary>Records <c>last_seen_at</c> at most once per device per interval: a best-effort
    /// liveness figure, not an identity fact — losing it leaves an older timestamp, never a stale
    /// claim, so the throttle cannot cause an incorrect answer.</summary>
    private async Task TouchAsync(Guid deviceId, DateTimeOffset now, HttpContext context)
    {
        // A device seen within the interval is skipped without a database write.
        if (_lastSeenWritten.TryGetValue(deviceId, out DateTimeOffset last)
            && now - last < ServerTimings.BackupLastSeenWrite)
            return;

        // Recorded before the write: a failed write must not become a write on every request.
        _lastSeenWritten[deviceId] = now;
        try
        {
            await _devices.TouchAsync(deviceId, now.UtcDateTime, context.RequestAborted);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Backup device {DeviceId}: last_seen_at not written ({Message})",
                deviceId, ex.Message);
        }
    }

    private static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        // Rewinding is done only on a seekable stream, so a body buffered by earlier middleware is
        // read from its start.
        if (request.Body.CanSeek)
            request.Body.Position = 0;
        using var copy = new MemoryStream();
        await request.Body.CopyToAsync(copy, request.HttpContext.RequestAborted);
        return copy.ToArray();
    }

    /// <summary>Refuses a backup route with a protocol constant and nothing else.</summary>
    internal static Task PlainAsync(HttpContext context, int status, string error)
        => WriteJsonAsync(context, status, BackupJson.Serialize(new BackupError { Error = error }));

    private static async Task WriteJsonAsync(HttpContext context, int status, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength = body.Length;
        await context.Response.Body.WriteAsync(body, context.RequestAborted);
    }

    private static string RetryAfterSeconds(TimeSpan value)
        => ((long)Math.Max(1, Math.Ceiling(value.TotalSeconds))).ToString(CultureInfo.InvariantCulture);
}
