/*
 * Waits for the main database, then repeatedly runs the backup schema migration, ensures a store
 * id, and initializes the optional store. It signals BackupDbReadyState only after all of these
 * succeed in one attempt. Retry delays double from 5 seconds up to a 10-minute cap. The first two
 * failures only log warnings. On the third failure the ready state is marked failed and the
 * "backup-v1" capability is suppressed once. After that, error logs are throttled to one per
 * StallReportInterval. Success clears the failed flag, lifts the suppression, and ends the
 * service. Host shutdown at any point returns without further attempts.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Capabilities;
using Patch.Management.Server.Database;

namespace Patch.Management.Server.Backup;

// Retries the backup schema migration on a slow backoff until it succeeds.
public sealed class BackupDbBootstrapHostedService(
    DbReadyState dbReady,
    BackupDbReadyState backupReady,
    IBackupSchemaMigrator migrator,
    BackupServerState state,
    ICapabilityProvider capabilities,
    System.TimeProvider time,
    ILogger<BackupDbBootstrapHostedService> logger,
    BackupStoreState? store = null) : Microsoft.Extensions.Hosting.BackgroundService
{
    internal static readonly System.TimeSpan FirstDelay = System.TimeSpan.FromSeconds(5);
    internal static readonly System.TimeSpan MaxDelay = System.TimeSpan.FromMinutes(10);
    internal static readonly System.TimeSpan StallReportInterval = System.TimeSpan.FromMinutes(10);
    internal const int FailureThreshold = 3;
    /// <summary>
    /// This field is only read and written from the single ExecuteAsync loop, so it needs no
    /// locking.
    /// </summary>
    private System.DateTimeOffset? _lastStallReport;

    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        try
        {
            await dbReady.WaitAsync(stoppingToken); // main database ready
        }
        catch (System.OperationCanceledException)
        {
            return; // host stopping; do not retry against a half-started host
        }

        var failures = 0;
        var delay = FirstDelay;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Every step is rerun on each attempt, so a failure in store initialization also
                // repeats the migration and the store-id step next time.
                await migrator.MigrateAsync(stoppingToken);
                await state.EnsureStoreIdAsync(stoppingToken);
                if (store != null)
                {
                    await store.InitializeAsync(stoppingToken);
                }
                backupReady.Signal();
                capabilities.Unsuppress("backup-v1", "backup_db_failed"); // self-heal on success
                logger.LogInformation("Backup schema ready after {Attempts} attempt(s)", failures + 1);
                return;
            }
            catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (System.Exception ex)
            {
                failures++;
                RecordFailure(failures, delay, ex);
            }

            try
            {
                await System.Threading.Tasks.Task.Delay(delay, time, stoppingToken);
            }
            catch (System.OperationCanceledException)
            {
                return;
            }

            // The delays run 5, 10, 20, 40, 80, 160 and 320 seconds, then the doubling to 640 is
            // capped at 600 seconds for every later retry.
            delay = System.TimeSpan.FromTicks(System.Math.Min(MaxDelay.Ticks, delay.Ticks * 2));
        }
    }

    private void RecordFailure(int failures, System.TimeSpan delay, System.Exception ex)
    {
        logger.LogWarning(ex, "Backup schema bootstrap attempt {Attempt} failed; retrying in {Delay}s",
            failures, delay.TotalSeconds);
        if (failures < FailureThreshold)
        {
            return;
        }

        var now = time.GetUtcNow();
        // Failed stays set until Signal clears it, so the suppression and this error are issued
        // only on the first crossing of the threshold.
        if (!backupReady.Failed)
        {
            backupReady.MarkFailed();
            // Unsuppress happens only on success, so a permanently broken schema stays suppressed.
            capabilities.Suppress("backup-v1", "backup_db_failed");
            _lastStallReport = now;
            logger.LogError("Backup schema failed {Failures} times; backup-* capabilities suppressed until it succeeds",
                failures);
            return;
        }

        // On later failures, an error is logged at most once per StallReportInterval, and the
        // attempts in between only produce the warning above.
        if (_lastStallReport is { } last && now - last < StallReportInterval)
        {
            return;
        }

        _lastStallReport = now;
        logger.LogError("Backup schema bootstrap still failing after {Failures} attempts. Last error: {Error}",
            failures, ex.Message);
    }
}
