using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Quartz;

namespace Patch.Management.Core.Jobs;

/// <summary>
/// Kicks jobs through the Quartz scheduler: one extra trigger for the stored job, firing now or at
/// the time asked for. The job's own schedule stays as it is.
/// </summary>
public sealed class SchedulerJobKicks : IJobKicks
{
    private readonly ISchedulerFactory _schedulers;
    private readonly ILogger _logger;

    public SchedulerJobKicks(ISchedulerFactory schedulers, ILogger<SchedulerJobKicks>? logger = null)
    {
        _schedulers = schedulers ?? throw new ArgumentNullException(nameof(schedulers));
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    public async Task<DateTimeOffset?> RequestAsync(JobKey job, string reason, DateTimeOffset? notBefore = null)
    {
        ArgumentNullException.ThrowIfNull(job);
        try
        {
            var scheduler = await _schedulers.GetScheduler().ConfigureAwait(false);
            if (scheduler.IsShutdown || !await scheduler.CheckExists(job).ConfigureAwait(false))
            {
                _logger.LogDebug("Job {Job} not kicked ({Reason}): the scheduler does not hold it", job, reason);
                return null;
            }
            var trigger = TriggerBuilder.Create().ForJob(job);
            trigger = notBefore is { } at && at > DateTimeOffset.UtcNow ? trigger.StartAt(at) : trigger.StartNow();
            var runAt = await scheduler.ScheduleJob(trigger.Build()).ConfigureAwait(false);
            _logger.LogDebug("Job {Job} kicked for {At}: {Reason}", job, notBefore?.ToString("u") ?? "now", reason);
            return runAt;
        }
        catch (SchedulerException ex)
        {
            // A kick only brings a run forward; the job still runs on its own schedule.
            _logger.LogWarning("Job {Job} could not be kicked ({Reason}): {Message}", job, reason, ex.Message);
            return null;
        }
    }
}
