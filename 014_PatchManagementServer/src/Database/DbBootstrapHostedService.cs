using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Patch.Management.EFCore.Context;
using Patch.Management.Server.WindowsUpdate;
using PatchManagement.Server.Stubs;

namespace Patch.Management.Server.Database;

/// <summary>
/// Makes the database usable before anything touches it: provisions PostgreSQL (on Windows the
/// bundled service, role and database through <see cref="PostgresBootstrapper"/>), migrates the main
/// context and signals <see cref="DbReadyState"/>, then migrates the WU schema and signals
/// <see cref="WuDbReadyState"/>. A failed attempt is retried with a growing wait (5 s, ×1.5, at most
/// 60 s); migrations already applied are skipped on the next attempt.
/// </summary>
public sealed class DbBootstrapHostedService(
    IServiceProvider services,
    DbReadyState ready,
    WuDbReadyState wuReady,
    IWuSchemaMigrator wuMigrator,
    ILogger<DbBootstrapHostedService> logger) : BackgroundService
{
    /// <summary>Migrations may run longer than ordinary queries.</summary>
    public static readonly TimeSpan MigrationCommandTimeout = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var delay = FirstDelay;
        for (var attempt = 1; !stoppingToken.IsCancellationRequested; attempt++)
        {
            try
            {
                await RunOnceAsync(stoppingToken);
                logger.LogInformation("Database ready after {Attempts} attempt(s)", attempt);
                return;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Database bootstrap attempt {Attempt} failed; retrying in {Delay}s", attempt, delay.TotalSeconds);
                if (ready.IsReady) wuReady.MarkFailed();
            }

            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            delay = TimeSpan.FromTicks(Math.Min(MaxDelay.Ticks, (long)(delay.Ticks * 1.5)));
        }
    }

    private async Task RunOnceAsync(CancellationToken ct)
    {
        if (!ready.IsReady)
        {
            // Provisioning runs before any context opens a connection.
            var provisioned = OperatingSystem.IsWindows()
                ? await services.GetRequiredService<PostgresBootstrapper>().EnsureProvisionedAsync()
                : await services.GetRequiredService<PostgresStandIn>().EnsureProvisionedAsync();
            if (!provisioned)
                throw new InvalidOperationException("PostgreSQL is not provisioned");

            using var scope = services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
            context.Database.SetCommandTimeout(MigrationCommandTimeout);
            await MigrationHistoryTable.EnsureAsync(context, ct);
            await context.Database.MigrateAsync(ct);
            ready.Signal();
        }

        await wuMigrator.MigrateAsync(ct);
        wuReady.Signal();
    }
}
