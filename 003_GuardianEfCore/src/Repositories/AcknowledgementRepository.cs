using Guardian.EfCore.Context;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories;

/// <summary>
/// Repository over the acknowledgement tables of ServerLogContext. An acknowledged log names its
/// detection by class, hostname and the log's Time text; a detection log is acknowledged when an
/// acknowledgement log with the same three values exists (hostnames compare case-insensitively).
/// </summary>
public class AcknowledgementRepository : IAcknowledgementRepository
{
    private readonly IServiceScopeFactory _scopeFactory;

    public AcknowledgementRepository(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public async Task<DateTime?> GetNewestCreatedAtUtc()
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
        return await context.Acknowledgements.AsNoTracking().MaxAsync(a => (DateTime?)a.CreatedAtUtc);
    }

    public async Task UpsertAcknowledgements(IReadOnlyCollection<Acknowledgement> acknowledgements)
    {
        if (acknowledgements == null || acknowledgements.Count == 0) return;

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
        var ids = acknowledgements.Select(a => a.AckId).ToList();
        // Refreshing a row replaces its logs, so the stored ones go first.
        await context.AcknowledgementLogs.Where(l => ids.Contains(l.AckId)).ExecuteDeleteAsync();
        var existing = await context.Acknowledgements.Where(a => ids.Contains(a.AckId)).ToDictionaryAsync(a => a.AckId);

        foreach (var acknowledgement in acknowledgements)
        {
            if (existing.TryGetValue(acknowledgement.AckId, out var stored))
            {
                context.Entry(stored).CurrentValues.SetValues(acknowledgement);
                foreach (var log in acknowledgement.Logs) stored.Logs.Add(NewLog(log));
            }
            else
            {
                context.Acknowledgements.Add(Copy(acknowledgement));
            }
        }

        await context.SaveChangesAsync();
    }

