using System.Net;
using Guardian.Core.Discovery;
using Guardian.Core.Jobs;
using Guardian.Server.Service.Database;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Jobs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Impl.Matchers;
using Serilog;

namespace Guardian.Server.Service;

/// <summary>
/// Waits for the database, then starts the scheduler with the server's jobs and the UDP discovery
/// answer; stops the scheduler on shutdown.
/// </summary>
public sealed class ServerService(
    ISchedulerFactory schedulerFactory,
    JobFactory jobFactory,
    IServiceProvider services,
    DbReadyState dbReady,
    IConfiguration config) : BackgroundService
{
    private readonly ILogger _logger = Log.ForContext<ServerService>();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.Information("ServerService boot: waiting for DB readiness before starting scheduler + discovery listener");
        try
        {
            await dbReady.WaitAsync(stoppingToken);
            // Resolved only now: the settings repository reads the database when it is built.
            ServerScheduler serverScheduler = services.GetRequiredService<ServerScheduler>();

            IScheduler scheduler = await schedulerFactory.GetScheduler(stoppingToken);
            scheduler.JobFactory = jobFactory;
            scheduler.ListenerManager.AddJobListener(new JobFailureHandler(), GroupMatcher<JobKey>.AnyGroup());
            await scheduler.Start(stoppingToken);
            await serverScheduler.ScheduleJobs();
            _logger.Information("Quartz scheduler started ({SchedulerName}) with the server's jobs", scheduler.SchedulerName);

            await new UdpDiscoveryResponder(new IPEndPoint(IPAddress.Parse(config.GetValue("Server:Address", "0.0.0.0")!),
                config.GetValue("Server:DiscoveryPort", UdpDiscoveryProtocol.ProbePort))).RunAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            IScheduler scheduler = await schedulerFactory.GetScheduler(cancellationToken);
            await scheduler.Shutdown(waitForJobsToComplete: true, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Scheduler shutdown failed");
        }
        await base.StopAsync(cancellationToken);
    }
}
