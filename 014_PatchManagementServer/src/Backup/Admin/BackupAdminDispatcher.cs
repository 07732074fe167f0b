using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Timing;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup.Admin;

/// <summary>
/// Answers one admin pipe request (<see cref="BackupAdminRequest"/>). Reads answer at once; a change runs
/// only while the audit log can be written, and is recorded there under the caller's account with its
/// outcome.
/// </summary>
public sealed class BackupAdminDispatcher
{
    /// <summary>The audit records one <c>audit</c> answer holds, newest first.</summary>
    private const int AuditAnswerRecords = 200;

    private readonly BackupAdminActions _actions;
    private readonly IBackupDeviceRepository _devices;
    private readonly IBackupCatalog _catalog;
    private readonly BackupAdminConfig _config;
    private readonly BackupStoreService _store;
    private readonly IBackupServiceRestarter _restarter;
    private readonly BackupAuditLog _audit;
    private readonly ILogger<BackupAdminDispatcher> _logger;

    public BackupAdminDispatcher(BackupAdminActions actions, IBackupDeviceRepository devices, IBackupCatalog catalog,
        BackupAdminConfig config, BackupStoreService store, IBackupServiceRestarter restarter, BackupAuditLog audit,
        ILogger<BackupAdminDispatcher> logger)
    {
        _actions = actions;
        _devices = devices;
        _catalog = catalog;
        _config = config;
        _store = store;
        _restarter = restarter;
        _audit = audit;
        _logger = logger;
    }