    public async Task ReplaceAcknowledgements(IReadOnlyCollection<Acknowledgement> acknowledgements)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
        await using var transaction = await context.Database.BeginTransactionAsync();
        await context.Acknowledgements.ExecuteDeleteAsync();
        context.Acknowledgements.AddRange((acknowledgements ?? []).Select(Copy));
        await context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    public async Task<int> DeleteAcknowledgementsOlderThan(DateTime cutoffUtc)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
        var cutoff = DateTime.SpecifyKind(cutoffUtc.Kind == DateTimeKind.Local ? cutoffUtc.ToUniversalTime() : cutoffUtc, DateTimeKind.Utc);
        return await context.Acknowledgements.Where(a => a.CreatedAtUtc < cutoff).ExecuteDeleteAsync();
    }

    public async Task<List<AcknowledgementSummary>> GetAcknowledgementsSince(DateTime sinceUtc)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
        var acknowledgements = await context.Acknowledgements.AsNoTracking()
            .Include(a => a.Logs)
            .Where(a => a.CreatedAtUtc >= sinceUtc)
            .OrderByDescending(a => a.CreatedAtUtc)
            .ToListAsync();

        var times = acknowledgements.SelectMany(a => a.Logs).Select(l => l.Time).Distinct().ToList();
        var stored = new HashSet<(string, string, string)>();
        foreach (var (logClass, hostname, time) in await DetectionKeysAsync(context, times, null))
            stored.Add((logClass, hostname.ToLowerInvariant(), time));

        return acknowledgements.Select(a => new AcknowledgementSummary
        {
            Acknowledgement = a,
            MatchedCount = a.Logs.Count(l => stored.Contains((l.LogClass, l.Hostname.ToLowerInvariant(), l.Time)))
        }).ToList();
    }

    public async Task<DetectionAcknowledgements> GetAcknowledgementsForLogs(RecentDetectionLogs logs)
    {
        var result = new DetectionAcknowledgements();
        var times = logs.VirusLogs.Select(l => l.Time)
            .Concat(logs.UrlLogs.Select(l => l.Time))
            .Concat(logs.DevCtrlLogs.Select(l => l.Time))
            .Concat(logs.EpfwLogs.Select(l => l.Time))
            .Where(t => t != null).Distinct().ToList();
        if (times.Count == 0) return result;

        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
        var byKey = new Dictionary<(string, string, string), Acknowledgement>();
        var ackLogs = await context.AcknowledgementLogs.AsNoTracking()
            .Include(l => l.Acknowledgement)
            .Where(l => times.Contains(l.Time))
            .ToListAsync();
        foreach (var log in ackLogs)
            byKey.TryAdd((log.LogClass, log.Hostname.ToLowerInvariant(), log.Time), log.Acknowledgement);

        void Match<TLog>(IEnumerable<TLog> list, string logClass, Dictionary<long, Acknowledgement> into, Func<TLog, string> time)
            where TLog : IIdentityKeyedLog
        {
            foreach (var log in list)
            {
                if (log.Id is not long id || log.ClientId is not long clientId) continue;
                if (!logs.HostnamesByClientId.TryGetValue(clientId, out var hostname) || hostname == null) continue;
                if (byKey.TryGetValue((logClass, hostname.ToLowerInvariant(), time(log)), out var acknowledgement))
                    into[id] = acknowledgement;
            }
        }

        Match(logs.VirusLogs, AcknowledgementLogClass.Virus, result.Virus, l => l.Time);
        Match(logs.UrlLogs, AcknowledgementLogClass.Web, result.Url, l => l.Time);
        Match(logs.DevCtrlLogs, AcknowledgementLogClass.Device, result.DevCtrl, l => l.Time);
        Match(logs.EpfwLogs, AcknowledgementLogClass.Firewall, result.Epfw, l => l.Time);
        return result;
    }

    public async Task<DetectionLogCounts> CountAcknowledgedDetectionLogsSince(DateTime sinceUtc)
    {
        using var scope = _scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ServerLogContext>();
        var acknowledged = (await context.AcknowledgementLogs.AsNoTracking()
                .Select(l => new { l.LogClass, l.Hostname, l.Time })
                .ToListAsync())
            .Select(l => (l.LogClass, l.Hostname.ToLowerInvariant(), l.Time))
            .ToHashSet();

        var counts = new DetectionLogCounts();
        var times = acknowledged.Select(k => k.Item3).Distinct().ToList();
        foreach (var (logClass, hostname, time) in await DetectionKeysAsync(context, times, sinceUtc))
        {
            if (!acknowledged.Contains((logClass, hostname.ToLowerInvariant(), time))) continue;
            switch (logClass)
            {
                case AcknowledgementLogClass.Virus: counts.Virus++; break;
                case AcknowledgementLogClass.Web: counts.Url++; break;
                case AcknowledgementLogClass.Device: counts.DevCtrl++; break;
                case AcknowledgementLogClass.Firewall: counts.Epfw++; break;
            }
        }

        return counts;
    }

    /// <summary>
    /// (class, hostname, time) of every stored detection log whose Time is one of
    /// <paramref name="times"/>, optionally only those saved at or after <paramref name="sinceUtc"/>.
    /// </summary>
    private static async Task<List<(string, string, string)>> DetectionKeysAsync(
        ServerLogContext context, List<string> times, DateTime? sinceUtc)
    {
        var keys = new List<(string, string, string)>();
        if (times.Count == 0) return keys;

        var hostnames = await context.Clients.AsNoTracking()
            .Where(c => c.Id != null && c.ClientHostname != null)
            .ToDictionaryAsync(c => c.Id!.Value, c => c.ClientHostname);

        async Task Add(IQueryable<LogKey> logs, string logClass)
        {
            var rows = await logs
                .Where(l => l.ClientId != null && times.Contains(l.Time) && (sinceUtc == null || l.LogSaveDate >= sinceUtc))
                .ToListAsync();
            foreach (var row in rows)
                if (hostnames.TryGetValue(row.ClientId!.Value, out var hostname))
                    keys.Add((logClass, hostname, row.Time));
        }

        await Add(context.VirusLogs.Select(l => new LogKey { ClientId = l.ClientId, Time = l.Time, LogSaveDate = l.LogSaveDate }), AcknowledgementLogClass.Virus);
        await Add(context.UrlLogs.Select(l => new LogKey { ClientId = l.ClientId, Time = l.Time, LogSaveDate = l.LogSaveDate }), AcknowledgementLogClass.Web);
        await Add(context.DevCtrlLogs.Select(l => new LogKey { ClientId = l.ClientId, Time = l.Time, LogSaveDate = l.LogSaveDate }), AcknowledgementLogClass.Device);
        await Add(context.EpfwLogs.Select(l => new LogKey { ClientId = l.ClientId, Time = l.Time, LogSaveDate = l.LogSaveDate }), AcknowledgementLogClass.Firewall);
        return keys;
    }

    private sealed class LogKey
    {
        public long? ClientId { get; init; }
        public string Time { get; init; }
        public DateTime LogSaveDate { get; init; }
    }

    private static Acknowledgement Copy(Acknowledgement source) => new()
    {
        AckId = source.AckId,
        CreatedAtUtc = source.CreatedAtUtc,
        Actor = source.Actor,
        Source = source.Source,
        Comment = source.Comment,
        Reason = source.Reason,
        LogCount = source.LogCount,
        Logs = source.Logs.Select(NewLog).ToList()
    };

    private static AcknowledgementLog NewLog(AcknowledgementLog log) => new()
    {
        AckId = log.AckId,
        LogClass = log.LogClass,
        Hostname = log.Hostname,
        Time = log.Time,
        Name = log.Name,
        Process = log.Process
    };
}
