namespace Patch.Management.Client.Backup.Engine;

using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Index;

/// <summary>
/// Scans one backup root into the index. It enumerates the root folder by folder and adds new
/// entries. It updates changed rows, marking them <c>pending</c> or <c>synced</c>, and applies
/// the filter. When an absent entry reappears, its queued tombstone is dropped. At the end it
/// marks indexed rows absent when their folder chain was fully enumerated and they were not seen.
/// The walk is iterative, so path depth is not bounded by the call stack.
/// </summary>
public sealed class BackupDirectoryScanner
{
    private readonly BackupIndexStore _index;
    private readonly IBackupFileSystem _fs;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupDirectoryScanner> _logger;

    public BackupDirectoryScanner(
        BackupIndexStore index, IBackupFileSystem fs, TimeProvider time, ILogger<BackupDirectoryScanner> logger)
    {
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _fs = fs ?? throw new ArgumentNullException(nameof(fs));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<BackupScanResult> ScanAsync(
        BackupRootRow root, string rootFinalPath, BackupFilter filter, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(filter);
        var result = new BackupScanResult();
        // One timestamp per run, so all rows marked absent in it share absent_since_ms.
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();

        // The root's index rows, loaded once before the walk.
        List<BackupEntryRow> current;
        await using (BackupIndexContext db = _index.CreateContext())
        {
            // Loaded untracked; rows are later written back with AddRange and UpdateRange in
            // separate contexts.
            current = await db.Entries.AsNoTracking()
                .Where(e => e.root_id == root.root_id).ToListAsync(ct);
        }
        var byId = current.ToDictionary(r => r.entry_id);
        var byName = new Dictionary<(long Parent, string Key), BackupEntryRow>();
        foreach (var r in current)
            byName[(r.parent_id, r.name_key)] = r;

        // Membership of this run: visited (seen this run), excluded (excluded folders),
        // incomplete (folders that could not be listed — their indexed children are never
        // marked absent).
        var visited = new HashSet<long>();
        var excluded = new HashSet<long>();
        var incomplete = new HashSet<long>();
        var reappeared = new List<long>();
        long filesSeen = 0;

        var stack = new Stack<(string FinalPath, string RelPath, long Parent)>();
        stack.Push((rootFinalPath, string.Empty, 0L));
        while (stack.Count > 0)
        {
            // Fresh lists each folder, so every batch holds only one folder's rows.
            var added = new List<BackupEntryRow>();
            var changed = new List<BackupEntryRow>();
            ct.ThrowIfCancellationRequested();
            var (folder, relDir, parent) = stack.Pop();

            IReadOnlyList<BackupDirItem> items;
            try
            {
                items = _fs.List(folder);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // The parent id, not the folder's own id, is recorded; for the root that is 0,
                // which later stops any absent marking.
                incomplete.Add(parent);
                result.Complete = false;
                result.UnreadableFolders++;
                _logger.LogInformation(
                    "Backup scan: a folder of root {RootId} cannot be listed ({Type}); its subtree is kept as it was",
                    root.root_id, e.GetType().Name);
                continue;
            }

            var folders = new List<(BackupEntryRow Row, string FinalPath, string RelPath)>();
            // Ordinal name order keeps listing and index updates deterministic across runs.
            foreach (var item in items.OrderBy(i => i.Name, StringComparer.Ordinal))
            {
                var rel = relDir.Length == 0 ? item.Name : relDir + "\\" + item.Name;
                var key = _fs.NameKey(item.Name);
                var decision = filter.Decide(rel, item.Name, item.IsDirectory, item.Attrs, item.Size);
                byName.TryGetValue((parent, key), out BackupEntryRow? row);

                // A container entry whose kind changed (same name now a file, or a file now a
                // folder) is handled as a new logical container: the old entry is retired out
                // of the name map (kept as absent) and a fresh row is created in its place.
                if (row is not null && row.is_dir != item.IsDirectory)
                {
                    byName.Remove((parent, key));
                    // The name key is made unique by appending a NUL and the entry id, so the
                    // retired row no longer collides with the fresh row on (parent, name_key) and
                    // stays out of the name map for the rest of the run.
                    row.name_key = row.name_key + '\0' + row.entry_id.ToString(CultureInfo.InvariantCulture);
                    changed.Add(row);
                    row = null;
                }

                if (item.IsDirectory)
                {
                    var state = decision == BackupFilterVerdict.Excluded ? "excluded" : "dir";
                    BackupEntryRow dir = row ?? new BackupEntryRow
                    {
                        root_id = root.root_id,
                        parent_id = parent,
                        name = item.Name,
                        name_key = key,
                        is_dir = true,
                    };
                    var dirChanged = row is null || dir.state != state || dir.rel_path != rel
                                     || dir.name != item.Name || dir.attrs != item.Attrs;
                    dir.state = state;
                    dir.rel_path = rel;
                    dir.name = item.Name;
                    dir.attrs = item.Attrs;
                    dir.mtime_ticks = item.MtimeTicks;
                    dir.ctime_ticks = item.CtimeTicks;
                    if (row is null) added.Add(dir);
                    else if (dirChanged) changed.Add(dir);

                    if (state == "excluded")
                    {
                        // Only known folders can be excluded containers; a newly added excluded
                        // folder has no indexed children yet.
                        if (row is not null) excluded.Add(row.entry_id); // children not enumerated
                        if (row is not null) visited.Add(row.entry_id);
                    }
                    else
                    {
                        folders.Add((dir, _fs.Combine(folder, item.Name), rel));
                    }
                    continue;
                }

                // Files: size/time hints only — never any content read.
                result.FilesSeen++;
                var filtered = BackupFilter.StateOf(decision);
                // Excluded files are counted in FilesSeen but not toward filesSeen, so a root
                // holding only excluded files still counts as empty.
                if (decision != BackupFilterVerdict.Excluded) // count transfer candidates
                    filesSeen++;

                if (row is null)
                {
                    var state = filtered ?? "pending";
                    var nr = new BackupEntryRow
                    {
                        root_id = root.root_id,
                        parent_id = parent,
                        name = item.Name,
                        name_key = key,
                        rel_path = rel,
                        size = item.Size,
                        mtime_ticks = item.MtimeTicks,
                        ctime_ticks = item.CtimeTicks,
                        attrs = item.Attrs,
                        state = state,
                    };
                    if (filtered is null) result.Changed++;
                    added.Add(nr);
                }
                else
                {
                    visited.Add(row.entry_id);
                    if (Observe(row, item, rel, filtered, out var nowPending, reappeared))
                    {
                        if (nowPending) result.Changed++;
                        changed.Add(row);
                    }
                }
            }

            // Writes happen once per folder, so entry ids of added rows exist before their
            // subfolders are pushed with those ids as parent.
            if (added.Count > 0 || changed.Count > 0)
            {
                await _index.WriteAsync(async (db, token) =>
                {
                    if (added.Count > 0) db.Entries.AddRange(added);
                    if (changed.Count > 0) db.Entries.UpdateRange(changed);
                    await db.SaveChangesAsync(token);
                    return 0;
                }, ct);
                // Added rows are registered only after save, since their entry_id is assigned by
                // the database.
                foreach (var a in added)
                {
                    byId[a.entry_id] = a;
                    byName[(a.parent_id, a.name_key)] = a;
                    visited.Add(a.entry_id);
                }
            }

            // Subfolders are pushed in reverse, so they are listed in name order.
            foreach (var (dir, path, rel) in folders.AsEnumerable().Reverse())
            {
                // Marked visited here rather than at listing, so a folder that then fails to list
                // still counts as seen while its children are guarded by incomplete.
                visited.Add(dir.entry_id);
                stack.Push((path, rel, dir.entry_id));
            }
        }

        // Reappeared entries: their queued tombstones are dropped.
        if (reappeared.Count > 0)
        {
            await _index.WriteAsync(async (db, token) =>
            {
                // Only queued tombstones are deleted; those in any other state are left alone.
                await db.Tombstones.Where(t => t.root_id == root.root_id && t.state == "queued"
                                               && t.entry_id != null && reappeared.Contains(t.entry_id.Value))
                    .ExecuteDeleteAsync(token);
                return 0;
            }, ct);
        }

        if (incomplete.Contains(0))
            return result; // the root folder could not be enumerated: nothing is absent
        // No transfer candidates seen while synced files are still indexed is taken as the root
        // being unavailable, so nothing is marked absent. For example, an unmounted volume that
        // lists as empty leaves every row as it was.
        if (filesSeen == 0 && current.Any(r => !r.is_dir && r.server_file_id is not null && r.state != "absent"))
        {
            result.RootEmpty = true; // an empty scan that looks like unavailability
            return result;
        }

        await MarkAbsentAsync(root, byId, visited, incomplete, excluded, now, result, ct);
        return result;
    }

    /// <summary>
    /// True when the row's current size, time and attributes match what was last synced to the
    /// server.
    /// </summary>
    internal static bool MatchesSynced(BackupEntryRow row) =>
        row.server_file_id is not null
        && row.synced_revision_id is not null
        && row.synced_size == row.size
        && row.synced_mtime_ticks == row.mtime_ticks
        && row.synced_attrs == row.attrs;

    /// <summary>
    /// Marks rows absent that were not seen this run while their whole folder chain was
    /// enumerated. Folders and files without a server object are removed from the index;
    /// a row whose container is excluded or incomplete is left alone.
    /// </summary>
    private async Task MarkAbsentAsync(
        BackupRootRow root, Dictionary<long, BackupEntryRow> byId, HashSet<long> visited,
        HashSet<long> incomplete, HashSet<long> excluded, long now, BackupScanResult result,
        CancellationToken ct)
    {
        var absent = new List<BackupEntryRow>();
        var drop = new List<long>();
        foreach (var row in byId.Values)
        {
            if (visited.Contains(row.entry_id) || !Known(row, byId, visited, incomplete, excluded))
                continue;
            // Folders and files never uploaded have nothing to relocate or unlink on the server,
            // so they are deleted outright instead of kept as absent.
            if (row.is_dir || row.server_file_id is null)
            {
                drop.Add(row.entry_id); // no server object to relocate: plain removal
                continue;
            }
            // Already absent rows keep their original absent_since_ms and are not written again.
            if (row.state == "absent") continue;
            row.state = "absent";
            row.absent_since_ms ??= now;
            absent.Add(row);
        }

        // The total counts newly absent rows plus unseen file rows already absent; rows dropped
        // above are not included.
        result.Absent = absent.Count + byId.Values
            .Count(r => !visited.Contains(r.entry_id) && r.state == "absent" && !r.is_dir);
        if (absent.Count == 0 && drop.Count == 0) return;
        await _index.WriteAsync(async (db, token) =>
        {
            if (drop.Count > 0)
            {
                // chunked: SQLite's parameter ceiling applies to the InClause list too
                foreach (var batch in drop.Chunk(500))
                    await db.Entries.Where(e => batch.Contains(e.entry_id)).ExecuteDeleteAsync(token);
            }
            if (absent.Count > 0) db.Entries.UpdateRange(absent);
            await db.SaveChangesAsync(token);
            return 0;
        }, ct);
    }

    /// <summary>True when the row's whole container chain was seen or reported this run.</summary>
    private static bool Known(
        BackupEntryRow row, Dictionary<long, BackupEntryRow> byId,
        HashSet<long> visited, HashSet<long> incomplete, HashSet<long> excluded)
    {
        var parent = row.parent_id;
        var guard = 0;
        // The guard caps the climb at 4096 steps, so a cycle in parent ids cannot loop forever;
        // hitting it falls through to the root check.
        while (parent != 0 && guard++ < 4096)
        {
            if (excluded.Contains(parent) || incomplete.Contains(parent)) return false;
            if (visited.Contains(parent)) return true;
            // A parent id missing from the map counts as known, so the row is judged only by the
            // checks already passed.
            if (!byId.TryGetValue(parent, out var p)) return true; // container vanished mid-walk
            parent = p.parent_id;
        }
        // Reached at the root (parent 0) or when the guard runs out; the answer then rests only on
        // whether the root itself was listed.
        return !incomplete.Contains(0);
    }

    /// <summary>
    /// Applies what was observed to a known file row: a filtered state is taken as is;
    /// otherwise a changed or previously ineligible row becomes <c>synced</c> when it still
    /// matches the synced copy, else <c>pending</c>. Returns whether the row changed.
    /// </summary>
    private static bool Observe(
        BackupEntryRow row, BackupDirItem item, string rel, string? filtered,
        out bool nowPending, List<long> reappeared)
    {
        nowPending = false;
        var changed = row.size != item.Size || row.mtime_ticks != item.MtimeTicks
                      || row.ctime_ticks != item.CtimeTicks || row.attrs != item.Attrs;
        // Snapshot taken before any field is overwritten, for the comparison on return.
        var before = (row.state, row.rel_path, row.name);

        // Reappearance: an absent entry is live again; drop its queued unlink.
        if (row.state == "absent")
        {
            row.absent_since_ms = null;
            reappeared.Add(row.entry_id);
        }

        row.size = item.Size;
        row.mtime_ticks = item.MtimeTicks;
        row.ctime_ticks = item.CtimeTicks;
        row.attrs = item.Attrs;
        row.rel_path = rel;
        row.name = item.Name;

        if (filtered is not null)
        {
            row.state = filtered;
        }
        else if (changed || row.state != "too_large" || row.last_error != "file_too_large")
        {
            // A file refused as too large stays so until it changes.
            if (changed || row.state is "absent" or "excluded" or "too_large" or "placeholder")
            {
                if (MatchesSynced(row))
                {
                    row.state = "synced";
                }
                else
                {
                    row.state = "pending";
                    // Becoming pending clears retry bookkeeping, so a changed file is tried again
                    // at once.
                    row.attempts = 0;
                    row.next_attempt_ms = 0;
                    row.last_error = null;
                    nowPending = true;
                }
            }
        }
        // Reports a change when stat fields differ or when state, path or name moved; a pure
        // rename under the same key therefore still reaches the write.
        return changed || before != (row.state, row.rel_path, row.name);
    }
}
