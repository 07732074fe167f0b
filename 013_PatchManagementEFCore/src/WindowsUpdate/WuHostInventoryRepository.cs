/*
 * Keeps one inventory row per hostname in a PostgreSQL table and tracks which rows still need
 * syncing. Each method opens its own DI scope and resolves a fresh WuDbContext, so no context
 * outlives a call. UpsertAsync enforces a cap on distinct hosts and keeps only the newest
 * observation per host, and it clears synced whenever the content hash changes. A caller can read
 * rows with GetUnsyncedAsync, send them, and then pass the (hostname, hash) pairs it read to
 * MarkSyncedAsync, so a row rewritten in between stays unsynced. GetPageAsync pages by hostname,
 * and GetLineFactsAsync pulls typed fields out of the json column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Patch.Management.EFCore.WindowsUpdate;

public sealed class WuHostInventoryRepository : IWuHostInventoryRepository
{
    private readonly IServiceProvider _services;
    public WuHostInventoryRepository(IServiceProvider services) => _services = services;

    public async Task<WuUpsertOutcome> UpsertAsync(WuHostInventoryRecord record, int maxHosts, CancellationToken ct = default)
    {
        if (record == null) throw new ArgumentNullException(nameof(record));
        using var scope = _services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var hostname = record.hostname;
        // The cap is checked only for unknown hostnames, so an existing host can still be updated
        // when the table is full. With maxHosts 500 and 500 rows, a new host gets Full and nothing
        // is written. A maxHosts of 0 or less rejects every new host.
        var exists = await context.HostInventories.AnyAsync(h => h.hostname == hostname, ct);
        if (!exists)
        {
            var count = await context.HostInventories.CountAsync(ct);
            if (count >= maxHosts) return WuUpsertOutcome.Full;
        }

        // Interpolated values are sent as SQL parameters. On a hostname conflict, the trailing
        // WHERE skips the update when the stored observation is newer, leaving rows at 0. synced
        // stays true only if it was already true and the hash is unchanged.
        var rows = await context.Database.ExecuteSqlInterpolatedAsync($@"
                INSERT INTO ""WuHostInventory"" (hostname, json, hash, observed_at, capabilities, protocol, version, updated_at, synced)
                VALUES ({record.hostname}, {record.json}::jsonb, {record.hash}, {record.observed_at.ToUniversalTime()}, {record.capabilities},
                        {record.protocol}, {record.version}, {record.updated_at.ToUniversalTime()}, false)
                ON CONFLICT (hostname) DO UPDATE SET
                    json = EXCLUDED.json,
                    hash = EXCLUDED.hash,
                    observed_at = EXCLUDED.observed_at,
                    capabilities = EXCLUDED.capabilities,
                    protocol = EXCLUDED.protocol,
                    version = EXCLUDED.version,
                    updated_at = EXCLUDED.updated_at,
                    synced = ""WuHostInventory"".synced AND ""WuHostInventory"".hash = EXCLUDED.hash
                WHERE EXCLUDED.observed_at >= ""WuHostInventory"".observed_at", ct);
        // An equal observed_at still overwrites; only a strictly older observation counts as
        // Stale.
        return rows > 0 ? WuUpsertOutcome.Stored : WuUpsertOutcome.Stale;
    }

    public async Task<IReadOnlyList<WuHostInventoryRecord>> GetUnsyncedAsync(int limit, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        // Ordered by oldest updated_at, with hostname breaking ties, so repeated calls return the
        // same batch order.
        return await scope.ServiceProvider.GetRequiredService<WuDbContext>().HostInventories.AsNoTracking()
            .Where(h => !h.synced).OrderBy(h => h.updated_at).ThenBy(h => h.hostname).Take(limit).ToListAsync(ct);
    }

    public async Task<IReadOnlyList<WuHostInventoryRecord>> GetPageAsync(string? afterHostname, int limit, DateTimeOffset observedSince, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var since = observedSince.ToUniversalTime();
        var q = db.HostInventories.AsNoTracking().Where(h => h.observed_at >= since);
        // For keyset paging, pass the last hostname of the previous page; null starts from the
        // first host. The filter and the ordering both run in the database, so they compare
        // strings the same way.
        if (afterHostname != null) q = q.Where(h => string.Compare(h.hostname, afterHostname) > 0);
        return await q.OrderBy(h => h.hostname).Take(limit).ToListAsync(ct);
    }

    // Compare-and-set: only rows that are still the exact (hostname, hash) the service loaded.
    public async Task<int> MarkSyncedAsync(IReadOnlyCollection<(string hostname, string hash)> sent, CancellationToken ct = default)
    {
        if (sent == null || sent.Count == 0) return 0;
        // The two arrays are unnested side by side and paired by position. A row is marked only if
        // its stored hash still equals the one sent, so the returned count can be lower than
        // sent.Count.
        var hostnames = sent.Select(s => s.hostname).ToArray();
        var hashes = sent.Select(s => s.hash).ToArray();
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        return await db.Database.ExecuteSqlInterpolatedAsync($@"
                UPDATE ""WuHostInventory"" AS t SET synced = true
                FROM unnest({hostnames}::text[], {hashes}::text[]) AS u(h, x)
                WHERE t.hostname = u.h AND t.hash = u.x", ct);
    }

    public async Task<int> MarkUnsyncedAsync(IReadOnlyCollection<string> hostnames, CancellationToken ct = default)
    {
        // Only rows that are currently synced are flipped, so the count is of rows actually
        // changed; unknown hostnames are ignored.
        if (hostnames == null || hostnames.Count == 0) return 0;
        var hosts = hostnames.ToArray();
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        return await db.Database.ExecuteSqlInterpolatedAsync($@"
                UPDATE ""WuHostInventory"" SET synced = false
                WHERE hostname = ANY({hosts}::text[]) AND synced", ct);
    }

    public async Task<int> PurgeObservedBeforeAsync(DateTimeOffset cutoff, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var utc = cutoff.ToUniversalTime();
        // Rows strictly before the cutoff are removed in one DELETE, without loading them.
        return await db.HostInventories.Where(h => h.observed_at < utc).ExecuteDeleteAsync(ct);
    }

    public async Task<IReadOnlyList<WuHostLineFacts>> GetLineFactsAsync(DateTimeOffset observedSince, CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        var utc = observedSince.ToUniversalTime();
        // A number field is cast only when the JSON value is a number of 1 to 9 digits; otherwise
        // it is NULL, so values like -5 or 1e10 give null instead of failing the query. The
        // doubled braces emit {1,9} in the SQL. esu_year accepts only 1, 2 or 3.
        return await db.Database.SqlQuery<WuHostLineFacts>($@"
                SELECT hostname,
                       CASE WHEN jsonb_typeof(json->'current_build') = 'number' AND (json->>'current_build') ~ '^[0-9]{{1,9}}$' THEN (json->>'current_build')::int END AS current_build,
                       CASE WHEN jsonb_typeof(json->'ubr') = 'number' AND (json->>'ubr') ~ '^[0-9]{{1,9}}$' THEN (json->>'ubr')::int END AS ubr,
                       json->>'installation_type' AS installation_type,
                       json->>'arch' AS arch,
                       json->>'edition_id' AS edition_id,
                       json->>'wu_role' AS wu_role,
                       CASE WHEN jsonb_typeof(json->'esu'->'licensed') = 'boolean' THEN (json->'esu'->>'licensed')::boolean END AS esu_licensed,
                       CASE WHEN jsonb_typeof(json->'esu'->'year') = 'number' AND (json->'esu'->>'year') ~ '^[1-3]$' THEN (json->'esu'->>'year')::int END AS esu_year,
                       observed_at
                FROM ""WuHostInventory""
                WHERE observed_at >= {utc}").ToListAsync(ct);
    }
}
