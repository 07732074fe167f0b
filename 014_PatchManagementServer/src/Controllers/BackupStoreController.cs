using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Licensing;
using Patch.Management.Server.Auth;
using Patch.Management.Server.Backup;

namespace Patch.Management.Server.Controllers;

// The backup data plane the device's backup engine and restores call (011 BackupServerClient). Every
// route is a device route: LAN-signed (X-PM-Lan-Auth), device-signed (X-PM-Backup-Auth), a non-empty
// body sealed both ways (BackupDeviceAuthMiddleware); JSON in BackupJson (snake_case). Without an
// entitlement for the backup module every route answers 403 not_licensed.
//
//   GET    Backup/v1/hello                                   site-only  -> 200 BackupHelloResponse           (BackupController)
//   POST   Backup/v1/enroll                                  site-only  BackupEnrollRequest -> 201|200 BackupEnrollResponse, 409, 429, 503
//   GET    Backup/v1/me                                                 -> 200 BackupMeResponse              (BackupController)
//   GET    Backup/v1/policy?etag=<etag held>                            -> 200 BackupPolicyResponse | 304 (no body)
//   POST   Backup/v1/roots                                   BackupRootsRequest -> 200 BackupRootsResponse
//   GET    Backup/v1/roots/{rootId}/files?after=<fileId>&limit=<1..1000>  -> 200 BackupFilesResponse | 404 invalid_root
//   POST   Backup/v1/changes                                 BackupChangesRequest -> 200 BackupChangesResponse | 202 BackupChangesHeldResponse | 404 invalid_root
//   POST   Backup/v1/uploads                                 BackupUploadRequest -> 200 BackupUploadUnchangedResponse | 201 BackupUploadOpenedResponse
//   PUT    Backup/v1/uploads/{uploadId}/chunks/{i}           the chunk's bytes -> 200 (no body)
//   POST   Backup/v1/uploads/{uploadId}/commit               BackupCommitRequest -> 200 BackupCommitResponse | 409 BackupUploadIncompleteError
//   GET    Backup/v1/uploads/{uploadId}                                 -> 200 BackupUploadStatusResponse
//   DELETE Backup/v1/uploads/{uploadId}                                 -> 204
//   POST   Backup/v1/reports                                 BackupReportsRequest -> 200 BackupReportsResponse
//   GET    Backup/v1/revisions/{revisionId}                             -> 200 BackupRevisionManifestResponse
//   GET    Backup/v1/revisions/{revisionId}/chunks/{i}                  -> 200 the chunk's bytes
//   GET    Backup/v1/files/{fileId}/revisions?cursor=<0|next>           -> 200 BackupRevisionsResponse
//   GET    Backup/v1/roots/{rootId}/deleted?cursor=<0|next>             -> 200 BackupDeletedResponse
//   GET    Backup/v1/operator-restores                                  -> 200 BackupOperatorRestoresResponse
//   POST   Backup/v1/operator-restores/{restoreId}/result    BackupOperatorResultRequest -> 204
// Errors: BackupError {"error": code} (404 not_found, 400 invalid_request/invalid_path/chunk_hash_mismatch/
// chunk_count_mismatch, 409 upload_superseded/upload_not_open/chunk_not_expected/digest_mismatch/size_mismatch,
// 410 upload_expired, 413 file_too_large, 507 store_full and 503 backup_unavailable with Retry-After).
// A response with no body is still signed (X-PM-Backup-Signature) and is an answer like any other.
[Route("Backup/v1")]
[LanSignatureRequired("backup_unavailable")]
public sealed class BackupStoreController : ControllerBase
{
    private const int Chunk = BackupStoreService.ChunkBytes + 28;

    private readonly BackupStoreService _store;
    private readonly IPmLicense _license;

    public BackupStoreController(BackupStoreService store, IPmLicense license)
    {
        _store = store;
        _license = license;
    }

