using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>Who vouches for an answer of the PM server's backup routes.</summary>
public enum BackupAnswerKind
{
    /// <summary>Signed (and, with a body, sealed) for this device under its session keys.</summary>
    Sealed,
    /// <summary>Signed with the site's LAN key only: the routes before enrollment and the refusals of a device.</summary>
    PreAuth,
    /// <summary>A 404 nobody signed for the device: the server has no such route.</summary>
    NotFound,
    /// <summary>An answer nobody signed: not to be believed.</summary>
    Decoy,
}

/// <summary>One answer of the backup routes, or <see cref="Failed"/> when none came.</summary>
public class BackupLanReply
{
    public BackupLanReply()
    {
    }

    protected BackupLanReply(BackupLanReply other)
    {
        Failed = other.Failed;
        Kind = other.Kind;
        Status = other.Status;
        Body = other.Body;
        Error = other.Error;
        RetryAfter = other.RetryAfter;
    }

    /// <summary>No answer: the server could not be reached, or this device cannot sign a request.</summary>
    public bool Failed { get; init; }
    public BackupAnswerKind Kind { get; init; }
    public int Status { get; init; }
    /// <summary>The body as opened.</summary>
    public byte[] Body { get; init; } = [];
    /// <summary>The error code of a refusal's body.</summary>
    public string? Error { get; init; }
    public TimeSpan? RetryAfter { get; init; }

    public static BackupLanReply NoAnswer { get; } = new() { Failed = true, Kind = BackupAnswerKind.Decoy };

    /// <summary>True for a sealed answer with <paramref name="status"/>.</summary>
    public bool Is(int status) => !Failed && Kind == BackupAnswerKind.Sealed && Status == status;

