/*
 * Brings the local index for one backup root back in line with what the server holds. It pages
 * through the server's file list for the root and keys the items by normalized path. Then, inside
 * one index write, it clears the uploaded-generation mark on every eligible row the server doesn't
 * hold at the expected generation, so those files are uploaded again. A non-answer or an
 * unreadable page returns false before the write begins, so nothing is cleared.
 */
namespace Patch.Management.Client.Backup.Engine;

using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Core.Backup;

/// <summary>
/// Clears local upload claims that the server's file list no longer backs.
/// </summary>
public sealed class BackupIndexReconciler
{
    /// <summary>
    /// This is the page size sent with each file-list request.
    /// </summary>
    public const int PageSize = 1000;

    private readonly BackupIndexStore _index;
    private readonly BackupServerClient _server;
    private readonly ILogger<BackupIndexReconciler> _logger;

    public BackupIndexReconciler(
        BackupIndexStore index,
        BackupServerClient server,
        ILogger<BackupIndexReconciler> logger)
    {
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Walks the server's file list for one root and clears
    /// <c>last_uploaded_generation</c> on every row the server no longer holds
    /// at that generation. Returns false when the conversation must stop.
    /// </summary>
    public async Task<bool> ReconcileRootAsync(BackupRootRow root, BackupRunContext run, CancellationToken ct)
    {
        // Items are keyed by path key form, so a later item with the same key replaces an earlier
        // one.
        var server = new Dictionary<string, BackupFileItem>(StringComparer.Ordinal);
        long generation = 0, after = 0;
        // The loop ends when the cursor is missing or fails to advance. The page cap bounds the
        // number of requests even if the cursor keeps advancing.
        for (var page = 0; page < 100_000; page++)
        {
            ct.ThrowIfCancellationRequested();
            var reply = await _server.FilesAsync(run.ServerIp, run.Session, root.root_id, after, PageSize, ct);
            // A stop here returns false before any local row is touched.
            if (run.StopOnNonAnswer(reply))
            {
                return false;
            }

            // A 200 with an undecodable body ends the pass rather than skipping
            // the reconcile: clearing nothing is the safe answer to a lie.
            var files = reply.Is(200) ? reply.Read<BackupFilesResponse>() : null;
            if (files?.Items is null)
            {
                return false;
            }

            // Each page overwrites the generation, so the last page's value becomes the default
            // for items that carry no generation of their own.
            generation = files.Generation;
            foreach (var item in files.Items)
            {
                // Items with a null path or a path that fails validation are left out, so any
                // local row for them counts as not held.
                if (item?.Path is not null && BackupPathRules.TryValidate(item.Path, out _))
                {
                    server[BackupPathRules.KeyForm(item.Path)] = item;
                }
            }

            // For example, with after at 0 and next at 1000 the loop goes on; a reply with next at
            // 1000 again ends it.
            if (files.NextAfter is not { } next || next <= after)
            {
                break;
            }
            after = next;
        }

        // The count is set inside the write delegate and read only after the write has completed.
        var changed = 0;
        await _index.WriteAsync(async (db, token) =>
        {
            foreach (var chunk in await db.EligibleFileIdsAsync(root.root_id, token))
            {
                foreach (var id in chunk)
                {
                    var row = await db.GetAsync(id, token);
                    // Rows whose stored path_key no longer matches the recomputed key form are
                    // skipped and keep their mark.
                    if (row is null || !String.Equals(BackupPathRules.KeyForm(row.path), row.path_key, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    server.TryGetValue(BackupPathRules.KeyForm(row.path), out var held);
                    // Worked cases: an item that isn't held gives 0; a held item with
                    // ServerGeneration 7 gives 7; a held item with ServerGeneration 0 gives the
                    // list's generation.
                    var held_generation = held is null ? 0 : held.ServerGeneration > 0 ? held.ServerGeneration : generation;
                    // Rows never uploaded (0) are left alone. For example, a row at generation 5
                    // whose item reports 0 is kept when the list generation is 5 and cleared when
                    // it is 6. A row missing from the server is always cleared.
                    if (row.last_uploaded_generation == 0 || held is not null && row.last_uploaded_generation == held_generation)
                    {
                        continue;
                    }

                    await db.ClearUploadedGenerationAsync(id, token);
                    changed++;
                }
            }
            return changed;
        }, ct);

        // Nothing is logged when no row changed.
        if (changed > 0)
        {
            _logger.LogInformation(
                "Backup reconcile of root {RootId}: {Count} file(s) to upload again", root.root_id, changed);
        }
        return true;
    }
}
