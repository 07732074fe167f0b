using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Ingest;
using Patch.Management.Core.Jobs;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.Server.Database;
using Patch.Management.Server.Processors.Interface;
using Patch.Management.Server.Timing;

namespace Patch.Management.Server.Processors;

/// <summary>
/// Drains the client check-in queue into batched saves, then marks the catalogue as changed and
/// asks for an upload when any stored row changed.
/// </summary>
public sealed class ClientDataIngestService(
    IIngestQueue<ClientData> queue,
    IServiceScopeFactory scopeFactory,
    DbReadyState dbReady,
    ILogger<ClientDataIngestService> logger,
    ClientDataUploadState? upload = null,
    IJobKicks? kicks = null) : BackgroundService
{
    private const int MaxBatch = 200;
    private static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(500);

    // Asks the client-data upload job to run soon after a batch changed
    // stored rows; by default this does nothing.
    private readonly IJobKicks _kicks = kicks ?? NullJobKicks.Instance;

    private readonly ClientDataUploadState _upload = upload ?? new ClientDataUploadState();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait until the database is ready before draining the queue.
        try
        {
            // Nothing is read from the queue before the database is ready; if the host stops
            // first, the service ends without draining it.
            await dbReady.WaitAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        logger.LogInformation(
            "ClientDataIngestService started (batch≤{Max}, flush every {FlushMs}ms)",
            MaxBatch, FlushInterval.TotalMilliseconds);

        List<ClientData> batch = new(MaxBatch);

        while (!stoppingToken.IsCancellationRequested)
        {
            // The list is reused across loops to avoid a new allocation per batch, so it must be
            // cleared before each fill.
            batch.Clear();
            try
            {
                // Block until at least one item lands.
                if (!await queue.Reader.WaitToReadAsync(stoppingToken))
                    break; // channel completed → exit

                // Drain whatever's already in the channel; don't wait for more.
                while (batch.Count < MaxBatch && queue.Reader.TryRead(out ClientData? item))
                    batch.Add(item);

                // Coalesce: if the batch isn't full yet, keep collecting until
                // `FlushInterval` elapses or the batch fills, so a burst of POSTs
                // lands as one flush rather than many.
                if (batch.Count < MaxBatch)
                {
                    using CancellationTokenSource coalesce =
                        CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // The window starts after the first items arrive, so a lone check-in is saved
                    // no later than about 500 ms after it lands.
                    coalesce.CancelAfter(FlushInterval);
                    try
                    {
                        while (batch.Count < MaxBatch &&
                               await queue.Reader.WaitToReadAsync(coalesce.Token))
                        {
                            while (batch.Count < MaxBatch && queue.Reader.TryRead(out ClientData? item))
                                batch.Add(item);
                        }
                    }
                    catch (OperationCanceledException) when (!stoppingToken.IsCancellationRequested)
                    {
                        // Coalesce window elapsed → flush what we have.
                    }
                }

                // If the batch fails, its items are not put back in the queue; the error is logged
                // and the loop moves on.
                await FlushBatchAsync(batch, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "ClientDataIngestService batch failed; continuing");
                // Brief backoff so a poison-pill batch can't busy-loop on the CPU.
                try { await Task.Delay(TimeSpan.FromMilliseconds(250), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    private async Task FlushBatchAsync(List<ClientData> batch, CancellationToken ct)
    {
        if (batch.Count == 0)
            return;

        using IServiceScope scope = scopeFactory.CreateScope();
        IClientDataProcessor processor = scope.ServiceProvider
            .GetRequiredService<IClientDataProcessor>();

        // Items are saved one by one within a single scope.
        int changed = 0;
        // One scope and processor serve the whole batch, so at most 200 saves share one database
        // context.
        foreach (ClientData item in batch)
        {
            ct.ThrowIfCancellationRequested();
            if (await processor.SaveClientDataAsync(item)) changed++;  // same-host de-dup inside the processor
        }

        // changed = new host or a reported field differs from what's stored.
        logger.LogDebug(
            "ClientDataIngestService flushed batch of {Count} ({Changed} new or changed)",
            batch.Count, changed);

        // A seen-only heartbeat changes nothing and fires nothing; only a
        // changed stored row wants the catalogue exported.
        if (changed > 0)
        {
            // Changed is bumped once per batch, not once per row; the upload state only needs to
            // know that something is pending.
            _upload.Changed();

            // Ask the upload job to run soon rather than wait for its schedule.
            await _kicks.RequestAsync(
                ServerTimings.ClientDataUploadJob,
                changed == 1
                    ? "new or changed client data"
                    : $"{changed} new or changed client data records");
        }
    }
}
