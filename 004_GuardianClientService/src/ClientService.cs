using Guardian.Client.Service.Jobs;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Client.Service.Startup;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Jobs;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;
using Guardian.EfCore.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Serilog;

namespace Guardian.Client.Service;

/// <summary>
/// Hardens the settings the service trusts, brings the client databases up to date (one instance
/// at a time), then starts the scheduler with the client's jobs. On stop the scheduler ends and
/// the server is told the client shuts down.
/// </summary>
public sealed class ClientService(
    ISchedulerFactory schedulerFactory,
    JobFactory jobFactory,
    IServiceProvider services,
    IConfigStore configStore,
    IServerEndpointStore endpointStore,
    IPathHelper paths) : BackgroundService
{
    private readonly ILogger _logger = Log.ForContext<ClientService>();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            if (OperatingSystem.IsWindows()) (configStore as RegistryConfigStore)?.HardenConfigKey();
            var (hardened, skipped) = endpointStore.RestrictToAdministrators();
            foreach (string file in skipped) _logger.Warning("Could not restrict the server address file {File} to administrators", file);

            await MigrateDatabases(stoppingToken);

            IScheduler scheduler = await schedulerFactory.GetScheduler(stoppingToken);
            scheduler.JobFactory = jobFactory;
            await scheduler.Start(stoppingToken);
            await services.GetRequiredService<IClientScheduler>().ScheduleJobs();
            _logger.Information("Quartz scheduler started ({SchedulerName}) with the client's jobs", scheduler.SchedulerName);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            await services.GetRequiredService<IClientScheduler>().ShutdownScheduler();
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Scheduler shutdown failed");
        }
        try
        {
            using IServiceScope scope = services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IClientInfoProcessor>().SyncShutdownState(true);
        }
        catch (Exception ex)
        {
            _logger.Warning("The shutdown report was not sent: {Message}", ex.Message);
        }
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// The settings store through its migrations; the log store, which has none, is created from
    /// its model when it is missing.
    /// </summary>
    private async Task MigrateDatabases(CancellationToken ct)
    {
        string folder = paths.GetResourcePath(FolderStructure.DatabasesFolder);
        Directory.CreateDirectory(folder);
        using var migrationLock = new MigrationLock(folder);
        await migrationLock.AcquireAsync(ct);
        using IServiceScope scope = services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ClientSettingsContext>().Database.MigrateAsync(ct);
        await scope.ServiceProvider.GetRequiredService<ClientLogContext>().Database.EnsureCreatedAsync(ct);
    }
}
