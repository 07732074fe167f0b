using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Json;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// Sends the hosts' WU events from the outbox to the cloud (<c>/wu/events</c>) in batches. An event
/// leaves the outbox once the cloud took it (synced) or refused it by its uid (dead letter); a batch the
/// cloud refuses whole is split in halves until the refused event stands alone.
/// </summary>
public sealed class WuEventUploader(WuDbReadyState ready, IWuEventRepository events, IWuApiClient api, WuClock clock,
    ILogger<WuEventUploader> logger)
{
    internal const int BatchSize = 200;
    internal const int MaxBatchesPerRun = 20;

    /// <returns>How the last call ended, or null when nothing was sent.</returns>
    public async Task<WuApiStatus?> RunAsync(CancellationToken ct)
    {
        if (!ready.IsReady)
            return null;
        WuApiStatus? status = null;
        var pending = new Stack<List<WuEventRecord>>();
        for (var post = 0; post < MaxBatchesPerRun; post++)
        {
            if (pending.Count == 0)
            {
                var page = await events.GetPendingAsync(BatchSize, ct);
                if (page.Count == 0)
                    break;
                pending.Push([.. page]);
            }
            var batch = pending.Pop();
            var result = await api.PostEventsAsync(new WuEventsRequest { Events = batch.Select(Event).ToList() }, ct);
            status = result.Status;
            if (status == WuApiStatus.Rejected)
            {
                if (batch.Count == 1)
                {
                    logger.LogWarning("The platform refused WU event {Uid} ({Status}); it is not sent again", batch[0].event_uid, result.HttpStatus);
                    await events.MarkDeadLetterAsync(batch[0].event_uid, "http_" + result.HttpStatus, ct);
                    continue;
                }
                pending.Push(batch.Skip(batch.Count / 2).ToList());
                pending.Push(batch.Take(batch.Count / 2).ToList());
                continue;
            }
            if (status != WuApiStatus.Ok)
            {
                logger.LogDebug("WU event upload stopped: {Status} ({Reason})", status, result.Reason ?? result.HttpStatus?.ToString());
                return status;
            }
            if (!await AcceptAsync(result.Body, batch, ct))
                return WuApiStatus.TransientError;
        }
        return status;
    }

    /// <summary>Marks what the answer names; false when it names none of the batch (the batch stays pending).</summary>
    private async Task<bool> AcceptAsync(string? body, List<WuEventRecord> batch, CancellationToken ct)
    {
        WuEventsResponse? answer;
        try { answer = JsonSerializer.Deserialize<WuEventsResponse>(body ?? "", JsonOptions.Default); }
        catch (JsonException) { answer = null; }
        var sent = batch.Select(e => e.event_uid).ToHashSet();
        var acked = (answer?.Acked ?? []).Where(sent.Contains).ToHashSet();
        await events.MarkSyncedAsync(acked, clock.UtcNow, ct);
        var refused = 0;
        foreach (var rejection in answer?.Rejected ?? [])
        {
            if (!Guid.TryParse(rejection.Uid, out var uid) || !sent.Contains(uid) || acked.Contains(uid))
                continue;
            logger.LogWarning("The platform rejected WU event {Uid}: {Code}; it is not sent again", uid, rejection.Code);
            await events.MarkDeadLetterAsync(uid, rejection.Code ?? "rejected", ct);
            refused++;
        }
        if (acked.Count + refused > 0)
            return true;
        logger.LogWarning("WU event upload: the answer names none of the {Count} event(s) sent", batch.Count);
        return false;
    }

    private static JsonElement Event(WuEventRecord e) => e.json is { } json
        ? JsonDocument.Parse(json).RootElement.Clone()
        : JsonSerializer.SerializeToElement(new WuHostEvent
        {
            EventUid = e.event_uid.ToString(), Hostname = e.hostname ?? "", LoggedAt = e.logged_at, EventType = e.event_type ?? "",
            ReleaseId = e.release_id, Result = e.result ?? "",
        });
}
