/*
 * Keeps a per-day ledger of transferred bytes keyed by day, hash, direction and bearer, plus a
 * per-day total of WAN bytes and active time, and runs the outbox that reports ledger rows. A
 * ledger row gathers bytes while it is unsealed. SealAsync then gives it a report_uid, and from
 * that point later adds for the same key start a new row. Sealed rows come back from
 * GetUnsyncedAsync until MarkSyncedAsync or DeadLetterAsync settles them by uid, and PurgeAsync
 * deletes settled rows once they are old enough. Each call that reaches the database resolves its
 * own WuDbContext from a fresh scope.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Patch.Management.EFCore.WindowsUpdate;

/// <summary>
/// Persists the download ledger and serves the outbox / aggregate queries. Database access goes
/// through <see cref="IServiceProvider"/> scopes so one repository instance (a singleton) can be
/// used freely from concurrent request handlers and the background outbox worker without sharing
/// a DbContext.
/// </summary>
public sealed class WuTransferRepository : IWuTransferRepository
{
    /// <summary>
    /// Root provider only; a scope made from it is disposed when the method that created it
    /// returns.
    /// </summary>
    private readonly IServiceProvider _services;

    public WuTransferRepository(IServiceProvider services) => _services = services;

    /// <summary>
    /// Adds to the unsealed row for the key: 100 then 250 bytes leave one row of 350. A new row
    /// starts with synced and dead_letter false, and created_at keeps the time of the first insert
    /// because the update only changes bytes.
    /// </summary>
    public async Task AddAsync(DateOnly day, string sha256, string direction, string bearer, long bytes, DateTimeOffset now, CancellationToken ct = default)
    {
        // Ledger rows only: `report_uid IS NULL` is the live-aggregate shape.
        if (bytes <= 0) return;
        using var scope = _services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<WuDbContext>().Database.ExecuteSqlInterpolatedAsync($@"
                INSERT INTO ""WuTransferCounter"" (day, sha256, direction, bearer, bytes, synced, dead_letter, created_at)
                VALUES ({day}, {sha256}, {direction}, {bearer}, {bytes}, false, false, {now.ToUniversalTime()})
                ON CONFLICT (day, sha256, direction, bearer) WHERE report_uid IS NULL
                DO UPDATE SET bytes = ""WuTransferCounter"".bytes + EXCLUDED.bytes",
            ct);
    }

    /// <summary>
    /// One row per day that keeps growing. A negative value is clamped to zero when the other is
    /// positive, so wanBytes 500 and activeMs -20 add 500 and 0.
    /// </summary>
    public async Task AddStatAsync(DateOnly day, long wanBytes, long activeMs, CancellationToken ct = default)
    {
        if (wanBytes <= 0 && activeMs <= 0) return;
        using var scope = _services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<WuDbContext>().Database.ExecuteSqlInterpolatedAsync($@"
                INSERT INTO ""WuDownloadStat"" (day, wan_bytes, active_ms) VALUES ({day}, {Math.Max(0, wanBytes)}, {Math.Max(0, activeMs)})
                ON CONFLICT (day) DO UPDATE SET wan_bytes = ""WuDownloadStat"".wan_bytes + EXCLUDED.wan_bytes,
                                                active_ms = ""WuDownloadStat"".active_ms + EXCLUDED.active_ms",
            ct);
    }

    /// <summary>
    /// Both bounds are inclusive, and a null sha256 counts every hash. The filter ignores sealing,
    /// sync and dead-letter state. The nullable cast turns a SUM over no rows into 0.
    /// </summary>
    public async Task<long> SumAsync(string direction, DateOnly from, DateOnly to, IReadOnlyCollection<string>? sha256 = null, CancellationToken ct = default)
    {
        // An empty hash list returns 0 without a query.
        if (sha256 is { Count: 0 }) return 0;
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        return await db.TransferCounters.AsNoTracking()
            .Where(t => t.day >= from && t.day <= to && t.direction == direction
                        && (sha256 == null || sha256.Contains(t.sha256)))
            .SumAsync(t => (long?)t.bytes, ct) ?? 0L;
    }

    /// <summary>
    /// Sums every day from the given day onward, with no upper bound.
    /// </summary>
    public async Task<(long WanBytes, long ActiveMs)> GetStatsAsync(DateOnly from, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        // Sum in memory in one statement rather than two EF translations of the same filter.
        var rows = await db.DownloadStats.AsNoTracking().Where(d => d.day >= from).ToListAsync(ct);
        return (rows.Sum(r => r.wan_bytes), rows.Sum(r => r.active_ms));
    }

    /// <summary>
    /// Seals up to limit unsealed rows, lowest id first. It returns the number of rows actually
    /// re-keyed, which can be fewer than the ids read if another seal claimed some of them in
    /// between.
    /// </summary>
    public async Task<int> SealAsync(int limit, DateTimeOffset now, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var ids = await context.TransferCounters.AsNoTracking()
            .Where(t => t.report_uid == null)
            .OrderBy(t => t.id)
            .Select(t => t.id)
            .Take(limit)
            .ToArrayAsync(ct);
        if (ids.Length == 0) return 0;
        // One uuid per id in the same order, because unnest pairs the two arrays by position.
        var uids = ids.Select(_ => Guid.NewGuid()).ToArray();
        // One round-trip; 1:1 id↔uid via the unnest pair so each row gets its own uuid. The
        // report_uid IS NULL guard keeps a re-run (or racing seal) from re-keying anything.
        return await context.Database.ExecuteSqlInterpolatedAsync($@"
                UPDATE ""WuTransferCounter"" AS t SET report_uid = u.uid, sealed_at = {now.ToUniversalTime()}
                FROM unnest({ids}::bigint[], {uids}::uuid[]) AS u(id, uid)
                WHERE t.id = u.id AND t.report_uid IS NULL",
            ct);
    }

    /// <summary>
    /// Sealed rows still waiting for delivery, oldest id first, returned untracked.
    /// </summary>
    public async Task<IReadOnlyList<WuTransferCounter>> GetUnsyncedAsync(int limit, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        return await context.TransferCounters.AsNoTracking()
            .Where(t => t.report_uid != null && !t.synced && !t.dead_letter)
            .OrderBy(t => t.id)
            .Take(limit)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Settles rows by report_uid. Rows that are already synced are skipped, so synced_at keeps its
    /// first value and the count covers only rows newly marked.
    /// </summary>
    public async Task<int> MarkSyncedAsync(IReadOnlyCollection<Guid> reportUids, DateTimeOffset now, CancellationToken ct = default)
    {
        if (reportUids.Count == 0) return 0;
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        // Cast to Guid? so Contains compares against the nullable report_uid column.
        var uids = reportUids.Select(u => (Guid?)u).ToArray();
        var at = now.ToUniversalTime();
        return await context.TransferCounters
            .Where(t => uids.Contains(t.report_uid) && !t.synced)
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.synced, true).SetProperty(t => t.synced_at, at), ct);
    }

    /// <summary>
    /// Only rows that are neither synced nor already dead-lettered are changed and counted.
    /// </summary>
    public async Task<int> DeadLetterAsync(IReadOnlyCollection<Guid> reportUids, string reason, CancellationToken ct = default)
    {
        if (reportUids.Count == 0) return 0;
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var uids = reportUids.Select(u => (Guid?)u).ToArray();
        // Reasons longer than the 128-character column are cut to the first 128.
        var cut = reason.Length <= 128 ? reason : reason[..128];
        return await context.TransferCounters
            .Where(t => uids.Contains(t.report_uid) && !t.synced && !t.dead_letter)
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.dead_letter, true).SetProperty(t => t.reject_reason, cut), ct);
    }

    /// <summary>
    /// Depth and OldestUnsyncedAt also count unsealed rows, because the filter has no report_uid
    /// condition. OldestUnsyncedAt is null when nothing is pending. The three counts run as
    /// separate queries.
    /// </summary>
    public async Task<WuOutboxStats> GetOutboxStatsAsync(CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var unsynced = context.TransferCounters.AsNoTracking().Where(t => !t.synced && !t.dead_letter);
        return new WuOutboxStats
        {
            Depth = await unsynced.CountAsync(ct),
            OldestUnsyncedAt = await unsynced.MinAsync(t => (DateTimeOffset?)t.created_at, ct),
            DeadLetters = await context.TransferCounters.CountAsync(t => t.dead_letter, ct),
        };
    }

    /// <summary>
    /// Deletes ledger rows that are synced or dead-lettered and were created before the cutoff;
    /// unsettled rows stay however old they are. Stat rows go by UTC date, so a cutoff at 10:00 UTC
    /// keeps that day's row and deletes earlier days. Only the ledger count is returned.
    /// </summary>
    public async Task<int> PurgeAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        var utc = cutoff.ToUniversalTime();
        var day = DateOnly.FromDateTime(utc.UtcDateTime);
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var rows = await context.TransferCounters
            .Where(t => (t.synced || t.dead_letter) && t.created_at < utc)
            .ExecuteDeleteAsync(ct);
        await context.DownloadStats.Where(d => d.day < day).ExecuteDeleteAsync(ct);
        return rows;
    }
}
