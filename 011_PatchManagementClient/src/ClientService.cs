using Microsoft.Extensions.Logging;
using Patch.Management.Client.Processors;
using Quartz;

namespace Patch.Management.Client;

/// <summary>
/// Starts the scheduler with the client's jobs, then the tray in the user's session; on stop the
/// scheduler ends once its running jobs have.
/// </summary>
public sealed class ClientService(ISchedulerFactory schedulerFactory, SystemTrayLauncher tray, ILogger<ClientService> logger)
    : Microsoft.Extensions.Hosting.BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var scheduler = await schedulerFactory.GetScheduler(stoppingToken);
            await scheduler.Start(stoppingToken);
            logger.LogInformation("Quartz scheduler started ({SchedulerName}) with the client's jobs", scheduler.SchedulerName);
            tray.LaunchAtServiceStart();
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            var scheduler = await schedulerFactory.GetScheduler(cancellationToken);
            await scheduler.Shutdown(waitForJobsToComplete: true, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Scheduler shutdown failed");
        }
        await base.StopAsync(cancellationToken);
    }
}
