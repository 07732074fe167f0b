/*
 * Stores, reads, streams, marks and deletes per-client security log rows across eight log tables
 * through EF Core, opening a new DI scope and ServerLogContext inside every call that reaches the
 * database. Read paths return Client objects whose eight log lists are filled in one of three
 * ways: per-client queries, grouped counts turned into placeholder rows, or a size-bounded stream
 * built by the nested BatchAccumulator. Incoming logs enter through AppendClientLogs, which
 * resolves or creates the client row by hostname and stamps its key onto every row before
 * inserting. Rows become sent only through MarkLogsSent, which sets SendToApi for the ids carried
 * in the Client objects it is given. BulkDeleteSentLogsOlderThan deletes only rows that already
 * have that flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories
{
    /// <summary>
    /// Holds no state but the scope factory, so concurrent callers never share a context or its
    /// change tracker.
    /// </summary>
    public class ServerLogRepository : IServerLogRepository
    {
        /// <summary>
        /// Each call creates its own scope from this factory, and the ServerLogContext resolved
        /// from that scope is disposed with it.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Upper bound on how many ids ChunkUpdate and ChunkUpdateString put into the IN filter of
        /// a single UPDATE statement.
        /// </summary>
        private const int IdChunkSize = 10000;

        /// <summary>
        /// The factory is the only dependency; contexts are resolved per call and never kept in
        /// fields.
        /// </summary>
        public ServerLogRepository(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        /// <summary>
        /// Loads every client and, for each one, every row of all eight log tables with no date or
        /// send filter. A run therefore issues one client query plus eight per client. The awaits
        /// run one at a time because a DbContext does not allow concurrent operations.
        /// </summary>
        public async Task<List<Client>> GetServerLogs()
        {
            var response = new List<Client>();

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            var clients = await context.Clients.AsNoTracking().ToListAsync();

            foreach (var client in clients)
            {
                // A new Client is built for each loaded row, and each of its eight lists comes
                // from a separate query on ClientId; a client with no logs gets empty lists.
                Client result = new Client
                {
                    Id = client.Id,
                    ClientHostname = client.ClientHostname,
                    ClientIpAdres = client.ClientIpAdres,
                    DevCtrlLogs = await context.DevCtrlLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                    AuditLogs = await context.AuditLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                    EpfwLogs = await context.EpfwLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                    HipsLogs = await context.HipsLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                    VirusLogs = await context.VirusLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                    WarnLogs = await context.WarnLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                    UrlLogs = await context.UrlLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                    EventLogs = await context.EventLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync()
                };

                response.Add(result);
            }

            return response;

        }

        public async Task<List<VirusLog>> GetCurrentVirusLogsByClientId(int clientId)
        {
            var response = new List<VirusLog>();
            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
                // Keeps the client's rows whose LogSaveDate has the current UTC month and year.
                // The Year test excludes the same month of an earlier year; for example, a row
                // from this month last year is left out.
                response = await context.VirusLogs.AsNoTracking().Where(a => a.ClientId == clientId && a.LogSaveDate.Month == DateTime.UtcNow.Month && a.LogSaveDate.Year == DateTime.UtcNow.Year).ToListAsync();
            }
            return response;
        }

        public async Task<List<HipsLog>> GetCurrentHipsLogsByClientId(int clientId)
        {
            var response = new List<HipsLog>();
            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
                // Same current-month filter as GetCurrentVirusLogsByClientId, applied to HipsLogs.
                response = await context.HipsLogs.AsNoTracking().Where(a => a.ClientId == clientId && a.LogSaveDate.Month == DateTime.UtcNow.Month && a.LogSaveDate.Year == DateTime.UtcNow.Year).ToListAsync();
            }
            return response;
        }

        public async Task<List<EpfwLog>> GetCurrentEpfwLogsByClientId(int clientId)
        {
            var response = new List<EpfwLog>();
            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
                // Same current-month filter as GetCurrentVirusLogsByClientId, applied to EpfwLogs.
                response = await context.EpfwLogs.AsNoTracking().Where(a => a.ClientId == clientId && a.LogSaveDate.Month == DateTime.UtcNow.Month && a.LogSaveDate.Year == DateTime.UtcNow.Year).ToListAsync();
            }
            return response;
        }

        public async Task<List<UrlLog>> GetCurrentUrlLogsByClientId(int clientId)
        {
            var response = new List<UrlLog>();
            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
                // Same current-month filter as GetCurrentVirusLogsByClientId, applied to UrlLogs.
                response = await context.UrlLogs.AsNoTracking().Where(a => a.ClientId == clientId && a.LogSaveDate.Month == DateTime.UtcNow.Month && a.LogSaveDate.Year == DateTime.UtcNow.Year).ToListAsync();
            }
            return response;
        }

        /// <summary>
        /// Streams the unsent-log backlog packaged into client buckets, yielding
        /// each bucket as soon as it reaches approxBytesPerBatch.
        /// Each log table is iterated as a single row-reader, one after another,
        /// so no two enumerations overlap on the same context.
        /// Only the Client rows (hostname/IP) are loaded up front — never the logs.
        /// </summary>
        /// <param name="approxBytesPerBatch">Batch roll-over budget in estimated bytes.</param>
        public async IAsyncEnumerable<List<Client>> StreamUnsentLogBatchesAsync(long approxBytesPerBatch)
        {
            // The scope, and with it the context, lives until the consumer finishes or disposes
            // the enumeration, so it stays open across every yielded batch.
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // Hostname/IP metadata for stamping the starter rows.
            var byClient = (await context.Clients.AsNoTracking()
                .Select(c => new { c.Id, c.ClientHostname, c.ClientIpAdres })
                .ToListAsync())
                .ToDictionary(m => m.Id ?? 0, m => (m.ClientHostname, m.ClientIpAdres));

            // One accumulator spans all eight loops, so a bucket still under budget after one
            // table keeps filling with rows from the next table. The metadata map keys a null
            // client Id as 0, and ToDictionary throws if two clients end up with the same key.
            var acc = new BatchAccumulator(byClient, approxBytesPerBatch);

            // Each table is read by one streamed query ordered by ClientId, so a client's rows
            // from one table arrive together. Yielding inside the loop pauses the open reader
            // while the consumer handles the batch, and later rows are read only when enumeration
            // resumes. A client still appears in several batches when a flush falls among its
            // rows.
            await foreach (var x in context.DevCtrlLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddDevCtrl(x)) yield return acc.Flush();
            }
            await foreach (var x in context.AuditLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddAudit(x)) yield return acc.Flush();
            }
            await foreach (var x in context.EpfwLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddEpfw(x)) yield return acc.Flush();
            }
            await foreach (var x in context.HipsLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddHips(x)) yield return acc.Flush();
            }
            await foreach (var x in context.UrlLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddUrl(x)) yield return acc.Flush();
            }
            await foreach (var x in context.VirusLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddVirus(x)) yield return acc.Flush();
            }
            await foreach (var x in context.WarnLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddWarn(x)) yield return acc.Flush();
            }
            await foreach (var x in context.EventLogs.AsNoTracking().Where(x => !x.SendToApi).OrderBy(x => x.ClientId).AsAsyncEnumerable())
            {
                if (acc.AddEvent(x)) yield return acc.Flush();
            }

            // Emits the last, partial batch. If the total row count is an exact multiple of the
            // rows per batch, the final loop step already flushed; for example, a budget of 3000
            // with 10 rows flushes after rows 5 and 10, and nothing is left here.
            if (acc.HasContent)
            {
                yield return acc.Flush();
            }
        }

        /// <summary>
        /// Accumulates logs into client-grouped Client "bucket" objects, rolling over to
        /// a new bucket once the approximate size reaches the configured budget.
        /// A running byte estimate of 600 bytes per log decides the roll-over.
        /// </summary>
        private sealed class BatchAccumulator
        {
            /// <summary>
            /// Fixed per-row estimate; real row sizes are never measured, so every full batch holds
            /// ceil(budget / 600) rows. A budget of 1,000,000 gives 1,667 rows, and any budget of
            /// 600 or less flushes after every row.
            /// </summary>
            private const long AvgRowJsonBytes = 600;

            /// <summary>
            /// Hostname and IP per client key, read once before streaming; a key missing here
            /// produces a bucket with an empty hostname and IP.
            /// </summary>
            private readonly Dictionary<long, (string ClientHostname, string ClientIpAdres)> _meta;
            private readonly long _budget;

            /// <summary>
            /// Buckets of the batch being built, one Client per key; Flush swaps in a new
            /// dictionary while the yielded list keeps the old Client objects.
            /// </summary>
            private Dictionary<long, Client> _byClient = new();
            /// <summary>
            /// Running estimate for the current batch, reset to 0 by Flush.
            /// </summary>
            private long _estBytes;

            public BatchAccumulator(Dictionary<long, (string ClientHostname, string ClientIpAdres)> meta, long budget)
            {
                _meta = meta;
                _budget = budget;
            }

            /// <summary>
            /// True while at least one bucket exists, which means at least one row was added since
            /// the last Flush.
            /// </summary>
            public bool HasContent => _byClient.Count > 0;

            /// <summary>
            /// Each Add puts the row into its client's bucket and reports whether the batch has
            /// reached the budget. The caller must Flush when it returns true, otherwise every
            /// later Add also returns true and the batch keeps growing.
            /// </summary>
            public bool AddDevCtrl(DevCtrlLog x) { Get(x.ClientId).DevCtrlLogs.Add(x); return Bumped(); }
            public bool AddAudit(AuditLog x) { Get(x.ClientId).AuditLogs.Add(x); return Bumped(); }
            public bool AddEpfw(EpfwLog x) { Get(x.ClientId).EpfwLogs.Add(x); return Bumped(); }
            public bool AddHips(HipsLog x) { Get(x.ClientId).HipsLogs.Add(x); return Bumped(); }
            public bool AddUrl(UrlLog x) { Get(x.ClientId).UrlLogs.Add(x); return Bumped(); }
            public bool AddVirus(VirusLog x) { Get(x.ClientId).VirusLogs.Add(x); return Bumped(); }
            public bool AddWarn(WarnLog x) { Get(x.ClientId).WarnLogs.Add(x); return Bumped(); }
            public bool AddEvent(EventLogInfo x) { Get(x.ClientId).EventLogs.Add(x); return Bumped(); }

            /// <summary>
            /// Hands out the current buckets in dictionary enumeration order and starts an empty
            /// batch with a zero estimate.
            /// </summary>
            public List<Client> Flush()
            {
                var result = _byClient.Values.ToList();
                _byClient = new Dictionary<long, Client>();
                _estBytes = 0;
                return result;
            }

            /// <summary>
            /// Returns the client's bucket, creating it on first use in this batch. A null ClientId
            /// shares key 0 with any client whose Id is 0.
            /// </summary>
            private Client Get(long? clientId)
            {
                long key = clientId ?? 0;
                if (!_byClient.TryGetValue(key, out var b))
                {
                    // Stamp the hostname/IP onto the starter row from the Clients metadata map.
                    var (hostname, ip) = _meta.TryGetValue(key, out var m) ? m : (string.Empty, string.Empty);
                    // The bucket's Id is the lookup key, so rows with a null ClientId end up in a
                    // bucket whose Id is 0.
                    b = new Client
                    {
                        Id = key,
                        ClientHostname = hostname,
                        ClientIpAdres = ip,
                        DevCtrlLogs = new List<DevCtrlLog>(),
                        AuditLogs = new List<AuditLog>(),
                        EpfwLogs = new List<EpfwLog>(),
                        HipsLogs = new List<HipsLog>(),
                        UrlLogs = new List<UrlLog>(),
                        VirusLogs = new List<VirusLog>(),
                        WarnLogs = new List<WarnLog>(),
                        EventLogs = new List<EventLogInfo>()
                    };
                    _byClient[key] = b;
                }
                return b;
            }

            /// <summary>
            /// The row just added is counted before the comparison, so the row that reaches the
            /// budget belongs to the batch being flushed.
            /// </summary>
            private bool Bumped()
            {
                _estBytes += AvgRowJsonBytes;
                return _estBytes >= _budget;
            }
        }

        /// <summary>
        /// GetDetectionLogsSince reads the most-recent detection logs (virus/url/devctrl/hips/epfw) at
        /// or after sinceUtc, capped at limitPerTable per table. Tables not chosen in the selection
        /// are returned as empty lists. The hostnames of the clients owning the returned rows are
        /// filled into HostnamesByClientId.
        /// </summary>
        public async Task<RecentDetectionLogs> GetDetectionLogsSince(DateTime sinceUtc, DetectionLogSelection selection, int limitPerTable)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // The selected tables are queried one after another inside the initializer, since one
            // context cannot run queries concurrently. An unselected table gets an empty list and
            // costs no query.
            var response = new RecentDetectionLogs
            {
                VirusLogs = selection.Virus ? await NewestSinceAsync(context.VirusLogs, sinceUtc, limitPerTable) : new List<VirusLog>(),
                UrlLogs = selection.Url ? await NewestSinceAsync(context.UrlLogs, sinceUtc, limitPerTable) : new List<UrlLog>(),
                DevCtrlLogs = selection.DevCtrl ? await NewestSinceAsync(context.DevCtrlLogs, sinceUtc, limitPerTable) : new List<DevCtrlLog>(),
                HipsLogs = selection.Hips ? await NewestSinceAsync(context.HipsLogs, sinceUtc, limitPerTable) : new List<HipsLog>(),
                EpfwLogs = selection.Epfw ? await NewestSinceAsync(context.EpfwLogs, sinceUtc, limitPerTable) : new List<EpfwLog>()
            };

            // Gathers the owning client ids of all returned rows, dropping nulls and duplicates,
            // so the hostname lookup needs a single query however many tables were read.
            var clientIds = response.VirusLogs.Select(x => x.ClientId)
                .Concat(response.UrlLogs.Select(x => x.ClientId))
                .Concat(response.DevCtrlLogs.Select(x => x.ClientId))
                .Concat(response.HipsLogs.Select(x => x.ClientId))
                .Concat(response.EpfwLogs.Select(x => x.ClientId))
                .Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();

            // The lookup is skipped when no row came back or none carries a client id.
            if (clientIds.Count > 0)
            {
                // EF Core turns clientIds.Contains into a set-membership filter in SQL. A client
                // id with no Clients row simply gets no hostname entry.
                var hostnames = await context.Clients.AsNoTracking()
                    .Where(c => c.Id != null && clientIds.Contains(c.Id!.Value))
                    .Select(c => new { c.Id, c.ClientHostname })
                    .ToListAsync();

                foreach (var row in hostnames)
                {
                    // Indexer assignment yields one entry per client id; a null hostname is stored
                    // as null.
                    response.HostnamesByClientId[row.Id!.Value] = row.ClientHostname;
                }
            }

            return response;
        }

        /// <summary>
        /// Newest <paramref name="limit"/> logs at or after <paramref name="sinceUtc"/>,
        /// ordered by LogSaveDate and Id descending.
        /// </summary>
        private static Task<List<TLog>> NewestSinceAsync<TLog>(
            IQueryable<TLog> logs, DateTime sinceUtc, int limit)
            where TLog : class, IIdentityKeyedLog
        {
            // Rows are sorted newest first, with Id descending as the tie-breaker, so Take cuts
            // rows that share a LogSaveDate in a fixed order. With limit 2 and three rows at the
            // same time with ids 7, 8 and 9, rows 9 and 8 are kept. A limit of 0 gives an empty
            // list.
            return logs.AsNoTracking()
                .Where(x => x.LogSaveDate >= sinceUtc)
                .OrderByDescending(x => x.LogSaveDate)
                .ThenByDescending(x => x.Id)
                .Take(limit)
                .ToListAsync();
        }

        /// <summary>
        /// CountDetectionLogsByHostnameSince counts the detection logs at or after sinceUtc
        /// per hostname. Hostnames without any detections in the window are left out.
        /// </summary>
        public async Task<Dictionary<string, DetectionLogCounts>> CountDetectionLogsByHostnameSince(DateTime sinceUtc)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // Five grouped count queries, one per detection table, each mapping client id to row
            // count; audit, warn and event logs are not counted here.
            var virus = await CountSinceByClientAsync(context.VirusLogs, sinceUtc);
            var url = await CountSinceByClientAsync(context.UrlLogs, sinceUtc);
            var devCtrl = await CountSinceByClientAsync(context.DevCtrlLogs, sinceUtc);
            var hips = await CountSinceByClientAsync(context.HipsLogs, sinceUtc);
            var epfw = await CountSinceByClientAsync(context.EpfwLogs, sinceUtc);

            // Hostnames compare ignoring case, so clients named PC-01 and pc-01 fall under one
            // key; a null hostname is keyed as the empty string.
            var byHostname = new Dictionary<string, DetectionLogCounts>(StringComparer.OrdinalIgnoreCase);

            // Clients with a null Id are dropped, since no count can be matched to them.
            var clients = await context.Clients.AsNoTracking()
                .Where(c => c.Id != null)
                .Select(c => new { Id = c.Id!.Value, c.ClientHostname })
                .ToListAsync();

            foreach (var client in clients)
            {
                // GetValueOrDefault gives 0 for an id missing from a table's counts, so that table
                // contributes nothing for the client.
                var counts = new DetectionLogCounts
                {
                    Virus = virus.GetValueOrDefault(client.Id),
                    Url = url.GetValueOrDefault(client.Id),
                    DevCtrl = devCtrl.GetValueOrDefault(client.Id),
                    Hips = hips.GetValueOrDefault(client.Id),
                    Epfw = epfw.GetValueOrDefault(client.Id)
                };

                // Only clients with at least one detection in the window get an entry.
                if (counts.Virus + counts.Url + counts.DevCtrl + counts.Hips + counts.Epfw > 0)
                {
                    var key = client.ClientHostname ?? string.Empty;
                    // Because of the case-insensitive comparer, this branch is taken when two
                    // clients' hostnames match exactly or differ only in case.
                    if (byHostname.TryGetValue(key, out var existing))
                    {
                        existing.Virus += counts.Virus;
                        existing.Url += counts.Url;
                        existing.DevCtrl += counts.DevCtrl;
                        existing.Hips += counts.Hips;
                        existing.Epfw += counts.Epfw;
                    }
                    else
                    {
                        byHostname[key] = counts;
                    }
                }
            }

            return byHostname;
        }

        /// <summary>
        /// Counts logs at or after <paramref name="sinceUtc"/> per client — the polling
        /// query's WHERE, grouped instead of materialized.
        /// </summary>
        private static async Task<Dictionary<long, int>> CountSinceByClientAsync<TLog>(
            IQueryable<TLog> logs, DateTime sinceUtc)
            where TLog : class, IClientFkLog
        {
            // Null client ids are filtered out in SQL before grouping, which is why Key!.Value
            // below cannot fail. The grouping runs in the database, so only one pair per client is
            // transferred.
            var pairs = await logs.AsNoTracking()
                .Where(x => x.ClientId != null && x.LogSaveDate >= sinceUtc)
                .GroupBy(x => x.ClientId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToListAsync();

            return pairs.ToDictionary(x => x.Key!.Value, x => x.Count);
        }

        /// <summary>
        /// Gets the current month's logs per client as counts only: each log list holds one
        /// empty placeholder row per log, so no log data is loaded.
        /// </summary>
        /// <returns>List of Client with placeholder rows for the current month's logs</returns>
        public async Task<List<Client>> GetCurrentServerLogs()
        {
            var response = new List<Client>();

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // Every client is listed, including those with no logs this month, which get eight
            // empty lists.
            var clients = await context.Clients.AsNoTracking().ToListAsync();

            // Eight grouped count queries, one per table, run one after another on the shared
            // context; no log columns are read.
            var devCtrlCounts = await CountCurrentMonthByClientAsync(context.DevCtrlLogs);
            var auditCounts = await CountCurrentMonthByClientAsync(context.AuditLogs);
            var epfwCounts = await CountCurrentMonthByClientAsync(context.EpfwLogs);
            var hipsCounts = await CountCurrentMonthByClientAsync(context.HipsLogs);
            var virusCounts = await CountCurrentMonthByClientAsync(context.VirusLogs);
            var warnCounts = await CountCurrentMonthByClientAsync(context.WarnLogs);
            var urlCounts = await CountCurrentMonthByClientAsync(context.UrlLogs);
            var eventCounts = await CountCurrentMonthByClientAsync(context.EventLogs);

            foreach (var client in clients)
            {
                // Each list's Count equals the client's current-month row count for that table;
                // for example, 3 virus rows give VirusLogs three default VirusLog objects. A
                // client whose Id is null gets empty lists.
                response.Add(new Client
                {
                    Id = client.Id,
                    ClientHostname = client.ClientHostname,
                    ClientIpAdres = client.ClientIpAdres,
                    DevCtrlLogs = PlaceholderRows<DevCtrlLog>(devCtrlCounts, client.Id),
                    AuditLogs = PlaceholderRows<AuditLog>(auditCounts, client.Id),
                    EpfwLogs = PlaceholderRows<EpfwLog>(epfwCounts, client.Id),
                    HipsLogs = PlaceholderRows<HipsLog>(hipsCounts, client.Id),
                    VirusLogs = PlaceholderRows<VirusLog>(virusCounts, client.Id),
                    WarnLogs = PlaceholderRows<WarnLog>(warnCounts, client.Id),
                    UrlLogs = PlaceholderRows<UrlLog>(urlCounts, client.Id),
                    EventLogs = PlaceholderRows<EventLogInfo>(eventCounts, client.Id)
                });
            }

            return response;
        }

        /// <summary>
        /// Counts logs saved in the current UTC month per client.
        /// </summary>
        private static async Task<Dictionary<long, int>> CountCurrentMonthByClientAsync<TLog>(IQueryable<TLog> logs)
            where TLog : class, IClientFkLog
        {
            // Read once so that Month and Year come from the same instant and reach the query as
            // fixed values.
            var now = DateTime.UtcNow;
            var pairs = await logs.AsNoTracking()
                .Where(x => x.ClientId != null && x.LogSaveDate.Month == now.Month && x.LogSaveDate.Year == now.Year)
                .GroupBy(x => x.ClientId)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToListAsync();

            return pairs.ToDictionary(x => x.Key!.Value, x => x.Count);
        }

        /// <summary>
        /// Builds a list of empty rows, one per counted log of the client.
        /// </summary>
        private static List<T> PlaceholderRows<T>(Dictionary<long, int> countsByClient, long? clientId) where T : new()
        {
            // A null id, or an id with no entry, gives a count of 0 and an empty list.
            int count = clientId.HasValue && countsByClient.TryGetValue(clientId.Value, out var value) ? value : 0;
            // Capacity is preset to the count, so filling the list never resizes it.
            var rows = new List<T>(count);
            for (int i = 0; i < count; i++)
            {
                rows.Add(new T());
            }
            return rows;
        }

        /// <summary>
        /// Gets current Server Logs by Hostname
        /// </summary>
        /// <returns>Client with current Logs</returns>
        public async Task<Client> GetServerLogsByHostname(string hostName)
        {
            // Stays null when no client has the hostname. The null-forgiving return only silences
            // the compiler, so callers receive null in that case.
            Client? response = null;

            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

                // Synchronous query with no ordering; if several clients share the hostname,
                // whichever row the database returns first is used.
                var client = context.Clients.AsNoTracking().FirstOrDefault(x => x.ClientHostname == hostName);

                if (client != null)
                {
                    // Loads every row of that client from all eight tables, with no date or send
                    // filter.
                    response = new Client
                    {
                        Id = client.Id,
                        ClientHostname = client.ClientHostname,
                        ClientIpAdres = client.ClientIpAdres,
                        DevCtrlLogs = await context.DevCtrlLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                        AuditLogs = await context.AuditLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                        EpfwLogs = await context.EpfwLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                        HipsLogs = await context.HipsLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                        VirusLogs = await context.VirusLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                        WarnLogs = await context.WarnLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                        UrlLogs = await context.UrlLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync(),
                        EventLogs = await context.EventLogs.AsNoTracking().Where(x => x.ClientId == client.Id).ToListAsync()
                    };
                }
            }

            return response!;
        }

        /// <summary>
        /// Gets current Server Logs not send to Api
        /// </summary>
        /// <returns>List of Client with current Logs</returns>
        public async Task<List<Client>> GetServerLogsNotSend()
        {
            var response = new List<Client>();

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // Every client is returned, including those with no unsent rows, which get empty
            // lists.
            var clients = await context.Clients.AsNoTracking().ToListAsync();

            foreach (var client in clients)
            {
                // Same shape as GetServerLogs, one client query plus eight per client, but each
                // list keeps only rows whose SendToApi is false.
                Client result = new Client
                {
                    Id = client.Id,
                    ClientHostname = client.ClientHostname,
                    ClientIpAdres = client.ClientIpAdres,
                    DevCtrlLogs = (await context.DevCtrlLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync()),
                    AuditLogs = (await context.AuditLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync()),
                    EpfwLogs = (await context.EpfwLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync()),
                    HipsLogs = (await context.HipsLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync()),
                    VirusLogs = (await context.VirusLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync()),
                    WarnLogs = (await context.WarnLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync()),
                    UrlLogs = (await context.UrlLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync()),
                    EventLogs = (await context.EventLogs.AsNoTracking().Where(x => x.ClientId == client.Id && x.SendToApi == false).ToListAsync())
                };

                response.Add(result);
            }

            return response;
        }
        /// <summary>
        /// Add or Update current Server Logs
        /// </summary>
        public async Task AddorUpdateServerLogs(Client client)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // Update attaches the whole Client graph. EF Core marks entities with a set key as
            // Modified and those whose generated key is unset as Added. New log rows are therefore
            // inserted, and existing ones are overwritten in full.
            context.Update(client);
            await context.SaveChangesAsync();

            // Detach the entity to release memory and reduce memory pressure
            context.Entry(client).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
        }

        /// <summary>
        /// Appends the logs of one poll onto the client's stored logs, attributed to
        /// <paramref name="hostName"/>/<paramref name="ipAddress"/>. The client row is
        /// resolved (or created) by hostname, the client foreign key is stamped onto every
        /// incoming log and the logs are inserted as new rows.
        /// </summary>
        public async Task AppendClientLogs(Client incoming, string hostName, string ipAddress)
        {
            // A null client is a no-op, not an error, and no scope is opened.
            if (incoming == null)
            {
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // This call may save a new Clients row in its own SaveChanges before any log is
            // inserted, so that row remains even if the log insert below fails.
            var clientId = await ResolveOrCreateClientId(context, hostName, ipAddress);

            // Guard null before stamping so the per-row FKs are non-null.
            if (clientId is null)
            {
                throw new InvalidOperationException(
                    $"Could not resolve or create Client row for hostname '{hostName}'. Aborting log batch insert to avoid orphan rows.");
            }

            long fkId = clientId.Value;

            // Incoming logs get the resolved FK stamped; identity PKs are cleared so the
            // database assigns new ids on insert.
            StampIdentityKeyed(incoming.DevCtrlLogs, fkId);
            // Order matters: keys must be stamped before AddRange, because AddRange starts
            // tracking the rows with whatever Id and ClientId they hold at that moment.
            StampIdentityKeyed(incoming.AuditLogs, fkId);
            StampIdentityKeyed(incoming.EpfwLogs, fkId);
            StampIdentityKeyed(incoming.HipsLogs, fkId);
            StampIdentityKeyed(incoming.UrlLogs, fkId);
            StampIdentityKeyed(incoming.VirusLogs, fkId);
            StampIdentityKeyed(incoming.WarnLogs, fkId);
            // Event logs have a string key, so they keep any id they bring; only an empty id gets
            // a GUID, rather than being cleared.
            StampEventLogIds(incoming.EventLogs, fkId);

            // Null or empty lists are skipped. AddRange marks every row Added, and since the
            // identity Id was cleared, the database assigns the keys.
            if (incoming.DevCtrlLogs?.Count > 0)
            {
                context.DevCtrlLogs.AddRange(incoming.DevCtrlLogs);
            }
            if (incoming.AuditLogs?.Count > 0)
            {
                context.AuditLogs.AddRange(incoming.AuditLogs);
            }
            if (incoming.EpfwLogs?.Count > 0)
            {
                context.EpfwLogs.AddRange(incoming.EpfwLogs);
            }
            if (incoming.HipsLogs?.Count > 0)
            {
                context.HipsLogs.AddRange(incoming.HipsLogs);
            }
            if (incoming.UrlLogs?.Count > 0)
            {
                context.UrlLogs.AddRange(incoming.UrlLogs);
            }
            if (incoming.VirusLogs?.Count > 0)
            {
                context.VirusLogs.AddRange(incoming.VirusLogs);
            }
            if (incoming.WarnLogs?.Count > 0)
            {
                context.WarnLogs.AddRange(incoming.WarnLogs);
            }
            if (incoming.EventLogs?.Count > 0)
            {
                context.EventLogs.AddRange(incoming.EventLogs);
            }

            // One SaveChanges inserts the rows of all tables, and EF Core wraps it in a
            // transaction by default, so either every row of this poll is stored or none is.
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Finds the Clients row for hostName — inserting it when missing. When the insert
        /// fails with a unique violation (23505), e.g. because a concurrent writer inserted
        /// the same hostname, the row is read again by hostname.
        /// </summary>
        private static async Task<long?> ResolveOrCreateClientId(ServerLogContext context, string hostName, string? ipAddress)
        {
            // Projecting to Id gives a nullable value, so a missing hostname yields null rather
            // than throwing.
            var clientId = await context.Clients.Where(c => c.ClientHostname == hostName).Select(c => c.Id).FirstOrDefaultAsync();
            if (clientId.HasValue)
            {
                // hostname is the identity, not the IP: the same hostname with a new
                // address is the same machine. Refresh the stored IP in place.
                if (!string.IsNullOrEmpty(ipAddress))
                {
                    // ExecuteUpdateAsync runs at once as a single UPDATE, outside change tracking.
                    // The inequality filter means no row is touched when the stored IP already
                    // matches.
                    await context.Clients
                        .Where(c => c.Id == clientId && c.ClientIpAdres != ipAddress)
                        .ExecuteUpdateAsync(s => s.SetProperty(c => c.ClientIpAdres, ipAddress));
                }
                return clientId;
            }

            // For a new client, ipAddress is stored as given, even when null or empty.
            var newClient = new Client { ClientHostname = hostName, ClientIpAdres = ipAddress };
            context.Clients.Add(newClient);
            try
            {
                await context.SaveChangesAsync();
                // After a successful save, EF Core has written the database-generated Id back onto
                // newClient.
                return newClient.Id;
            }
            catch (DbUpdateException ex) when (IsUniqueViolation(ex))
            {
                // Detached so the failed Added entity is not inserted again by the caller's later
                // SaveChangesAsync on this same context.
                context.Entry(newClient).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                // Returns null if the row is still not found, which AppendClientLogs turns into an
                // InvalidOperationException.
                return await context.Clients.Where(c => c.ClientHostname == hostName).Select(c => c.Id).FirstOrDefaultAsync();
            }
        }

        private static bool IsUniqueViolation(DbUpdateException ex)
        {
            // Walks the whole inner-exception chain, since the provider exception can be wrapped
            // more than once.
            for (Exception? inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            {
                // Matches by type name and reads SqlState through reflection, so no compile-time
                // reference to the PostgreSQL provider's exception type is needed. Exceptions from
                // any other provider never match.
                if (inner.GetType().Name == "PostgresException")
                {
                    var sqlState = inner.GetType().GetProperty("SqlState")?.GetValue(inner) as string;
                    if (sqlState == "23505") return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Clears the identity primary key on an incoming log and stamps the resolved
        /// client foreign key.
        /// </summary>
        private static void StampIdentityKeyed<T>(List<T>? list, long? fkId) where T : class, IIdentityKeyedLog
        {
            // A null list is accepted, in line with the null-checked AddRange calls in
            // AppendClientLogs.
            if (list == null) return;
            foreach (var item in list)
            {
                // Clearing the key lets the database generate it on insert; a row that arrives
                // with an id is therefore stored as a new row, not an update.
                item.Id = null;
                item.ClientId = fkId;
            }
        }

        /// <summary>
        /// Stamps the resolved client foreign key on incoming logs.
        /// </summary>
        private static void StampFkOnly<T>(List<T>? list, long? fkId) where T : class, IClientFkLog
        {
            // Unlike StampIdentityKeyed, this leaves each item's Id as it came.
            if (list == null) return;
            foreach (var item in list)
            {
                item.ClientId = fkId;
            }
        }

        /// <summary>
        /// Gives an incoming EventLogInfo without a string PK a new GUID as its id
        /// and stamps the resolved client foreign key.
        /// </summary>
        private static void StampEventLogIds(List<EventLogInfo>? list, long? fkId)
        {
            if (list == null) return;
            foreach (var item in list)
            {
                // A null or empty id becomes a fresh GUID string, while any non-empty id is kept
                // unchanged.
                item.Id = string.IsNullOrEmpty(item.Id) ? Guid.NewGuid().ToString() : item.Id;
                item.ClientId = fkId;
            }
        }

        /// <summary>
        /// Bulk mark logs as sent to API with transactional safety
        /// </summary>
        public async Task MarkLogsSent(IEnumerable<Client> clients)
        {
            // Null and empty inputs return before any scope or transaction is opened.
            if (clients == null)
            {
                return;
            }

            // Materialized once because the input is enumerated eight times below.
            var clientList = clients.ToList();
            if (clientList.Count == 0)
            {
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // All chunked UPDATEs run inside this transaction, so either every row is marked or
            // none is; if a statement throws, disposing the uncommitted transaction rolls it back.
            await using var tx = await context.Database.BeginTransactionAsync();

            // Rows without an Id cannot be matched and are skipped, and null log lists count as
            // empty.
            var devCtrlIds = CollectIds(clientList.SelectMany(c => c.DevCtrlLogs ?? new List<DevCtrlLog>()));
            var auditIds = CollectIds(clientList.SelectMany(c => c.AuditLogs ?? new List<AuditLog>()));
            var epfwIds = CollectIds(clientList.SelectMany(c => c.EpfwLogs ?? new List<EpfwLog>()));
            var hipsIds = CollectIds(clientList.SelectMany(c => c.HipsLogs ?? new List<HipsLog>()));
            var urlIds = CollectIds(clientList.SelectMany(c => c.UrlLogs ?? new List<UrlLog>()));
            var virusIds = CollectIds(clientList.SelectMany(c => c.VirusLogs ?? new List<VirusLog>()));
            var warnIds = CollectIds(clientList.SelectMany(c => c.WarnLogs ?? new List<WarnLog>()));

            // Event logs use string ids; null ids are dropped, and duplicates are kept, which only
            // repeats an id inside the filter.
            var eventIds = clientList.SelectMany(c => c.EventLogs ?? new List<EventLogInfo>())
                .Select(x => x.Id)
                .Where(x => x != null)
                .ToList();

            // Chunk bulk updates in IdChunkSize-ID batches to avoid query timeout
            await ChunkUpdate(devCtrlIds, ids => context.DevCtrlLogs.Where(x => x.Id != null && ids.Contains(x.Id.Value)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));
            await ChunkUpdate(auditIds, ids => context.AuditLogs.Where(x => x.Id != null && ids.Contains(x.Id.Value)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));
            await ChunkUpdate(epfwIds, ids => context.EpfwLogs.Where(x => x.Id != null && ids.Contains(x.Id.Value)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));
            await ChunkUpdate(hipsIds, ids => context.HipsLogs.Where(x => x.Id != null && ids.Contains(x.Id.Value)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));
            await ChunkUpdate(urlIds, ids => context.UrlLogs.Where(x => x.Id != null && ids.Contains(x.Id.Value)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));
            await ChunkUpdate(virusIds, ids => context.VirusLogs.Where(x => x.Id != null && ids.Contains(x.Id.Value)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));
            await ChunkUpdate(warnIds, ids => context.WarnLogs.Where(x => x.Id != null && ids.Contains(x.Id.Value)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));
            // Event ids go through the string variant, with the same chunk size.
            await ChunkUpdateString(eventIds, ids => context.EventLogs.Where(x => ids.Contains(x.Id)).ExecuteUpdateAsync(s => s.SetProperty(x => x.SendToApi, true)));

            // The SendToApi changes become permanent only at this commit.
            await tx.CommitAsync();
        }

        /// <summary>
        /// Chunk a list of IDs into batches of IdChunkSize to avoid bulk update timeouts.
        /// </summary>
        private static async Task ChunkUpdate(List<long> ids, Func<List<long>, Task<int>> exec)
        {
            // For example, 25,000 ids run as GetRange(0,10000), GetRange(10000,10000) and
            // GetRange(20000,5000). An empty list runs no statement, and the row count each call
            // returns is ignored.
            int i = 0;
            while (i < ids.Count)
            {
                var chunk = ids.GetRange(i, Math.Min(IdChunkSize, ids.Count - i));
                await exec(chunk);
                i += IdChunkSize;
            }
        }

        /// <summary>
        /// Chunk a list of string IDs into batches of IdChunkSize to avoid bulk update timeouts.
        /// </summary>
        private static async Task ChunkUpdateString(List<string> ids, Func<List<string>, Task<int>> exec)
        {
            // Same slicing as ChunkUpdate, for string keys.
            int i = 0;
            while (i < ids.Count)
            {
                var chunk = ids.GetRange(i, Math.Min(IdChunkSize, ids.Count - i));
                await exec(chunk);
                i += IdChunkSize;
            }
        }

        /// <summary>
        /// Extract non-null IDs from a collection of records.
        /// </summary>
        private static List<long> CollectIds<T>(IEnumerable<T> items) where T : IIdentityKeyedLog
        {
            // Input order and duplicates are kept.
            return items
                .Where(x => x.Id.HasValue)
                .Select(x => x.Id!.Value)
                .ToList();
        }

        /// <summary>
        /// Bulk deletes log records older than the specified date and already sent to API for better memory efficiency
        /// </summary>
        /// <param name="cutoff">Cutoff for audit, warn and event logs (LogSaveDate): rows older, already sent to the API, are deleted.</param>
        /// <param name="detectionCutoff">Cutoff for detection logs (devctrl/epfw/hips/url/virus, LogSaveDate): rows older, already sent to the API, are deleted.</param>
        /// <returns>Number of records deleted</returns>
        public async Task<int> BulkDeleteSentLogsOlderThan(DateTime cutoff, DateTime detectionCutoff)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();

            // Each delete is its own statement with no surrounding transaction, so tables deleted
            // before a failure stay deleted. The comparison is strict, so a row saved exactly at a
            // cutoff is kept, and unsent rows are never removed.
            int totalDeleted = 0;

            // Batch deletes for all tables using the LogSaveDate column
            totalDeleted += await context.DevCtrlLogs.Where(x => x.LogSaveDate < detectionCutoff && x.SendToApi).ExecuteDeleteAsync();
            // Audit, warn and event logs use cutoff, while the five detection tables use
            // detectionCutoff, so the two groups can be kept for different lengths of time.
            totalDeleted += await context.AuditLogs.Where(x => x.LogSaveDate < cutoff && x.SendToApi).ExecuteDeleteAsync();
            totalDeleted += await context.EpfwLogs.Where(x => x.LogSaveDate < detectionCutoff && x.SendToApi).ExecuteDeleteAsync();
            totalDeleted += await context.HipsLogs.Where(x => x.LogSaveDate < detectionCutoff && x.SendToApi).ExecuteDeleteAsync();
            totalDeleted += await context.UrlLogs.Where(x => x.LogSaveDate < detectionCutoff && x.SendToApi).ExecuteDeleteAsync();
            totalDeleted += await context.VirusLogs.Where(x => x.LogSaveDate < detectionCutoff && x.SendToApi).ExecuteDeleteAsync();
            totalDeleted += await context.WarnLogs.Where(x => x.LogSaveDate < cutoff && x.SendToApi).ExecuteDeleteAsync();
            totalDeleted += await context.EventLogs.Where(x => x.LogSaveDate < cutoff && x.SendToApi).ExecuteDeleteAsync();

            // Sum of the row counts reported by each ExecuteDeleteAsync.
            return totalDeleted;
        }

        /// <summary>
        /// Removes a single entity from database
        /// </summary>
        /// <typeparam name="TEntity">Entity type</typeparam>
        /// <param name="removeEntity">Entity to remove</param>
        public async Task Remove<TEntity>(TEntity removeEntity)
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
                // The cast selects the non-generic Remove overload, so any entity type the context
                // maps can be passed. EF Core attaches the entity and marks it Deleted, and
                // SaveChangesAsync deletes it by its key.
                context.Remove((object)removeEntity!);
                await context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Removes a range of records from the database.
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="logs">Records to remove</param>
        public void RemoveRange<T>(IEnumerable<T> logs) where T : class
        {
            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
                // Synchronous counterpart of Remove for many records; all the deletes go through a
                // single SaveChanges call.
                context.RemoveRange(logs);
                context.SaveChanges();
            }
        }
    }
}
