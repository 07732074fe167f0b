/*
 * Runs the server's startup sequence as a hosted background task. It first tries to protect the
 * program data folders, then waits for the database readiness signal, and only after that starts
 * the Quartz scheduler with the injected job factory, registers the jobs and starts the UDP
 * listener. It then idles until the host cancels. StopAsync shuts the scheduler down before the
 * base class stops the task.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Patch.Management.Server.Database;
using Patch.Management.Server.Jobs;
using Patch.Management.Server.Processors.Interface;
using Quartz;
using Quartz.Spi;

namespace Patch.Management.Server;

public class ServerService : BackgroundService {
    private readonly ISchedulerFactory _schedulerFactory;
    private readonly IJobFactory _jobFactory;
    private readonly IServerScheduler _serverScheduler;
    private readonly IUdpServerProcessor _udpServerProcessor;
    private readonly DbReadyState _dbReady;
    private readonly IProgramDataFolderGuard _programData;
    private readonly ILogger<ServerService> _logger;

    public ServerService(IJobFactory jobFactory,
        IServerScheduler serverScheduler,
        IUdpServerProcessor udpServerProcessor,
        ISchedulerFactory schedulerFactory,
        DbReadyState dbReady,
        IProgramDataFolderGuard programData,
        ILogger<ServerService> logger) {
        _schedulerFactory = schedulerFactory;
        _serverScheduler = serverScheduler;
        _jobFactory = jobFactory;
        _udpServerProcessor = udpServerProcessor;
        _dbReady = dbReady;
        _programData = programData;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        try {
            // A failure here is logged and swallowed, so startup goes on without the folder
            // protection.
            _programData.EnsureProtected();
        } catch (Exception ex) {
            _logger.LogError(ex, "Could not protect the ProgramData folders at start; the JSON import checks them again before each run");
        }

        _logger.LogInformation("ServerService boot: waiting for DB readiness before starting scheduler + side-channel listeners");
        try {
            // If the host cancels before the database is ready, the method returns without
            // starting the scheduler, the jobs or the UDP listener.
            await _dbReady.WaitAsync(stoppingToken);
        } catch (OperationCanceledException) {
            _logger.LogDebug("ServerService boot cancelled before DB became ready");
            return;
        }

        try {
            _logger.LogDebug("Acquiring Quartz scheduler");
            var scheduler = await _schedulerFactory.GetScheduler(stoppingToken);
            // The factory is set before Start, so every job the scheduler fires is built by the
            // injected factory instead of Quartz's default one.
            scheduler.JobFactory = _jobFactory;
            await scheduler.Start(stoppingToken);
            _logger.LogInformation("Quartz scheduler started ({SchedulerName})", scheduler.SchedulerName);

            // Jobs are registered only after the scheduler has started and the database is ready.
            await _serverScheduler.ScheduleJobs();
            _logger.LogInformation("Scheduled jobs registered");

            _udpServerProcessor.UdpConnection();
            _logger.LogInformation("UDP discovery listener started on :8815");

            _logger.LogInformation("ServerService is up; waiting for cancellation");
            // This keeps ExecuteAsync pending until stoppingToken fires. The resulting
            // OperationCanceledException is caught below, and the task then ends normally.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        } catch (OperationCanceledException) {
            _logger.LogDebug("ServerService.ExecuteAsync cancelled");
        } catch (Exception ex) {
            // Other failures are logged and rethrown, so the host sees the faulted task.
            _logger.LogError(ex, "ServerService.ExecuteAsync failed");
            throw;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken) {
        _logger.LogInformation("ServerService.StopAsync: shutting down");
        try {
            // The scheduler is shut down before base.StopAsync cancels stoppingToken. A failure
            // only logs a warning, so the base shutdown still runs.
            await _serverScheduler.ShutdownScheduler();
            _logger.LogDebug("Scheduler shut down cleanly");
        } catch (Exception ex) {
            _logger.LogWarning(ex, "Scheduler shutdown failed");
        }
        await base.StopAsync(cancellationToken);
        _logger.LogInformation("Server is stopped");
    }
}
