/*
 * Serves three endpoints of the backup service and a helper that turns their results into raw HTTP
 * responses. Hello reports the server key id and enrollment state. Enroll parses a JSON body,
 * hands it to the enrollment service and maps each outcome to a status code and error code. Me
 * returns a calling device's holds, quota, limits and cloud replication state, using a caller it
 * reads from the request features. Every response is built by BackupBody, which serializes the
 * value to JSON bytes and writes them with an explicit status, content type and length. When the
 * server key is not loaded, Hello and Me answer 503 with backup_unavailable.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Patch.Management.Core.Backup;
using Patch.Management.Server.Auth;
using Patch.Management.Server.Backup;

namespace Patch.Management.Server.Controllers;

// endpoints of the backup service; each action owns its own limits.
[Route("Backup/v1")]
[LanSignatureRequired("backup_unavailable")]
public sealed class BackupController : ControllerBase
{
    private readonly BackupServerIdentity _identity;
    private readonly BackupEnrollmentService _enrollment;
    private readonly IBackupFeature _feature;
    private readonly BackupStoreService _store;
    private readonly BackupStoreSettings _settings;
    /// <summary>
    /// may be null when no cloud status is supplied; Me then reports not_configured while cloud is
    /// enabled.
    /// </summary>
    private readonly BackupCloudStatus? _cloud;

    public BackupController(BackupServerIdentity identity, BackupEnrollmentService enrollment,
        IBackupFeature feature, BackupStoreService store, BackupStoreSettings settings,
        BackupCloudStatus? cloud = null)
    {
        _cloud = cloud;
        _identity = identity;
        _enrollment = enrollment;
        _feature = feature;
        _store = store;
        _settings = settings;
    }

    // site-only reachability and identity probe
    [HttpGet("hello")]
    [BackupRoute(BackupAuthKind.SiteOnly)]
    [LanRequestSizeLimit(0)]
    public IActionResult Hello()
    {
        // the key is read once into a local so the null check and the KeyId read see the same
        // value.
        BackupServerKey? key = _identity.Key;
        return key is null
            ? BackupBody.Error(StatusCodes.Status503ServiceUnavailable, "backup_unavailable")
            : BackupBody.Json(StatusCodes.Status200OK, new BackupHelloResponse
            {
                ServerKeyId = key.KeyId,
                Enroll = _enrollment.EnrollState
            });
    }

    // enroll one device, proved by a site token
    [HttpPost("enroll")]
    [BackupRoute(BackupAuthKind.SiteOnly)]
    [LanRequestSizeLimit(16384)]
    public async Task<IActionResult> Enroll(CancellationToken ct)
    {
        // both an empty body and malformed JSON come back as null, so both end in 400
        // invalid_request.
        BackupEnrollRequest? request = await BackupBody.ReadAsync<BackupEnrollRequest>(Request, ct);
        if (request is null)
        {
            return BackupBody.Error(StatusCodes.Status400BadRequest, "invalid_request");
        }

        // the remote address can be null, for example on a connection with no IP, and is then
        // passed on as null.
        BackupEnrollResult result = await _enrollment.EnrollAsync(request,
            HttpContext.Connection.RemoteIpAddress?.ToString(), ct);

        switch (result.Outcome)
        {
            case BackupEnrollOutcome.Created:
                return BackupBody.Json(StatusCodes.Status201Created, result.Response);
            // a replayed enrollment returns the same response shape as a new one, but with 200
            // instead of 201.
            case BackupEnrollOutcome.Replayed:
                return BackupBody.Json(StatusCodes.Status200OK, result.Response);
            case BackupEnrollOutcome.Conflict:
                return BackupBody.Error(StatusCodes.Status409Conflict, "enrollment_conflict");
            case BackupEnrollOutcome.TooMany:
                // seconds are rounded up, so a wait of 90.2 s becomes 91, and a missing RetryAfter
                // defaults to one hour, giving 3600; invariant culture keeps the number free of
                // locale formatting.
                Response.Headers.RetryAfter = ((long)Math.Ceiling(
                    (result.RetryAfter ?? TimeSpan.FromHours(1)).TotalSeconds))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                return BackupBody.Error(StatusCodes.Status429TooManyRequests, "too_many_enrollments");
            case BackupEnrollOutcome.Unavailable:
                return BackupBody.Error(StatusCodes.Status503ServiceUnavailable, "backup_unavailable");
            // any outcome not listed above falls back to 400.
            default:
                return BackupBody.Error(StatusCodes.Status400BadRequest, "invalid_request");
        }
    }

    // the device re-reads its own status: holds and its quota
    [HttpGet("me")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        IBackupCaller? caller = HttpContext.Features.Get<IBackupCaller>();
        BackupServerKey? key = _identity.Key;
        // without a caller in the request features there is no device id to look up, so this
        // returns 503 like a missing key does.
        if (caller is null || key is null)
        {
            return BackupBody.Error(StatusCodes.Status503ServiceUnavailable, "backup_unavailable");
        }

        (List<BackupHold> holds, BackupQuota quota, string state) = await _store.MeAsync(caller.DeviceId, ct);
        // in the Cloud block, a disabled feature gives off, a null timestamp and 0 backlog
        // whatever _cloud holds; when the feature is enabled and _cloud is null, it gives
        // not_configured, null and 0.
        return BackupBody.Json(StatusCodes.Status200OK, new BackupMeResponse
        {
            DeviceId = caller.DeviceId.ToString("D"),
            Status = BackupEnrollmentService.WireStatus(caller.Device.status),
            Holds = holds,
            Quota = quota,
            Limits = new BackupLimits { MaxFileBytes = _settings.MaxFileBytes },
            PolicyEtag = _store.PolicyEtag,
            StoreState = state,
            ServerKeyId = key.KeyId,
            // off-server cloud replication status
            Cloud = new BackupMeCloud
            {
                State = _feature.CloudEnabled ? _cloud?.State ?? "not_configured" : "off",
                LastReplicatedMs = _feature.CloudEnabled ? _cloud?.LastReplicatedMs : null,
                BacklogBytes = _feature.CloudEnabled ? _cloud?.BacklogBytes ?? 0 : 0
            }
        });
    }
}

// a small raw response and the shared json/error parsing for backup endpoints
internal static class BackupBody
{
    /// <summary>
    /// the body bytes are produced here, when the result is created, and are only written later in
    /// ExecuteResultAsync.
    /// </summary>
    public static IActionResult Json<T>(int status, T value)
        => new BytesResult(status, BackupJson.Serialize<object>(value!), "application/json");

    // uniform error body carrying a code
    public static IActionResult Error(int status, string code)
        => Json(status, new BackupError { Error = code });

    public static IActionResult Raw(int status, byte[] body)
        => new BytesResult(status, body, "application/octet-stream");

    /// <summary>Reads the whole body into a json request type, or null when it is empty or does not parse.</summary>
    public static async Task<T?> ReadAsync<T>(HttpRequest request, CancellationToken ct) where T : class
    {
        using MemoryStream copy = new();
        // the whole body is buffered first, so an empty body is found by its zero length instead
        // of by a parse failure.
        await request.Body.CopyToAsync(copy, ct);
        if (copy.Length == 0)
        {
            return null;
        }

        try
        {
            // only JsonException is turned into null; any other exception from deserializing
            // propagates to the caller.
            return BackupJson.Deserialize<T>(copy.ToArray());
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // a pinned status and content type result for the binary framing
    private sealed class BytesResult : IActionResult
    {
        private readonly int _status;
        private readonly byte[] _body;
        private readonly string _contentType;

        public BytesResult(int status, byte[] body, string contentType)
        {
            _status = status;
            _body = body;
            _contentType = contentType;
        }

        public async Task ExecuteResultAsync(ActionContext context)
        {
            HttpResponse response = context.HttpContext.Response;
            response.StatusCode = _status;
            response.ContentType = _contentType;
            // the length comes from the byte array, and the write is cancelled through
            // RequestAborted when the client goes away.
            response.ContentLength = _body.Length;
            await response.Body.WriteAsync(_body, context.HttpContext.RequestAborted);
        }
    }
}
