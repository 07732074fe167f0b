/*
 * Keeps an outbox of reported Windows Update events. Callers insert batches idempotently, read
 * pending rows in seq order, and mark each row synced or dead-lettered. Old finished rows are
 * deleted in a purge. Every method opens its own DI scope to get a WuDbContext, so no context is
 * shared between calls. Attempt counting relies on seq order to ignore attempts logged before the
 * latest retry request.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Patch.Management.EFCore.WindowsUpdate;

public sealed class WuEventRepository : IWuEventRepository
{
    /// <summary>
    /// The repository is registered as a singleton while the context comes from a pool, so each
    /// method resolves the context inside a fresh scope.
    /// </summary>
    private readonly IServiceProvider _services;

    public WuEventRepository(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// Returns the uids from the batch that exist in the table after commit, including ones stored
    /// by an earlier call. For example, three events where one was already present returns all
    /// three uids.
    /// </summary>
    public async Task<IReadOnlyCollection<Guid>> AddAsync(
        IReadOnlyList<WuEventRecord> events,
        CancellationToken ct = default)
    {
        if (events == null || events.Count == 0)
        {
            return Array.Empty<Guid>();
        }

        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();

        // The transaction makes the batch all-or-nothing: a failing insert rolls back the rows
        // inserted before it.
        await using var tx = await context.Database.BeginTransactionAsync(ct);
        foreach (var record in events)
        {
            // A duplicate event_uid is skipped silently. New rows always start unsynced and not
            // dead-lettered, and the identity column assigns their seq.
            await context.Database.ExecuteSqlInterpolatedAsync(
                $@"
                    INSERT INTO ""WuEvent"" (event_uid, hostname, release_id, event_type, result, counts_attempt, logged_at, json, received_at, synced, dead_letter)
                    VALUES ({record.event_uid}, {record.hostname}, {record.release_id}, {record.event_type}, {record.result}, {record.counts_attempt},
                            {record.logged_at.ToUniversalTime()}, CAST({record.json} AS jsonb), {record.received_at.ToUniversalTime()}, FALSE, FALSE)
                    ON CONFLICT (event_uid) DO NOTHING",
                ct);
        }

        await tx.CommitAsync(ct);

        var uids = events.Select(e => e.event_uid).Distinct().ToList();
        var persisted = await context.Events
            .AsNoTracking()
            .Where(e => uids.Contains(e.event_uid))
            .Select(e => e.event_uid)
            .ToListAsync(ct);
        return persisted;
    }

    public async Task<int> CountPendingAsync(CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        return await context.Events.CountAsync(e => !e.synced && !e.dead_letter, ct);
    }

    /// <summary>
    /// Rows come back oldest first by seq, at most limit of them.
    /// </summary>
    public async Task<IReadOnlyList<WuEventRecord>> GetPendingAsync(int limit, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        return await context.Events
            .AsNoTracking()
            .Where(e => !e.synced && !e.dead_letter)
            .OrderBy(e => e.seq)
            .Take(limit)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The update runs in the database without loading rows, and uids that match no row are
    /// ignored.
    /// </summary>
    public async Task MarkSyncedAsync(IReadOnlyCollection<Guid> uids, DateTimeOffset at, CancellationToken ct = default)
    {
        if (uids == null || uids.Count == 0)
        {
            return;
        }

        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var list = uids.ToList();
        var utc = at.ToUniversalTime();
        await context.Events
            .Where(e => list.Contains(e.event_uid))
            .ExecuteUpdateAsync(
                set => set.SetProperty(e => e.synced, true)
                          .SetProperty(e => e.synced_at, utc),
                ct);
    }

    public async Task MarkDeadLetterAsync(Guid uid, string reason, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        // The reason is cut to the 128-character column limit, and null passes through unchanged.
        var text = reason != null && reason.Length > 128 ? reason.Substring(0, 128) : reason;
        await context.Events
            .Where(e => e.event_uid == uid)
            .ExecuteUpdateAsync(
                set => set.SetProperty(e => e.dead_letter, true)
                          .SetProperty(e => e.reject_reason, text),
                ct);
    }

    /// <summary>
    /// For example, with attempt events at seq 5, 10 and 12 and a retry_requested event at seq 8,
    /// lastRetry is 8 and the result is 2. With no retry event, lastRetry is 0 and every attempt
    /// counts.
    /// </summary>
    public async Task<int> CountAttemptsAsync(string hostname, long releaseId, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var events = context.Events.AsNoTracking().Where(e => e.hostname == hostname && e.release_id == releaseId);
        var lastRetry = await events.Where(e => e.event_type == "retry_requested").MaxAsync(e => (long?)e.seq, ct) ?? 0;
        return await events.CountAsync(e => e.counts_attempt && e.seq > lastRetry, ct);
    }

    /// <summary>
    /// Synced rows age by synced_at and dead-lettered rows by received_at. Pending rows are never
    /// deleted. The method returns the number of rows removed.
    /// </summary>
    public async Task<int> PurgeAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();

        var utc = cutoff.ToUniversalTime();
        return await context.Events
            .Where(e => (e.synced && e.synced_at < utc) || (e.dead_letter && e.received_at < utc))
            .ExecuteDeleteAsync(ct);
    }
}