    [HttpGet("policy")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> Policy([FromQuery] string? etag)
        => Gate(_ => Task.FromResult(_store.PolicyFor(etag)));

    [HttpPost("roots")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(65536)]
    public Task<IActionResult> Roots(CancellationToken ct)
        => Gate<BackupRootsRequest>((caller, body) => _store.RootsAsync(caller.DeviceId, body, ct), ct);

    [HttpGet("roots/{rootId}/files")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> Files(string rootId, [FromQuery] long after = 0, [FromQuery] int limit = 1000, CancellationToken ct = default)
        => Gate(caller => _store.FilesAsync(caller.DeviceId, rootId, after, limit, ct));

    [HttpPost("changes")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(4194304)]
    public Task<IActionResult> Changes(CancellationToken ct)
        => Gate<BackupChangesRequest>((caller, body) => _store.ChangesAsync(caller.DeviceId, body, ct), ct);

    [HttpPost("uploads")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(1048576)]
    public Task<IActionResult> OpenUpload(CancellationToken ct)
        => Gate<BackupUploadRequest>((caller, body) => _store.OpenUploadAsync(caller.DeviceId, body, ct), ct);

    [HttpPut("uploads/{uploadId}/chunks/{i:int}")]
    [BackupRoute(BackupAuthKind.Device)]
    [BackupIngest]
    [LanRequestSizeLimit(Chunk)]
    public Task<IActionResult> PutChunk(string uploadId, int i, CancellationToken ct)
        => Gate(async caller =>
        {
            using var body = new MemoryStream();
            await Request.Body.CopyToAsync(body, ct);
            return await _store.PutChunkAsync(caller.DeviceId, uploadId, i, body.ToArray(), ct);
        });

    [HttpPost("uploads/{uploadId}/commit")]
    [BackupRoute(BackupAuthKind.Device)]
    [BackupIngest]
    [LanRequestSizeLimit(4096)]
    public Task<IActionResult> Commit(string uploadId, CancellationToken ct)
        => Gate<BackupCommitRequest>((caller, body) => _store.CommitAsync(caller.DeviceId, uploadId, body, ct), ct);

    [HttpGet("uploads/{uploadId}")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> UploadStatus(string uploadId, CancellationToken ct)
        => Gate(caller => _store.UploadStatusAsync(caller.DeviceId, uploadId, ct));

    [HttpDelete("uploads/{uploadId}")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> AbortUpload(string uploadId, CancellationToken ct)
        => Gate(caller => _store.AbortUploadAsync(caller.DeviceId, uploadId, ct));

    [HttpPost("reports")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(262144)]
    public Task<IActionResult> Reports(CancellationToken ct)
        => Gate<BackupReportsRequest>((caller, body) => _store.ReportsAsync(caller.DeviceId, body, ct), ct);

    [HttpGet("revisions/{revisionId:long}")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> Manifest(long revisionId, CancellationToken ct)
        => Gate(caller => _store.ManifestAsync(caller.DeviceId, revisionId, ct));

    [HttpGet("revisions/{revisionId:long}/chunks/{i:int}")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> RevisionChunk(long revisionId, int i, CancellationToken ct)
        => Gate(caller => _store.RevisionChunkAsync(caller.DeviceId, revisionId, i, ct));

    [HttpGet("files/{fileId:long}/revisions")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> FileRevisions(long fileId, [FromQuery] string? cursor, CancellationToken ct)
        => Gate(caller => _store.FileRevisionsAsync(caller.DeviceId, fileId, cursor ?? "0", ct));

    [HttpGet("roots/{rootId}/deleted")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> Deleted(string rootId, [FromQuery] string? cursor, CancellationToken ct)
        => Gate(caller => _store.DeletedAsync(caller.DeviceId, rootId, cursor ?? "0", ct));

    [HttpGet("operator-restores")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(0)]
    public Task<IActionResult> OperatorRestores(CancellationToken ct)
        => Gate(caller => _store.OperatorRestoresAsync(caller.DeviceId, ct));

    [HttpPost("operator-restores/{restoreId}/result")]
    [BackupRoute(BackupAuthKind.Device)]
    [LanRequestSizeLimit(262144)]
    public Task<IActionResult> OperatorResult(string restoreId, CancellationToken ct)
        => Gate<BackupOperatorResultRequest>((caller, body) => _store.OperatorResultAsync(caller.DeviceId, restoreId, body, ct), ct);

    private Task<IActionResult> Gate<T>(Func<IBackupCaller, T, Task<BackupStoreResult>> work, CancellationToken ct) where T : class
        => Gate(async caller => await BackupBody.ReadAsync<T>(Request, ct) is { } body
            ? await work(caller, body)
            : BackupStoreResult.Fail(StatusCodes.Status400BadRequest, "invalid_request"));

    /// <summary>The licence gate, then the store; the caller is the device the middleware verified.</summary>
    private async Task<IActionResult> Gate(Func<IBackupCaller, Task<BackupStoreResult>> work)
    {
        if (!_license.Allows(PmFeature.Backup))
            return BackupBody.Error(StatusCodes.Status403Forbidden, "not_licensed");
        if (HttpContext.Features.Get<IBackupCaller>() is not { } caller)
            return BackupBody.Error(StatusCodes.Status503ServiceUnavailable, "backup_unavailable");
        var result = await work(caller);
        if (result.RetryAfter is { } wait)
            Response.Headers.RetryAfter = ((long)Math.Ceiling(wait.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return result.Raw is { } raw ? BackupBody.Raw(result.Status, raw)
            : result.Body is { } body ? BackupBody.Json(result.Status, body)
            : new StatusCodeResult(result.Status);
    }
}
