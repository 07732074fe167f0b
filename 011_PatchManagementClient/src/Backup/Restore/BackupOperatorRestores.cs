using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Jobs;

namespace Patch.Management.Client.Backup.Restore;

/// <summary>Operator-forced recoveries the server holds for this client.</summary>
/// <remarks>
/// A request arrives through a poll of the LAN server and is accepted once:
/// acceptance turns it into ordinary restore events, one per revision. Its
/// outcome is then reported on every sync until the server has acknowledged it.
/// </remarks>
public sealed class BackupOperatorRestores
{
    /// <summary>How long a read notice stays listed in the tray.</summary>
    public static readonly TimeSpan NoticeKeep = TimeSpan.FromDays(30);

    /// <summary>The <c>kind</c> the tray uses to tell request notices apart from restore ones.</summary>
    public const string NoticeKind = "operator_restore";

    /// <summary>
    /// The owner key for a machine-wide request: what another account cannot
    /// see is not something a non-administrator can acknowledge.
    /// </summary>
    const string MachineOwner = "";

    static long NowMs(TimeProvider time) => time.GetUtcNow().ToUnixTimeMilliseconds();

    readonly BackupCoordinator _coordinator;
    readonly BackupIndexStore _index;
    readonly BackupServerClient _server;
    readonly IJobKicks _kicks;
    readonly TimeProvider _time;
    readonly Microsoft.Extensions.Logging.ILogger<BackupOperatorRestores> _logger;

    /// <summary>Unread notices per owner, refreshed whenever the client has the index open.</summary>
    volatile IReadOnlyDictionary<string, int> _unread
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    public BackupOperatorRestores(BackupCoordinator coordinator, BackupIndexStore index, BackupServerClient server,
        IJobKicks? kicks, TimeProvider time, Microsoft.Extensions.Logging.ILogger<BackupOperatorRestores> logger)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        // A missing kick sink falls back to NullJobKicks.Instance, so RequestAsync can always be
        // called.
        _kicks = kicks ?? NullJobKicks.Instance;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Unread request notices <paramref name="callerSid"/> may acknowledge.</summary>
    /// <remarks>
    /// Machine-wide notices count only for an administrator.
    /// </remarks>
    public int UnreadNotices(string? callerSid, bool administrator)
        => (administrator && _unread.TryGetValue(MachineOwner, out var machine) ? machine : 0)
           + (!string.IsNullOrEmpty(callerSid) && _unread.TryGetValue(callerSid!, out var own) ? own : 0);

    public async Task<int> PollAsync(CancellationToken ct)
    {
        var (connection, _) = await _coordinator.ConnectAsync(ct).ConfigureAwait(false);
        if (connection is null) return 0; // No LAN server → nothing is held for a client off-prem.

        using (connection)
        {
            var reply = await _server.OperatorRestoresAsync(connection.ServerIp, connection.Session, ct).ConfigureAwait(false);
            // Any reply other than 200 is treated as no requests held.
            var answer = reply.Is(200) ? reply.Read<BackupOperatorRestoresResponse>() : null;
            if (answer?.Items is null) return 0;
            // Requests already accepted are in the index and are skipped.
            var known = new HashSet<string>(StringComparer.Ordinal);
            await using (var db = _index.CreateContext())
                known.UnionWith(await db.OperatorRestores.AsNoTracking().Select(r => r.restore_id).ToListAsync(ct).ConfigureAwait(false));

            var added = 0;
            var policy = await _coordinator.EffectivePolicyAsync(ct).ConfigureAwait(false);
            // At most 16 requests are accepted per poll. The rest are not in the index yet, so a
            // later poll picks them up.
            foreach (var item in answer.Items.Take(16))
            {
                // Ids that are missing, not UUIDs, or already accepted are skipped without a log
                // entry.
                if (item?.RestoreId is null || !BackupObjectKey.IsUuid(item.RestoreId) || known.Contains(item.RestoreId)) continue;
                if (!Valid(item))
                {
                    _logger.LogWarning("Backup operator restore {RestoreId} is not usable; refused",
                        BackupObjectKey.IsUuid(item.RestoreId) ? item.RestoreId : "(bad id)");
                    continue;
                }
                await AcceptAsync(item, policy, connection, ct).ConfigureAwait(false);
                added++;
            }
            // The restore job is kicked once per poll, and only when something new was queued.
            if (added > 0)
                await _kicks.RequestAsync(ClientTimings.BackupRestoreJob, "operator restore").ConfigureAwait(false);
            return added;
        }
    }