    /// <summary>The body as JSON of <typeparamref name="T"/>; null when there is none or it does not parse.</summary>
    public T? Read<T>() where T : class
    {
        if (Failed || Body.Length == 0)
            return null;
        try
        {
            return BackupJson.Deserialize<T>(Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>An answer whose sealed 200 body is read as <typeparamref name="T"/>.</summary>
public sealed class BackupLanReply<T> : BackupLanReply where T : class
{
    public BackupLanReply(BackupLanReply reply) : base(reply) => Body = reply.Is(200) ? reply.Read<T>() : null;

    public new T? Body { get; }
}

/// <summary>
/// The device's client of the PM server's backup routes (<c>/Backup/v1/…</c>). Every request is signed
/// with the site LAN key (<see cref="LanRequestSignature"/>) and, once the device is enrolled, with its
/// session (<see cref="BackupLanCodec"/>: the same timestamp, nonce and body hash, the body sealed);
/// answers are checked the same two ways and opened.
/// </summary>
public sealed class BackupServerClient
{
    public const string SealedType = "application/vnd.pm.bkp-sealed";
    private const string Base = "/Backup/v1/";

    private readonly IHttpClientFactory _http;
    private readonly IServerEndpoint _endpoint;
    private readonly ILanKeyStore _lanKeys;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupServerClient> _logger;
    private readonly AuthFolder? _authFolder;
    private readonly IFolderSecurity? _folderSecurity;
    private string? _refusal;

    /// <summary><paramref name="authFolder"/> and <paramref name="folderSecurity"/> tell why LAN keys that are there do not open.</summary>
    public BackupServerClient(IHttpClientFactory http, IServerEndpoint endpoint, ILanKeyStore lanKeys, TimeProvider time,
        ILogger<BackupServerClient> logger, AuthFolder? authFolder = null, IFolderSecurity? folderSecurity = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _lanKeys = lanKeys ?? throw new ArgumentNullException(nameof(lanKeys));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _authFolder = authFolder;
        _folderSecurity = folderSecurity;
    }

    // ---- before enrollment: signed with the site key only ----

    public Task<BackupLanReply> HelloAsync(string serverIp, CancellationToken ct)
        => SendAsync(serverIp, null, HttpMethod.Get, "hello", null, ct);

    public Task<BackupLanReply> EnrollAsync(string serverIp, BackupEnrollRequest request, CancellationToken ct)
        => SendAsync(serverIp, null, HttpMethod.Post, "enroll", Json(request), ct);

    // ---- the device's routes ----

    public async Task<BackupLanReply<BackupMeResponse>> MeAsync(string serverIp, BackupDeviceSession session, CancellationToken ct)
        => new(await SendAsync(serverIp, session, HttpMethod.Get, "me", null, ct).ConfigureAwait(false));

    /// <summary>The policy; 304 when <paramref name="etag"/> is still the current one.</summary>
    public Task<BackupLanReply> PolicyAsync(string serverIp, BackupDeviceSession session, string? etag, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, "policy" + Query("etag", etag), null, ct);

    public Task<BackupLanReply> RootsAsync(string serverIp, BackupDeviceSession session, BackupRootsRequest request, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Post, "roots", Json(request), ct);

    public Task<BackupLanReply> FilesAsync(string serverIp, BackupDeviceSession session, string rootId, long after, int limit, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, $"roots/{Id(rootId)}/files?after={Num(after)}&limit={Num(limit)}", null, ct);

    public Task<BackupLanReply> ChangesAsync(string serverIp, BackupDeviceSession session, BackupChangesRequest request, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Post, "changes", Json(request), ct);

    public Task<BackupLanReply> OpenUploadAsync(string serverIp, BackupDeviceSession session, BackupUploadRequest request, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Post, "uploads", Json(request), ct);

    public Task<BackupLanReply> PutChunkAsync(string serverIp, BackupDeviceSession session, string uploadId, int i, byte[] bytes, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Put, $"uploads/{Id(uploadId)}/chunks/{Num(i)}", bytes, ct);

    public Task<BackupLanReply> CommitAsync(string serverIp, BackupDeviceSession session, string uploadId, BackupCommitRequest request, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Post, $"uploads/{Id(uploadId)}/commit", Json(request), ct);

    public Task<BackupLanReply> UploadStatusAsync(string serverIp, BackupDeviceSession session, string uploadId, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, $"uploads/{Id(uploadId)}", null, ct);

    public Task<BackupLanReply> AbortUploadAsync(string serverIp, BackupDeviceSession session, string uploadId, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Delete, $"uploads/{Id(uploadId)}", null, ct);

    public Task<BackupLanReply> ReportsAsync(string serverIp, BackupDeviceSession session, BackupReportsRequest request, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Post, "reports", Json(request), ct);

    public Task<BackupLanReply> ManifestAsync(string serverIp, BackupDeviceSession session, long revisionId, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, $"revisions/{Num(revisionId)}", null, ct);

    /// <summary>One chunk's bytes (200), or 202 while the server fetches a cloud copy.</summary>
    public Task<BackupLanReply> RevisionChunkAsync(string serverIp, BackupDeviceSession session, long revisionId, int i, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, $"revisions/{Num(revisionId)}/chunks/{Num(i)}", null, ct);

    public Task<BackupLanReply> FileRevisionsAsync(string serverIp, BackupDeviceSession session, long fileId, string cursor, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, $"files/{Num(fileId)}/revisions" + Query("cursor", cursor), null, ct);

    public Task<BackupLanReply> DeletedAsync(string serverIp, BackupDeviceSession session, string rootId, string cursor, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, $"roots/{Id(rootId)}/deleted" + Query("cursor", cursor), null, ct);

    public Task<BackupLanReply> OperatorRestoresAsync(string serverIp, BackupDeviceSession session, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Get, "operator-restores", null, ct);

    public Task<BackupLanReply> OperatorResultAsync(string serverIp, BackupDeviceSession session, string restoreId, BackupOperatorResultRequest request, CancellationToken ct)
        => SendAsync(serverIp, session, HttpMethod.Post, $"operator-restores/{Id(restoreId)}/result", Json(request), ct);

    // ---- the wire ----

    private async Task<BackupLanReply> SendAsync(string serverIp, BackupDeviceSession? session, HttpMethod method, string route,
        byte[]? plaintext, CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        LanKeySet? keys;
        string refusal;
        try
        {
            keys = _lanKeys.Load(out var found);
            refusal = found == AuthFileStatus.Absent ? "the auth folder holds none"
                : found == AuthFileStatus.Ok ? "none of them is valid now"
                : _authFolder is not null && _folderSecurity?.IsProtected(_authFolder.Root, out var open) == false
                    ? $"{_authFolder.Root} is not protected: {open}" : "they do not open";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            keys = null;
            refusal = e.Message;
        }
        var key = keys?.SigningKey(now);
        if (key is null)
        {
            // The backup routes take only requests signed with the site's LAN key: the device cannot
            // enroll or back up; why is told once, until it changes.
            if (Interlocked.Exchange(ref _refusal, refusal) != refusal)
                _logger.LogWarning("Backup: no LAN key to sign with ({Reason}); the device stays off the PM server's backup", refusal);
            else
                _logger.LogDebug("Backup {Method} {Route}: no LAN key to sign with", method, route);
            return BackupLanReply.NoAnswer;
        }
        _refusal = null;

        var uri = new Uri(_endpoint.Url(serverIp, Base + route));
        var target = uri.PathAndQuery;
        var nonce = PmAuthEncoding.NewNonce();
        var timestamp = now.ToUnixTimeSeconds();
        var wire = plaintext is not { Length: > 0 } ? []
            : session is null ? plaintext : session.Codec.SealRequest(method.Method, target, nonce, plaintext);
        var bodyHash = LanRequestSignature.BodyHash(wire);
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.TryAddWithoutValidation(LanRequestSignature.RequestHeader,
            LanRequestSignature.SignRequest(key, method.Method, target, timestamp, nonce, bodyHash));
        if (session is not null)
            request.Headers.TryAddWithoutValidation("X-PM-Backup-Auth", session.Codec.RequestAuthHeader(method.Method, target, timestamp, nonce, bodyHash));
        if (wire.Length > 0)
        {
            request.Content = new ByteArrayContent(wire);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(session is null ? "application/json" : SealedType);
        }

        int status;
        byte[] body;
        string? lanHeader, backupHeader;
        TimeSpan? retryAfter;
        try
        {
            using var response = await _http.CreateClient(nameof(BackupServerClient)).SendAsync(request, ct).ConfigureAwait(false);
            status = (int)response.StatusCode;
            body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            lanHeader = Header(response, LanRequestSignature.ResponseHeader);
            backupHeader = Header(response, "X-PM-Backup-Signature");
            retryAfter = response.Headers.RetryAfter?.Delta
                ?? (response.Headers.RetryAfter?.Date is { } at ? at - _time.GetUtcNow() : null);
        }
        catch (Exception e) when (e is HttpRequestException or IOException
            || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            _logger.LogDebug("Backup {Method} {Route}: no answer ({Type})", method, route, e.GetType().Name);
            return BackupLanReply.NoAnswer;
        }

        var hash = BackupCrypto.Sha256Hex(body);
        var lanSigned = LanRequestSignature.TryParse(lanHeader, out var signature)
            && LanRequestSignature.VerifyResponse(keys!, signature, status, nonce, hash, _time.GetUtcNow());
        var deviceSigned = session is not null && session.Codec.VerifyResponse(status, nonce, backupHeader, hash, out _);
        var kind = deviceSigned ? BackupAnswerKind.Sealed
            : status == 404 ? BackupAnswerKind.NotFound
            : lanSigned ? BackupAnswerKind.PreAuth : BackupAnswerKind.Decoy;
        if (kind == BackupAnswerKind.Sealed && body.Length > 0)
        {
            if (!session!.Codec.TryOpenResponse(status, nonce, body, out body))
                return new BackupLanReply { Kind = BackupAnswerKind.Decoy, Status = status };
        }
        return new BackupLanReply
        {
            Kind = kind, Status = status, Body = kind is BackupAnswerKind.Decoy ? [] : body,
            Error = status >= 300 && kind is not BackupAnswerKind.Decoy ? ErrorOf(body) : null,
            RetryAfter = retryAfter is { } wait && wait > TimeSpan.Zero ? wait : null,
        };
    }

    private static string? Header(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    private static string? ErrorOf(byte[] body)
    {
        try
        {
            return body.Length == 0 ? null : BackupJson.Deserialize<BackupError>(body)?.Error;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static byte[] Json<T>(T value) => BackupJson.Serialize(value);

    private static string Num(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Id(string id) => Uri.EscapeDataString(id);

    private static string Query(string name, string? value)
        => value is null ? string.Empty : "?" + name + "=" + Uri.EscapeDataString(value);
}