    public async Task<BackupAdminResponse> HandleAsync(BackupAdminRequest request, string? sid, string? name, CancellationToken ct)
    {
        switch (request.Op)
        {
            case "devices":
                var devices = await _devices.ListAsync(ct);
                return new BackupAdminResponse { Ok = true, Code = BackupAdminActions.Accepted, Devices = [.. devices.Select(Device)] };
            case "holds":
                var holds = await _catalog.OpenHoldsAsync(null, ct);
                return new BackupAdminResponse { Ok = true, Code = BackupAdminActions.Accepted, Holds = [.. holds.Select(Hold)] };
            case "config":
                return new BackupAdminResponse
                {
                    Ok = true, Code = BackupAdminActions.Accepted, Config = [.. _config.Values()], RestartRequired = _config.RestartRequired
                };
            case "audit":
                return new BackupAdminResponse
                {
                    Ok = true, Code = BackupAdminActions.Accepted, Audit = [.. _audit.Tail(AuditAnswerRecords).Select(r => new BackupAdminAuditEntry
                    {
                        Seq = r.Seq, At = r.At, Name = r.Record.Name, Source = r.Record.Source, Action = r.Record.Action,
                        Target = r.Record.Target, Result = r.Record.Result, Detail = r.Record.Detail
                    })]
                };
            case "roots" or "files" or "revisions" or "deleted":
                return await ReadDeviceAsync(request, ct);
        }

        // Everything below changes something: never unaudited.
        try
        {
            _audit.CheckWritable();
        }
        catch (BackupAuditUnavailableException e)
        {
            _logger.LogError("Backup admin request {Op} refused: {Message}", request.Op, e.Message);
            return new BackupAdminResponse { Code = "audit_unavailable" };
        }
        var (action, target, response) = await ChangeAsync(request, sid, name, ct);
        try
        {
            _audit.Append(new BackupAuditRecord(sid, name, "pipe", action, target, null,
                response.Ok ? "ok" : response.Code, string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("Backup admin request {Op} done but not audited: {Message}", request.Op, e.Message);
        }
        return response;
    }

    private async Task<(string Action, string Target, BackupAdminResponse Response)> ChangeAsync(
        BackupAdminRequest request, string? sid, string? name, CancellationToken ct)
    {
        var device = Id(request.DeviceId);
        switch (request.Op)
        {
            case "approve" when device is { } id:
                return ("ADM_DEVICE_APPROVE", $"device {id:D}", Code(await _actions.ApproveAsync(id, ct)));
            case "revoke" when device is { } id:
                return ("ADM_DEVICE_REVOKE", $"device {id:D}", Code(await _actions.RevokeAsync(id, ct)));
            case "adopt" when device is { } id && Id(request.OtherId) is { } old:
                return ("ADM_DEVICE_ADOPT", $"pending device {id:D} into device {old:D}", Code(await _actions.AdoptAsync(id, old, ct)));
            case "hold_release" or "hold_reject" when Id(request.HoldId) is { } hold:
                return (request.Op == "hold_release" ? "ADM_HOLD_RELEASE" : "ADM_HOLD_REJECT", $"hold {hold:D}",
                    Code(await _actions.DecideHoldAsync(hold, request.Op == "hold_release", ct)));
            case "config_set":
                return ("ADM_CONFIG_SET", $"setting {request.Name}", ConfigSet(request));
            case "restart":
                return ("ADM_SERVICE_RESTART", "service", _restarter.Schedule(TimeSpan.FromSeconds(2), out var error)
                    ? Code(BackupAdminActions.Accepted)
                    : new BackupAdminResponse { Code = "restart_failed: " + error });
            case "operator_restore" when device is { } id && request.Mode is "copy" or "replace":
                var result = await _store.RequestOperatorRestoreAsync(id, request.Mode == "replace", request.Reason ?? "",
                    request.Revisions ?? [], sid, name, ct);
                return ("ADM_OPERATOR_RESTORE", $"device {id:D}", result.Body is BackupOperatorRestore restore
                    ? new BackupAdminResponse { Ok = true, Code = BackupAdminActions.Accepted, Restore = restore }
                    : new BackupAdminResponse { Code = result.Error ?? "invalid_request" });
            default:
                return ("ADM_" + (request.Op?.Length is > 0 and <= 32 ? request.Op.ToUpperInvariant() : "UNKNOWN"), "-",
                    new BackupAdminResponse { Code = "invalid_request" });
        }
    }

    /// <summary>One device's backup as its own routes read it, from the same store calls: a malformed id is
    /// <c>invalid_request</c>, an unknown device or root <c>not_found</c>.</summary>
    private async Task<BackupAdminResponse> ReadDeviceAsync(BackupAdminRequest request, CancellationToken ct)
    {
        if (Id(request.DeviceId) is not { } device || (request.Op is "files" or "deleted" && Id(request.RootId) is null)
            || (request.Op == "revisions" && request.FileId is null))
            return new BackupAdminResponse { Code = "invalid_request" };
        if (await _devices.FindAsync(device, ct) is null)
            return new BackupAdminResponse { Code = "not_found" };
        var result = request.Op switch
        {
            "roots" => await _store.DeviceRootsAsync(device, ct),
            "files" => await _store.FilesAsync(device, request.RootId!, request.After ?? 0, request.Limit ?? 1000, ct),
            "revisions" => await _store.FileRevisionsAsync(device, request.FileId!.Value, request.Cursor ?? "0", ct),
            _ => await _store.DeletedAsync(device, request.RootId!, request.Cursor ?? "0", ct)
        };
        var answer = result.Error is { } error
            ? new BackupAdminResponse { Code = error == "invalid_root" ? "not_found" : error }
            : new BackupAdminResponse { Ok = true, Code = BackupAdminActions.Accepted };
        switch (result.Body)
        {
            case List<BackupAdminRoot> roots:
                answer.Roots = roots;
                break;
            case BackupFilesResponse files:
                (answer.Files, answer.NextAfter) = (files.Items, files.NextAfter);
                break;
            case BackupRevisionsResponse revisions:
                (answer.Revisions, answer.Next) = (revisions.Items, revisions.Next);
                break;
            case BackupDeletedResponse deleted:
                (answer.Deleted, answer.Next) = (deleted.Items, deleted.Next);
                break;
        }
        return answer;
    }

    /// <summary>Stores a setting within its contract: a flag 0 or 1, a number in its range, a window that
    /// parses; neither number nor text puts the default back.</summary>
    private BackupAdminResponse ConfigSet(BackupAdminRequest request)
    {
        var spec = BackupAdminContract.ConfigValues.FirstOrDefault(s => s.Name == request.Name);
        var valid = spec is not null && (spec.Kind == BackupAdminContract.Window
            ? request.Number is null && (request.Text is null || TransferWindow.TryParseRange(request.Text, out _, out _))
            : request.Text is null && (request.Number is null || (request.Number >= spec.Min && request.Number <= spec.Max)));
        if (!valid)
            return new BackupAdminResponse { Code = "invalid_value" };
        var value = _config.Write(spec!, request.Number, request.Text?.Trim());
        return new BackupAdminResponse { Ok = true, Code = BackupAdminActions.Accepted, Config = [value], RestartRequired = _config.RestartRequired };
    }

    private static BackupAdminResponse Code(string code) => new() { Ok = code == BackupAdminActions.Accepted, Code = code };

    private static Guid? Id(string? text) => BackupObjectKey.IsUuid(text) ? Guid.ParseExact(text!, "D") : null;

    private static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static BackupAdminDevice Device(BackupDeviceRecord d) => new()
    {
        DeviceId = d.device_id.ToString("D"), Status = d.status, Hostname = d.hostname, AgentVersion = d.agent_version,
        KeyThumbprint = d.key_thumbprint, EnrolledMs = Ms(d.enrolled_at), LastSeenMs = d.last_seen_at is { } seen ? Ms(seen) : null
    };

    private static BackupAdminHold Hold(BackupHoldRecord h) => new()
    {
        HoldId = h.hold_id.ToString("D"), DeviceId = h.device_id.ToString("D"), RootId = h.root_id.ToString("D"),
        Kind = h.kind, LiveCount = h.live_count, CreatedMs = Ms(h.created_at)
    };
}