    /// <summary>The request as the server wrote it, before it is believed.</summary>
    static bool Valid(BackupOperatorRestore item)
        => item.Mode is "copy" or "replace"
           && BackupPathRules.IsDisplayText(item.Reason, 500)
           && BackupPathRules.IsDisplayText(item.Operator, 256)
           && item.Revisions is { Count: > 0 and <= 100 }
           && item.Revisions.All(r => r > 0)
           && item.Revisions.Count == item.Revisions.Distinct().Count();

    /// <summary>Turns one machine-wide request into restore events, one per revision.</summary>
    /// <remarks>
    /// For each revision the manifest is fetched to learn its root. A revision
    /// without a usable manifest, whose root this machine does not know, whose
    /// mode the policy does not allow, or whose root has no owner to restore
    /// for is recorded failed at once.
    /// </remarks>
    async Task AcceptAsync(BackupOperatorRestore item, BackupEffectivePolicy policy,
        BackupConnection connection, CancellationToken ct)
    {
        var rows = new List<BackupRestoreRow>();
        var now = NowMs(_time);
        foreach (var revisionId in item.Revisions)
        {
            // Each revision gets a row before its checks run, so a rejected revision is stored as
            // a failed attempt and still shows in the outcome.
            var row = new BackupRestoreRow
            {
                restore_id = Guid.NewGuid().ToString("D"),
                revision_id = revisionId,
                mode = item.Mode,
                state = "queued",
                session_id = -1,
                created_ms = now,
                updated_ms = now,
                operator_restore_id = item.RestoreId,
            };
            rows.Add(row);

            var manifestReply = await _server.ManifestAsync(connection.ServerIp, connection.Session, revisionId, ct).ConfigureAwait(false);
            var manifest = manifestReply.Is(200) ? manifestReply.Read<BackupRevisionManifestResponse>() : null;
            // A manifest for a different revision than the one asked for is refused, as is one
            // without a well-formed root id.
            if (manifest is null || manifest.RevisionId != revisionId || manifest.RootId is null
                || !BackupObjectKey.IsUuid(manifest.RootId))
            {
                Fail(row, manifestReply.Is(404) ? "not_found" : "invalid_manifest");
                continue;
            }
            row.root_id = manifest.RootId;
            row.file_id = manifest.FileId;

            BackupRootRow? root;
            await using (var db = _index.CreateContext())
                root = await db.Roots.AsNoTracking().SingleOrDefaultAsync(r => r.root_id == manifest.RootId, ct).ConfigureAwait(false);
            if (root is null)
            {
                Fail(row, "root_unavailable");
                continue;
            }
            // With no policy, no mode is allowed, so every revision fails here.
            if (!(policy?.RestoreModes ?? Array.Empty<string>()).Contains(item.Mode))
            {
                Fail(row, "restore_mode_not_allowed");
                continue;
            }
            // An owned known folder restores on its owner's behalf. A fixed root allows only a
            // copy, done as the administrator. Rows with no requested_by_sid end up under the
            // machine-wide notice.
            if (root.kind == "known_folder" && !string.IsNullOrEmpty(root.owner_sid))
                row.requested_by_sid = root.owner_sid;
            else if (root.kind == "fixed" && item.Mode == "copy")
                row.requested_admin = true;
            else
                Fail(row, "not_authorized");
        }

        // The request row and all of its attempt rows are saved together. The request is therefore
        // either fully in the index or absent, and an absent one is taken up again on the next
        // poll.
        await _index.WriteAsync(async (db, token) =>
        {
            db.OperatorRestores.Add(new BackupOperatorRow
            {
                restore_id = item.RestoreId, mode = item.Mode, reason = item.Reason,
                operator_name = item.Operator, requested_ms = item.RequestedMs,
                state = "queued", created_ms = now, updated_ms = now,
            });
            db.Restores.AddRange(rows);
            await db.SaveChangesAsync(token).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
        _logger.LogInformation("Backup operator restore {RestoreId}: {Queued} of {Count} revision(s) queued, mode {Mode}",
            item.RestoreId, rows.Count(r => r.state == "queued"), rows.Count, item.Mode);
    }

    static void Fail(BackupRestoreRow row, string error)
    {
        row.state = "failed";
        row.error_code = error;
    }

    /// <summary>Records worked-out states and reports anything the server has no answer for yet.</summary>
    /// <returns>How many requests were reported and acknowledged by the server.</returns>
    /// <remarks>
    /// A request still queued is not reported. Any other state is reported
    /// once; the server's acknowledgement is what marks it as reported.
    /// </remarks>
    public async Task<int> SyncAsync(CancellationToken ct)
    {
        List<BackupOperatorRow> open;
        // Queued and waiting_owner requests are re-read on every sync even after they were
        // reported, because their attempts can still move on to a final state.
        await using (var db = _index.CreateContext())
            open = await db.OperatorRestores.AsNoTracking()
                .Where(r => r.reported_state == null || r.reported_state != r.state
                    || r.state == "queued" || r.state == "waiting_owner")
                .OrderBy(r => r.created_ms)
                .ToListAsync(ct).ConfigureAwait(false);

        var reported = 0;
        // A connection is opened only once some request has an outcome to send, and that one
        // connection is reused for the rest of the loop.
        BackupConnection? connection = null;
        try
        {
            foreach (var restore in open)
            {
                List<BackupRestoreRow> rows;
                await using (var db = _index.CreateContext())
                    rows = await db.Restores.AsNoTracking()
                        .Where(r => r.operator_restore_id == restore.restore_id)
                        .OrderBy(r => r.revision_id)
                        .ToListAsync(ct).ConfigureAwait(false);
                var state = StateOf(rows);
                await SaveStateAsync(restore, rows, state, ct).ConfigureAwait(false);
                // The state is saved locally before this check, so notices and the stored state
                // advance even when nothing is sent. A request still in progress, or one whose
                // outcome the server already acknowledged, is not sent again.
                if (state == "queued" || state == restore.reported_state) continue;

                if (connection is null)
                {
                    var (connected, _) = await _coordinator.ConnectAsync(ct).ConfigureAwait(false);
                    connection = connected;
                    // The requests not sent in this pass stay unreported and are picked up on a
                    // later sync.
                    if (connection is null) break; // No LAN server now: report on a later poll.
                }
                var result = new BackupOperatorResultRequest
                {
                    State = state,
                    Items = rows.Select(r => new BackupOperatorResultItem
                    {
                        RevisionId = r.revision_id,
                        State = r.state switch
                        {
                            "done" => "done",
                            "failed" => "failed",
                            "waiting_owner" => "waiting_owner",
                            _ => "queued",
                        },
                        Error = r.state == "failed" ? r.error_code ?? "write_failed" : null,
                        ConflictKept = r.state == "done" && r.conflict_name is not null,
                    }).ToList(),
                };
                var replyAck = await _server.OperatorResultAsync(connection.ServerIp, connection.Session,
                    restore.restore_id, result, ct).ConfigureAwait(false);
                // A 409 or 404 also marks the state reported. Without that, a request the server
                // rejects or no longer knows would be re-sent on every sync.
                if (replyAck.Is(204) || replyAck.Is(409) || replyAck.Is(404))
                {
                    await _index.WriteAsync(async (db, token) =>
                    {
                        var row = await db.OperatorRestores.SingleOrDefaultAsync(r => r.restore_id == restore.restore_id, token).ConfigureAwait(false);
                        // The request may have been pruned since it was read. In that case nothing
                        // is updated, but the report still counts.
                        if (row is not null) row.reported_state = state;
                        await db.SaveChangesAsync(token).ConfigureAwait(false);
                        return 0;
                    }, ct).ConfigureAwait(false);
                    reported++;
                }
            }
        }
        finally
        {
            connection?.Dispose();
        }
        // The unread counts are refreshed after every sync, because SaveStateAsync may have added
        // notices or reopened read ones.
        await RefreshUnreadAsync(ct).ConfigureAwait(false);
        return reported;
    }

    /// <summary>
    /// One request's answer, worked out from its attempts.
    /// </summary>
    internal static string StateOf(IReadOnlyList<BackupRestoreRow> rows)
    {
        // An empty set counts as failed, so a request with no attempts is still reported and not
        // left queued for ever.
        if (rows.Count == 0)
            // No attempt left that could still complete.
            return "failed";
        // The checks run in this order: any attempt still running makes the request queued, then
        // any attempt waiting for its owner makes it waiting_owner. Only then is it decided from
        // the count of done attempts. For example, done, done, failed gives "partial".
        if (rows.Any(r => r.state is "queued" or "downloading"
            or "fetching" or "writing"))
            return "queued";
        if (rows.Any(r => r.state == "waiting_owner"))
            return "waiting_owner";
        var done = rows.Count(r => r.state == "done");
        return done == rows.Count ? "done"
            : done == 0 ? "failed" : "partial";
    }

    /// <summary>
    /// The request's tray notices — one per owner that has restore events in
    /// it, so one account's acknowledgement never changes what another account
    /// sees in its own tray.
    /// </summary>
    Task SaveStateAsync(BackupOperatorRow restore, IReadOnlyList<BackupRestoreRow> rows, string state, CancellationToken ct)
        => _index.WriteAsync(async (db, token) =>
        {
            var now = NowMs(_time);
            var row = await db.OperatorRestores.SingleOrDefaultAsync(r => r.restore_id == restore.restore_id, token).ConfigureAwait(false);
            // Returning without saving leaves no notice behind for a request that no longer
            // exists.
            if (row is null) return 0; // Pruned while the sync ran: nothing to record against.
            if (row.state != state) { row.state = state; row.updated_ms = now; }
            // One notice is kept per distinct owner, and the null owner stands for the
            // machine-wide notice. Each notice holds the state of that owner's attempts only. For
            // example, the owner's rows could be done while another owner's rows failed.
            if (state != "queued")
                foreach (var owner in rows.Select(r => r.requested_by_sid).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var mine = rows.Where(r => string.Equals(r.requested_by_sid, owner, StringComparison.OrdinalIgnoreCase)).ToList();
                    var ownerState = StateOf(mine);
                    var notice = await db.Notices.SingleOrDefaultAsync(
                        n => n.operator_restore_id == restore.restore_id && n.owner_sid == owner, token).ConfigureAwait(false);
                    if (notice is null)
                        db.Notices.Add(new BackupNoticeRow
                        {
                            notice_id = Guid.NewGuid().ToString("D"), operator_restore_id = restore.restore_id,
                            owner_sid = owner, state = ownerState, created_ms = now, updated_ms = now,
                        });
                    else if (notice.state != ownerState)
                    {
                        notice.state = ownerState;
                        notice.updated_ms = now;
                        notice.read_ms = null; // A new outcome on a read notice is news again.
                    }
                }
            await db.SaveChangesAsync(token).ConfigureAwait(false);
            return 0;
        }, ct);

    /// <summary>The request notices one tray session is allowed to see: its own, plus any machine-wide one for an administrator.</summary>
    /// <returns>Newest first, live notices plus ones still unread whatever their age.</returns>
    public async Task<List<BackupTrayNotice>> NoticesAsync(string? callerSid, bool administrator, CancellationToken ct)
    {
        // NoticeKeep in milliseconds is 30 × 86,400,000 = 2,592,000,000.
        var since = NowMs(_time) - (long)NoticeKeep.TotalMilliseconds;
        await using var db = _index.CreateContext();
        var notices = await db.Notices.AsNoTracking()
            .Where(n => (n.owner_sid == callerSid || (administrator && n.owner_sid == null))
                        && (n.read_ms == null || n.updated_ms >= since))
            .OrderByDescending(n => n.updated_ms)
            .Take(50)
            .ToListAsync(ct).ConfigureAwait(false);

        var list = new List<BackupTrayNotice>();
        foreach (var notice in notices)
        {
            var restore = await db.OperatorRestores.AsNoTracking()
                .SingleOrDefaultAsync(r => r.restore_id == notice.operator_restore_id, ct).ConfigureAwait(false);
            // A notice whose request is no longer in the index is left out.
            if (restore is null) continue;
            var rows = await db.Restores.AsNoTracking()
                .Where(r => r.operator_restore_id == restore.restore_id && r.requested_by_sid == notice.owner_sid)
                .OrderBy(r => r.revision_id)
                .ToListAsync(ct).ConfigureAwait(false);
            list.Add(new BackupTrayNotice
            {
                NoticeId = notice.notice_id,
                Kind = NoticeKind,
                OperatorRestoreId = restore.restore_id,
                State = notice.state,
                Mode = restore.mode,
                Operator = restore.operator_name,
                Reason = restore.reason,
                RequestedMs = restore.requested_ms,
                UpdatedMs = notice.updated_ms,
                ReadMs = notice.read_ms,
                Restores = rows.Select(BackupRestoreEngine.TrayDetail).ToList(),
            });
        }
        return list;
    }

    /// <summary>Marks a request notice read. Idempotent; <c>false</c> when not the caller's or administrator's.</summary>
    public async Task<bool> AckAsync(string noticeId, string? callerSid, bool administrator, CancellationToken ct)
    {
        var done = await _index.WriteAsync(async (db, token) =>
        {
            var notice = await db.Notices.SingleOrDefaultAsync(n => n.notice_id == noticeId, token).ConfigureAwait(false);
            // Owners are compared case-insensitively, the same way the unread counts are grouped.
            if (notice is null || (!string.Equals(notice.owner_sid, callerSid, StringComparison.OrdinalIgnoreCase)
                                   && !(administrator && notice.owner_sid is null))) return false;
            // The first read time is kept, so repeating the acknowledgement changes nothing.
            notice.read_ms ??= NowMs(_time);
            await db.SaveChangesAsync(token).ConfigureAwait(false);
            return true;
        }, ct).ConfigureAwait(false);
        // Counts are refreshed even when the acknowledgement was refused, so they match the index.
        await RefreshUnreadAsync(ct).ConfigureAwait(false);
        return done;
    }

    async Task RefreshUnreadAsync(CancellationToken ct)
    {
        await using var db = _index.CreateContext();
        var owners = await db.Notices.AsNoTracking().Where(n => n.read_ms == null)
            .Select(n => n.owner_sid).ToListAsync(ct).ConfigureAwait(false);
        // Notices with no owner are counted under "", the same key as MachineOwner, so
        // UnreadNotices finds them only for an administrator. The whole dictionary is replaced in
        // one assignment, so a reader sees either the old counts or the new ones, never a mix.
        _unread = owners.GroupBy(o => o ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
    }
}
