using System.Text.Json;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Serilog;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Sends the clients' unsent logs to the portal batch by batch, marking each batch sent once the
/// portal took it, then deletes the sent logs past their retention.
/// </summary>
public sealed class ServerLogProcessor(IServerLogRepository logs, PortalCalls portal) : IServerLogProcessor
{
    public const string Route = "/logs";

    /// <summary>Estimated size of one sent batch.</summary>
    private const long BatchBytes = 6_000_000;

    /// <summary>Sent audit, warning and event logs; the console shows none of them.</summary>
    private static readonly TimeSpan SentLogRetention = TimeSpan.FromDays(7);

    /// <summary>Sent detection logs: the console shows 30 days, Insight the calendar month.</summary>
    public static readonly TimeSpan SentDetectionRetention = TimeSpan.FromDays(31);

    private static readonly ILogger Logger = Log.ForContext<ServerLogProcessor>();
    private readonly TaskRecord _record = new(TaskEnum.SendLogs, Route);

    public TaskInformation GetTaskInformation() => _record.Information;

    public Task SendLogs() => _record.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.SendLogs)) return false;

        int batches = 0;
        await foreach (var batch in logs.StreamUnsentLogBatchesAsync(BatchBytes))
        {
            await portal.Upload(Route, JsonSerializer.Serialize(batch), $"logs-{DateTime.UtcNow:yyyyMMddHHmmss}-{++batches}.json");
            await logs.MarkLogsSent(batch);
        }

        DateTime now = DateTime.UtcNow;
        int deleted = await logs.BulkDeleteSentLogsOlderThan(now - SentLogRetention, now - SentDetectionRetention);
        Logger.Information("Sent {Batches} log batches; {Deleted} sent logs past their retention deleted", batches, deleted);
        return true;
    });
}
