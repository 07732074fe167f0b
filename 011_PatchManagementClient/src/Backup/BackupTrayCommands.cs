/*
 * Turns each BK command that arrives from the tray over the pipe into a BackupTrayResponse.
 * HandleAsync checks the caller, links a token that cancels after ServerBudget, applies the
 * activation and licence gates, then dispatches by token to one handler. Handlers that read the
 * local index call EnsureIndexAsync first and resolve roots or entries through RootAsync and
 * EntryAsync, which share one set of scope refusals. Handlers that need the server open a
 * connection through ConnectAsync and dispose it after use. List answers are filled item by item
 * by Fit to stay under AnswerBudget, and their cursors let the tray resume where a page was cut.
 */
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Client.Backup.Restore;
using Patch.Management.Client.Pipes;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Patch.Management.Client.Backup;

/// <summary>Answers the tray's BK pipe commands: status, sync, pause and resume,
/// browsing roots, entries, versions and deletions, restores, per-user rules
/// and operator notices. Every answer stays within the pipe's size budget.</summary>
public sealed class BackupTrayCommands(
    BackupActivation activation,
    BackupEnrollment enrollment,
    BackupCoordinator coordinator,
    BackupIndexStore index,
    BackupServerClient server,
    BackupRestoreEngine restores,
    BackupReportOutbox outbox,
    IPmLicense license,
    TimeProvider time,
    ILogger<BackupTrayCommands> logger,
    BackupOperatorRestores? operators = null)
    : IBackupTrayCommands
{
    /// <summary>
    /// Upper bound on an answer's serialised length as Fit measures it; Fit stops adding items
    /// before the running total would pass it.
    /// </summary>
    public const int AnswerBudget = 64512;
    /// <summary>
    /// Most entries one BK_LIST page can hold; ListAsync reads one row more than this, so a full
    /// page can tell whether more rows follow.
    /// </summary>
    public const int ListPage = 500;
    /// <summary>
    /// Time allowed for one command; HandleAsync cancels its linked token after this, and that
    /// expiry is answered as server_unreachable.
    /// </summary>
    public static readonly TimeSpan ServerBudget = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Dependencies are null-checked into fields, so a missing one fails at construction rather
    /// than on the first pipe command; operators stays optional, and the notice handlers refuse as
    /// backup_unavailable when it is null.
    /// </summary>
    private readonly IPmLicense license = license ?? throw new ArgumentNullException(nameof(license));
    private readonly BackupActivation activation = activation ?? throw new ArgumentNullException(nameof(activation));
    private readonly BackupEnrollment enrollment = enrollment ?? throw new ArgumentNullException(nameof(enrollment));
    private readonly BackupCoordinator coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
    private readonly BackupIndexStore index = index ?? throw new ArgumentNullException(nameof(index));
    private readonly BackupServerClient server = server ?? throw new ArgumentNullException(nameof(server));
    private readonly BackupRestoreEngine restores = restores ?? throw new ArgumentNullException(nameof(restores));
    private readonly BackupReportOutbox outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
    private readonly TimeProvider time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly ILogger<BackupTrayCommands> logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Current time as Unix milliseconds from the injected TimeProvider; pause deadlines and rule
    /// timestamps both use it.
    /// </summary>
    private long NowMs => time.GetUtcNow().ToUnixTimeMilliseconds();
    /// <summary>
    /// Matches a positive decimal id of 1 to 19 digits, with no sign, spaces or leading zero,
    /// anchored to the whole string, with a 100 ms match timeout. Nineteen digits can still exceed
    /// long.MaxValue, which is why ListAsync also runs TryParse.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex IdText = new(
        "\\A[1-9][0-9]{0,18}\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    /// <summary>Status from the current snapshot, with no server call.</summary>
    public BackupTrayStatus? Status(WuPipeCaller caller)
    {
        // Outside the Active state there is no status; StatusAsync turns this null into
        // backup_unavailable.
        if (activation.State != BackupActivationState.Active) return null;
        // Snapshot and pause deadline are read once, so the whole status comes from one published
        // snapshot.
        var snap = coordinator.Snapshot;
        var paused = coordinator.PausedUntilMs;
        var licensed = license.Allows(PmFeature.Backup);
        // State precedence: not_licensed beats paused, which beats the engine's own state. Unread
        // notices are counted only for a licensed caller with no refusal and a user SID, and only
        // when operators is present; otherwise the count is 0.
        var status = new BackupTrayStatus
        {
            State = !licensed ? "not_licensed" : paused.HasValue ? "paused" : snap.State,
            LastRunMs = snap.LastRunMs, LastSuccessMs = snap.LastSuccessMs,
            LastOutcome = snap.LastOutcome, PendingFiles = snap.PendingFiles,
            PendingBytes = snap.PendingBytes, LockedFiles = snap.LockedFiles,
            UnreadableFiles = snap.UnreadableFiles, RefusedRoots = snap.RefusedRoots,
            QuotaBytes = snap.QuotaBytes, QuotaUsedBytes = snap.QuotaUsedBytes,
            PausedUntilMs = paused,
            // Fresh copies: the coordinator publishes its snapshot by reference, so
            // handing out its own mutable entries would let the pipe's serialiser
            // race a publish that replaces them mid-encode.
            Roots = [.. snap.RootList.Select(r => new BackupTrayRoot
            {
                RootId = r.RootId, DisplayName = r.DisplayName, Kind = r.Kind, State = r.State
            })],
            Restore = restores.Current,
            NextRunMs = snap.NextRunMs,
            Cloud = snap.Cloud,
            Policy = snap.Policy,
            NoticesUnread = licensed && caller is { Refusal: null } && !string.IsNullOrEmpty(caller.UserSid)
                ? operators?.UnreadNotices(caller.UserSid!, caller.Administrator) ?? 0 : 0,
            Licensed = licensed,
            Running = coordinator.Running
        };
        return status;
    }

    private async Task<BackupTrayResponse> StatusAsync(WuPipeCaller caller, CancellationToken ct)
    {
        // The index is prepared before the status is read, but the result is not checked, because
        // Status reads only the coordinator's snapshot and in-memory state.
        await coordinator.EnsureIndexAsync(ct);
        var status = Status(caller);
        return status is null ? BackupTrayResponse.Refused("backup_unavailable") : new BackupTrayResponse
        {
            Ok = true, Code = "accepted", Status = status
        };
    }

    /// <summary>Entry point: validates the caller and runs the command under the
    /// server budget; running out of that budget is answered as server_unreachable.</summary>
    public async Task<BackupTrayResponse> HandleAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        if (request is null || caller is null) return BackupTrayResponse.Refused("invalid_request");
        // A refusal already attached to the caller is passed back as its own code.
        if (caller.Refusal is not null) return BackupTrayResponse.Refused(caller.Refusal);
        // Every handler below can use UserSid with the null-forgiving operator, because a caller
        // without one stops here.
        if (string.IsNullOrEmpty(caller.UserSid)) return BackupTrayResponse.Refused("not_authorized");
        // Fixed-scope requests are limited to administrators before the token is even looked at.
        if (request.Scope == BackupTrayScope.Fixed && !caller.Administrator)
            return BackupTrayResponse.Refused("administrator_required");

        // The linked source cancels on the caller's token or on ServerBudget, whichever comes
        // first, and is disposed when the method returns.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(ServerBudget);
        try
        {
            // BK_DIAG runs before the activation and licence gates, so it still answers when
            // backup is inactive or unlicensed.
            if (request.Token == "BK_DIAG") return await DiagAsync(budget.Token);
            if (activation.State != BackupActivationState.Active)
                return BackupTrayResponse.Refused("backup_unavailable");
            // BK_STATUS still answers without a licence (reporting not_licensed);
            // every other command needs one.
            if (request.Token != "BK_STATUS" && !license.Allows(PmFeature.Backup))
            {
                logger.LogInformation("Pipe {Token} refused: {Code}", request.Token, "not_licensed");
                return BackupTrayResponse.Refused("not_licensed");
            }
            // Each handler gets the budget token, not the raw one; an unknown token falls through
            // to invalid_request.
            var response = request.Token switch
            {
                "BK_STATUS" => await StatusAsync(caller, budget.Token),
                "BK_SYNC_NOW" => await SyncNowAsync(budget.Token),
                "BK_PAUSE" => await PauseAsync(request, budget.Token),
                "BK_RESUME" => await ResumeAsync(budget.Token),
                "BK_ROOTS" => await RootsAsync(caller, budget.Token),
                "BK_LIST" => await ListAsync(request, caller, budget.Token),
                "BK_VERSIONS" => await VersionsAsync(request, caller, budget.Token),
                "BK_DELETED" => await DeletedAsync(request, caller, budget.Token),
                "BK_RESTORE" => await RestoreAsync(request, caller, budget.Token),
                "BK_RESTORE_DELETED" => await RestoreDeletedAsync(request, caller, budget.Token),
                "BK_RESTORE_STATUS" => await RestoreStatusAsync(request, caller, budget.Token),
                "BK_EXCLUDE" or "BK_INCLUDE" =>
                    await RuleAsync(request, caller, budget.Token),
                "BK_NOTICES" => await NoticesAsync(caller, budget.Token),
                "BK_NOTICE_ACK" => await NoticeAckAsync(request, caller, budget.Token),
                _ => BackupTrayResponse.Refused("invalid_request")
            };
            // Handler refusals are logged here in one place; the licence gate above logs its own
            // because it returns before reaching this line.
            if (!response.Ok)
                logger.LogInformation("Pipe {Token} refused: {Code}", request.Token, response.Code);
            return response;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a budget expiry reaches this line; cancellation by the caller's own token is
            // not caught and propagates.
            return BackupTrayResponse.Refused("server_unreachable");
        }
        catch (BackupIndexUnavailableException)
        {
            // An index failure thrown from any handler is answered as backup_unavailable.
            return BackupTrayResponse.Refused("backup_unavailable");
        }
    }

    private async Task<BackupTrayResponse> SyncNowAsync(CancellationToken ct)
    {
        // Sync now needs an effective policy with AllowUserBackupNow set; a null policy is
        // refused.
        var policy = await coordinator.EffectivePolicyAsync(ct);
        if (policy is not { AllowUserBackupNow: true })
            return BackupTrayResponse.Refused("user_backup_now_off");
        // RunAtMs stays null when the coordinator returns no scheduled time.
        var runAt = await coordinator.RequestSyncNowAsync("BK_SYNC_NOW");
        var answer = BackupTrayResponse.Accepted();
        answer.RunAtMs = runAt?.ToUnixTimeMilliseconds();
        return answer;
    }

    private async Task<BackupTrayResponse> PauseAsync(BackupTrayRequest request, CancellationToken ct)
    {
        var policy = await coordinator.EffectivePolicyAsync(ct);
        // Example: with AllowUserPauseMaxMin 60, Minutes 30 is accepted and the deadline is now
        // plus 1,800,000 ms, while Minutes 0 or 61 is pause_too_long.
        var maximum = policy?.AllowUserPauseMaxMin ?? 0;
        // A null Minutes is refused as invalid_request. With no policy the maximum is 0, so every
        // pause is refused as pause_too_long.
        if (request.Minutes is not { } minutes)
            return BackupTrayResponse.Refused("invalid_request");
        if (minutes < 1 || minutes > maximum)
            return BackupTrayResponse.Refused("pause_too_long");
        // Casting to long before multiplying keeps a large minute count from overflowing int.
        var until = NowMs + (long)minutes * 60_000;
        await coordinator.PauseAsync(until, ct);
        var answer = BackupTrayResponse.Accepted();
        answer.PausedUntilMs = until;
        return answer;
    }

    private async Task<BackupTrayResponse> ResumeAsync(CancellationToken ct)
    {
        // Resume refuses when the index cannot be prepared, unlike StatusAsync, which ignores that
        // result.
        if (!await coordinator.EnsureIndexAsync(ct))
            return BackupTrayResponse.Refused("backup_unavailable");
        await coordinator.ResumeAsync(ct);
        return BackupTrayResponse.Accepted();
    }

    /// <summary>Roots in the caller's own scope only: another user's User root
    /// is not_found for them, never a listing with forbidden names in it.</summary>
    private async Task<BackupTrayResponse> RootsAsync(WuPipeCaller caller, CancellationToken ct)
    {
        if (!await coordinator.EnsureIndexAsync(ct))
            return BackupTrayResponse.Refused("backup_unavailable");
        List<BackupRootRow> rows;
        // Retired roots are dropped in the query; ordering by creation time, then id, gives the
        // tray a stable order between calls.
        await using (var db = index.CreateContext())
            rows = await db.Roots.AsNoTracking()
                .Where(r => r.state != "retired")
                .OrderBy(r => r.created_ms).ThenBy(r => r.root_id)
                .ToListAsync(ct);
        var answer = BackupTrayResponse.Accepted();
        // Scope is filtered after the rows are loaded, with the same BackupRestoreScope.Allows
        // check that RootAsync applies.
        answer.Roots = [
            .. rows.Where(r => BackupRestoreScope.Allows(r, caller.UserSid, caller.Administrator))
                .Select(BackupCoordinator.TrayRoot)
        ];
        return answer;
    }

    /// <summary>A root the caller may see: unknown roots and roots outside the
    /// caller's scope are not_found, a Fixed root needs an administrator.</summary>
    private async Task<(BackupRootRow Root, BackupTrayResponse? Error)> RootAsync(
        string? rootId, WuPipeCaller caller, CancellationToken ct)
    {
        // Whenever Error is set, the Root element is null!, so callers must check Error before
        // touching Root.
        if (!await coordinator.EnsureIndexAsync(ct))
            return (null!, BackupTrayResponse.Refused("backup_unavailable"));
        BackupRootRow? root;
        // A null rootId skips the query and ends as not_found; SingleOrDefaultAsync throws if more
        // than one row shares the id.
        await using (var db = index.CreateContext())
            root = rootId is null ? null : await db.Roots.AsNoTracking().SingleOrDefaultAsync(
                r => r.root_id == rootId, ct);
        if (root is null) return (null!, BackupTrayResponse.Refused("not_found"));
        // The fixed-root check runs before the scope check, so a non-administrator gets
        // administrator_required for a fixed root rather than not_found.
        if (root.kind == "fixed" && !caller.Administrator)
            return (null!, BackupTrayResponse.Refused("administrator_required"));
        return BackupRestoreScope.Allows(root, caller.UserSid, caller.Administrator)
            ? (root, null)
            : (null!, BackupTrayResponse.Refused("not_found"));
    }

    /// <summary>An entry with its root, under the same refusals as the root.</summary>
    private async Task<(BackupEntryRow Entry, BackupRootRow Root, BackupTrayResponse? Error)> EntryAsync(
        long entryId, WuPipeCaller caller, CancellationToken ct)
    {
        if (!await coordinator.EnsureIndexAsync(ct))
            return (null!, null!, BackupTrayResponse.Refused("backup_unavailable"));
        BackupEntryRow? entry;
        await using (var db = index.CreateContext())
            entry = await db.Entries.AsNoTracking().SingleOrDefaultAsync(e => e.entry_id == entryId, ct);
        if (entry is null) return (null!, null!, BackupTrayResponse.Refused("not_found"));
        // The entry's root goes back through RootAsync, which calls EnsureIndexAsync again, so
        // entry access inherits every root refusal.
        var (root, refusal) = await RootAsync(entry.root_id, caller, ct);
        return refusal is null ? (entry, root, null) : (null!, null!, refusal);
    }

    /// <summary>Children of a directory (EntryId 0 = the root's top level), one
    /// keyset page; absent entries are left out. A bad cursor is invalid_request.</summary>
    private async Task<BackupTrayResponse> ListAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        var (root, refusal) = await RootAsync(request.RootId, caller, ct);
        if (refusal is not null) return refusal;
        // Cursor "0" means the first page. Any other value must pass IdText and also parse as a
        // long, or the request is invalid. Example: "00" and "-5" fail IdText, and
        // "9999999999999999999" passes IdText but fails TryParse.
        var after = 0L;
        if (request.Cursor != "0" && (!IdText.IsMatch(request.Cursor!)
            || !long.TryParse(request.Cursor, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out after)))
        {
            return BackupTrayResponse.Refused("invalid_request");
        }
        List<BackupEntryRow> rows;
        await using (var db = index.CreateContext())
        {
            // A non-zero EntryId must be a directory in this same root, so a directory id cannot
            // be listed under some other root the caller can see.
            if (request.EntryId != 0 && !await db.Entries.AsNoTracking().AnyAsync(
                e => e.entry_id == request.EntryId && e.root_id == root.root_id && e.is_dir, ct))
            {
                return BackupTrayResponse.Refused("not_found");
            }
            // Keyset paging: rows with an entry_id above the cursor, in ascending order, at most
            // ListPage + 1 of them.
            rows = await db.Entries.AsNoTracking()
                .Where(e => e.root_id == root.root_id && e.parent_id == request.EntryId
                    && e.entry_id > after && e.state != "absent")
                .OrderBy(e => e.entry_id).Take(ListPage + 1).ToListAsync(ct);
        }
        var answer = BackupTrayResponse.Accepted();
        answer.Entries = [];
        // Fit can stop short of ListPage when the answer budget fills.
        var taken = Fit(answer, rows.Take(ListPage).Select(e => new BackupTrayEntry
        {
            EntryId = e.entry_id, Name = e.name, Dir = e.is_dir, Size = e.size,
            MtimeMs = Ms(e.mtime_ticks), State = e.state
        }), answer.Entries);
        // Next is the last id that made it into the answer, so the next page starts right after
        // it. Example: 501 rows read and 500 kept gives rows[499].entry_id; if only 120 fit, it is
        // rows[119].entry_id. When every row read fits, Next stays null.
        if (taken > 0 && taken < rows.Count)
            answer.Next = rows[taken - 1].entry_id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return answer;
    }

    /// <summary>A file's versions from the server, paged by the server's cursor
    /// plus a local skip where the answer budget cuts a page short.</summary>
    private async Task<BackupTrayResponse> VersionsAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        var (entry, _, refusal) = await EntryAsync(request.EntryId, caller, ct);
        if (refusal is not null) return refusal;
        // Directories, and entries with no server file id, have no versions to show.
        if (entry.is_dir || entry.server_file_id is not { } fileId)
            return BackupTrayResponse.Refused("not_found");
        // The tray cursor carries the server's cursor plus a count of items from that server page
        // already delivered.
        if (!BackupTrayCursor.TryDecode(request.Cursor, out var serverCursor, out var skip))
            return BackupTrayResponse.Refused("invalid_request");
        // Once opened, the connection is disposed by the using block on every path, refusals
        // included.
        var (connection, problem) = await ConnectAsync(ct);
        if (connection is null) return problem!;
        using (connection)
        {
            var found = await server.FileRevisionsAsync(connection.ServerIp, connection.Session,
                fileId, serverCursor, ct);
            // A non-200 reply, or a 200 with no Items list, is mapped through ServerCode.
            var reply = found.Is(200) ? found.Read<BackupRevisionsResponse>() : null;
            if (reply?.Items is null) return BackupTrayResponse.Refused(ServerCode(found));
            var answer = BackupTrayResponse.Accepted();
            answer.Versions = [];
            // Items already delivered from this server page are skipped before the rest are
            // fitted.
            var rows = reply.Items.Skip(skip).ToList();
            var taken = Fit(answer, rows.Select(r => new BackupTrayVersion
            {
                RevisionId = r.RevisionId, Seq = r.Seq, Size = r.Size, MtimeMs = r.MtimeMs,
                CommittedMs = r.CommittedMs, Location = r.Location
            }), answer.Versions);
            answer.Next = Next(serverCursor, skip, taken, rows.Count, reply.Next);
            return answer;
        }
    }

    /// <summary>
    /// Lists a root's deleted files from the server after the same root checks as BK_LIST, paging
    /// the same way as VersionsAsync.
    /// </summary>
    private async Task<BackupTrayResponse> DeletedAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        var (root, refusal) = await RootAsync(request.RootId, caller, ct);
        if (refusal is not null) return refusal;
        if (!BackupTrayCursor.TryDecode(request.Cursor, out var serverCursor, out var skip))
            return BackupTrayResponse.Refused("invalid_request");
        var (connection, problem) = await ConnectAsync(ct);
        if (connection is null) return problem!;
        using (connection)
        {
            var found = await server.DeletedAsync(connection.ServerIp, connection.Session,
                root.root_id, serverCursor, ct);
            var reply = found.Is(200) ? found.Read<BackupDeletedResponse>() : null;
            if (reply?.Items is null) return BackupTrayResponse.Refused(ServerCode(found));
            var answer = BackupTrayResponse.Accepted();
            answer.Deleted = [];
            var rows = reply.Items.Skip(skip).ToList();
            var taken = Fit(answer, rows.Select(d => new BackupTrayDeleted
            {
                FileId = d.FileId, Path = d.Path, DeletedMs = d.DeletedMs,
                RevisionId = d.RevisionId, Size = d.Size, MtimeMs = d.MtimeMs
            }), answer.Deleted);
            answer.Next = Next(serverCursor, skip, taken, rows.Count, reply.Next);
            return answer;
        }
    }

    /// <summary>Queue a restore of the version the tray picked, in the tray's mode.</summary>
    private async Task<BackupTrayResponse> RestoreAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        // Root and mode checks happen inside QueueAsync, once the server's manifest names the
        // revision's root.
        var (connection, problem) = await ConnectAsync(ct);
        if (connection is null) return problem!;
        using (connection)
            return await QueueAsync(request.RevisionId, request.Mode, caller, connection, ct);
    }

    /// <summary>
    /// Restores a deleted file by queuing the first revision on the server's first page ("0") for
    /// that file, with no mode, so QueueAsync chooses one.
    /// </summary>
    private async Task<BackupTrayResponse> RestoreDeletedAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        var (connection, problem) = await ConnectAsync(ct);
        if (connection is null) return problem!;
        using (connection)
        {
            var found = await server.FileRevisionsAsync(connection.ServerIp, connection.Session,
                request.FileId, "0", ct);
            var reply = found.Is(200) ? found.Read<BackupRevisionsResponse>() : null;
            if (reply?.Items is null) return BackupTrayResponse.Refused(ServerCode(found));
            // An empty revision list leaves nothing to restore.
            if (reply.Items.Count == 0) return BackupTrayResponse.Refused("not_found");
            return await QueueAsync(reply.Items[0].RevisionId, null, caller, connection, ct);
        }
    }

    /// <summary>Queues a restore of one revision in a root the caller may see. The
    /// mode must be allowed by the effective policy; without one, replace is used
    /// when allowed, otherwise copy.</summary>
    private async Task<BackupTrayResponse> QueueAsync(
        long revisionId, string? mode, WuPipeCaller caller, BackupConnection connection, CancellationToken ct)
    {
        // The manifest is fetched first because it names the revision's root; scope is checked on
        // that root, not on anything the tray sent.
        var found = await server.ManifestAsync(connection.ServerIp, connection.Session, revisionId, ct);
        var manifest = found.Is(200) ? found.Read<BackupRevisionManifestResponse>() : null;
        if (manifest is null) return BackupTrayResponse.Refused(ServerCode(found));
        // A manifest for a different revision, or one with no root, counts as not_found.
        if (manifest.RevisionId != revisionId || manifest.RootId is null)
            return BackupTrayResponse.Refused("not_found");
        var (_, refusal) = await RootAsync(manifest.RootId, caller, ct);
        if (refusal is not null) return refusal;
        var policy = await coordinator.EffectivePolicyAsync(ct);
        // With no policy the allowed list is empty, so every mode is refused. Example:
        // RestoreModes ["copy"] with no mode picks copy and accepts, ["replace","copy"] picks
        // replace, and an explicit "replace" against ["copy"] is restore_mode_not_allowed.
        IReadOnlyList<string> modes = policy?.RestoreModes ?? Array.Empty<string>();
        mode ??= modes.Contains("replace") ? "replace" : "copy";
        if (!modes.Contains(mode))
            return BackupTrayResponse.Refused("restore_mode_not_allowed");
        // The engine returns a code with an optional row; a null row means a refusal with that
        // code.
        var (code, row) = await restores.QueueAsync(new BackupRestoreTicket(
            revisionId, manifest.FileId, manifest.RootId, mode,
            caller.UserSid!, caller.SessionId, caller.Administrator), ct);
        if (row is null) return BackupTrayResponse.Refused(code);
        var answer = BackupTrayResponse.Accepted();
        answer.Restore = BackupRestoreEngine.TrayDetail(row);
        return answer;
    }

    /// <summary>Per-user filters on top of the server's global ones.</summary>
    private async Task<BackupTrayResponse> RuleAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        var (entry, root, refusal) = await EntryAsync(request.EntryId, caller, ct);
        if (refusal is not null) return refusal;
        // The entry and root checks run before the policy check, so an unreachable entry is
        // refused the same way whether or not exclusions are on.
        var policy = await coordinator.EffectivePolicyAsync(ct);
        if (policy is not { AllowUserExclusions: true })
            return BackupTrayResponse.Refused("user_exclusions_off");
        var exclude = request.Token == "BK_EXCLUDE";
        // Deleting and then adding inside one WriteAsync callback replaces any earlier rule for
        // this entry, so on this path the latest exclude or include wins.
        await index.WriteAsync(async (db, token) =>
        {
            await db.UserRules.Where(r => r.root_id == root.root_id && r.entry_id == entry.entry_id)
                .ExecuteDeleteAsync(token);
            db.UserRules.Add(new BackupUserRuleRow
            {
                root_id = root.root_id, entry_id = entry.entry_id,
                action = exclude ? "exclude" : "include",
                created_by_sid = caller.UserSid!, created_ms = NowMs
            });
            await db.SaveChangesAsync(token);
            // The callback's return value is not used here.
            return 0;
        }, ct);
        logger.LogInformation("Backup user rule {Action} on entry {EntryId} of root {RootId}",
            exclude ? "exclude" : "include", entry.entry_id, root.root_id);
        return BackupTrayResponse.Accepted();
    }

    /// <summary>The caller's own request (or any request as administrator);
    /// everyone else's restore is not_found for them.</summary>
    private async Task<BackupTrayResponse> RestoreStatusAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        // A missing row and another user's restore both answer not_found; the SID comparison
        // ignores case.
        var row = await restores.FindAsync(request.RestoreId, ct);
        if (row is null || !caller.Administrator &&
            !string.Equals(row.requested_by_sid, caller.UserSid, StringComparison.OrdinalIgnoreCase))
        {
            return BackupTrayResponse.Refused("not_found");
        }
        var answer = BackupTrayResponse.Accepted();
        answer.Restore = BackupRestoreEngine.TrayDetail(row);
        return answer;
    }

    /// <summary>
    /// Lists operator notices for the caller, trimmed to the answer budget; with no operator
    /// service, or an index that cannot be prepared, it refuses as backup_unavailable.
    /// </summary>
    private async Task<BackupTrayResponse> NoticesAsync(WuPipeCaller caller, CancellationToken ct)
    {
        if (operators is null || !await coordinator.EnsureIndexAsync(ct))
            return BackupTrayResponse.Refused("backup_unavailable");
        var answer = BackupTrayResponse.Accepted();
        answer.Notices = [];
        Fit(answer, await operators.NoticesAsync(caller.UserSid!, caller.Administrator, ct),
            answer.Notices);
        return answer;
    }

    /// <summary>
    /// Acknowledges one notice; a false result from the operator service is answered as not_found.
    /// </summary>
    private async Task<BackupTrayResponse> NoticeAckAsync(
        BackupTrayRequest request, WuPipeCaller caller, CancellationToken ct)
    {
        if (operators is null || !await coordinator.EnsureIndexAsync(ct))
            return BackupTrayResponse.Refused("backup_unavailable");
        return await operators.AckAsync(
            request.NoticeId, caller.UserSid!, caller.Administrator, ct)
            ? BackupTrayResponse.Accepted()
            : BackupTrayResponse.Refused("not_found");
    }

    /// <summary>Diagnostic snapshot for support: states and counts only.</summary>
    private async Task<BackupTrayResponse> DiagAsync(CancellationToken ct)
    {
        // These basic states are read without touching the index, so they are reported even when
        // backup is inactive.
        var snap = coordinator.Snapshot;
        var diag = new BackupTrayDiag
        {
            Activation = activation.State.ToString().ToLowerInvariant(),
            Enrollment = enrollment.State,
            Engine = snap.State,
            Running = coordinator.Running,
            OutboxReports = outbox.Count,
            License = BackupTrayLicense.From(license.Snapshot())
        };
        // Index counts are added only when backup is active and the index is ready.
        if (activation.State == BackupActivationState.Active && await coordinator.EnsureIndexAsync(ct))
        {
            diag.IndexReady = true;
            await using var db = index.CreateContext();
            diag.Roots = Counts(await db.Roots.AsNoTracking().GroupBy(r => r.state)
                .Select(g => new KeyValuePair<string, long>(g.Key, g.LongCount())).ToListAsync(ct));
            // Entry and error counts cover files only; directories are left out.
            diag.Entries = Counts(await db.Entries.AsNoTracking().Where(e => !e.is_dir)
                .GroupBy(e => e.state).Select(g => new KeyValuePair<string, long>(g.Key, g.LongCount())).ToListAsync(ct));
            diag.EntryErrors = Counts(await db.Entries.AsNoTracking()
                .Where(e => !e.is_dir && e.last_error != null)
                .GroupBy(e => e.last_error!).Select(g => new KeyValuePair<string, long>(g.Key, g.LongCount())).ToListAsync(ct));
            diag.Tombstones = Counts(await db.Tombstones.AsNoTracking()
                .GroupBy(t => t.state).Select(g => new KeyValuePair<string, long>(g.Key, g.LongCount())).ToListAsync(ct));
            diag.Restores = Counts(await db.Restores.AsNoTracking()
                .GroupBy(r => r.state).Select(g => new KeyValuePair<string, long>(g.Key, g.LongCount())).ToListAsync(ct));
            diag.RestoreErrors = Counts(await db.Restores.AsNoTracking()
                .Where(r => r.error_code != null)
                .GroupBy(r => r.error_code!).Select(g => new KeyValuePair<string, long>(g.Key, g.LongCount())).ToListAsync(ct));
            // Run outcomes are tallied over the 100 most recently started runs, not the whole
            // history.
            var runs = await db.Runs.AsNoTracking().OrderByDescending(r => r.started_ms).Take(100)
                .Select(r => r.outcome).ToListAsync(ct);
            diag.Runs = runs.GroupBy(o => o).ToDictionary(g => g.Key, g => (long)g.Count(), StringComparer.Ordinal);
        }
        return new BackupTrayResponse { Ok = true, Code = "accepted", Diag = diag };
    }

    /// <summary>
    /// Drops groups whose key is null, which ToDictionary would reject, and compares keys
    /// ordinally.
    /// </summary>
    private static Dictionary<string, long> Counts(List<KeyValuePair<string, long>> rows)
        => rows.Where(r => r.Key is not null).ToDictionary(r => r.Key, r => r.Value, StringComparer.Ordinal);

    private async Task<(BackupConnection? Connection, BackupTrayResponse? Problem)> ConnectAsync(CancellationToken ct)
    {
        // Only server_unreachable and not_licensed pass through unchanged; any other failure code
        // from the coordinator becomes backup_unavailable.
        var (connection, code) = await coordinator.ConnectAsync(ct);
        return connection is not null ? (connection, null)
            : (null, BackupTrayResponse.Refused(
                code == "server_unreachable" ? "server_unreachable"
                : code == "not_licensed" ? "not_licensed" : "backup_unavailable"));
    }

    /// <summary>The contract's stable code for a server reply the tray cannot
    /// turn into data, so the GUI picks one message per condition.</summary>
    internal static string ServerCode(BackupLanReply reply)
    {
        // Order matters: a transport failure is checked before any status, and 429 or 503 become
        // busy before the 404 check.
        if (reply.Failed) return "server_unreachable";
        if (reply.Kind == BackupAnswerKind.NotFound) return "backup_unavailable";   // route missing (old server)
        if (reply.Status is 429 or 503) return "busy";
        // A PreAuth answer is reported as backup_unavailable.
        if (reply.Kind == BackupAnswerKind.PreAuth) return "backup_unavailable";
        if (reply.Status == 404) return "not_found";
        // A 403 becomes not_licensed only when the server's error says so; every other unmatched
        // reply, including other 403s, is server_unreachable.
        if (reply.Status == 403 && reply.Error == "not_licensed") return "not_licensed";
        return "server_unreachable";
    }

    /// <summary>How many items fit the answer budget, in order.</summary>
    private static int Fit<T>(BackupTrayResponse answer, IEnumerable<T> items, List<T> target)
    {
        // Starts from the length of the answer as built so far plus 160, then adds each item's
        // serialised length plus one. Example: a 400-length answer and items of 199 give 560 + 200
        // per item; 319 items reach 64,360, and a 320th would reach 64,560, over 64,512.
        var size = BackupTrayContract.Serialize(answer).Length + 160;
        var taken = 0;
        foreach (var item in items)
        {
            var length = BackupJson.Serialize(item).Length + 1;
            // Stops at the first item that does not fit, so order is kept and no later, smaller
            // item is squeezed in.
            if (size + length > AnswerBudget) break;
            size += length;
            target.Add(item);
            taken++;
        }
        return taken;
    }

    private static string? Next(string serverCursor, int skip, int taken, int available, string? serverNext)
    {
        // A page cut short keeps the same server cursor with a larger skip; only when every
        // remaining item was sent does it move to the server's next cursor with skip 0, or end
        // with null. Example: skip 0, 80 items, 50 fit gives Encode(serverCursor, 50).
        if (taken < available) return BackupTrayCursor.Encode(serverCursor, skip + taken);
        return serverNext is null ? null : BackupTrayCursor.Encode(serverNext, 0);
    }

    /// <summary>FILETIME ticks → Unix milliseconds; damaged values become 0
    /// rather than failing the request.</summary>
    private static long Ms(long fileTimeTicks)
    {
        // FromFileTimeUtc throws for negative ticks or ticks beyond DateTime's range; those are
        // answered as 0.
        try { return new DateTimeOffset(DateTime.FromFileTimeUtc(fileTimeTicks)).ToUnixTimeMilliseconds(); }
        catch (ArgumentOutOfRangeException) { return 0; }
    }
}
