namespace Patch.Management.Server.Jobs;

/// <summary>The server's scheduled jobs on the Quartz scheduler that <see cref="ServerService"/> starts.</summary>
public interface IServerScheduler
{
    /// <summary>Schedules every registered <see cref="ServerJob"/> on its interval.</summary>
    Task ScheduleJobs();

    /// <summary>Stops the scheduler, letting running jobs finish.</summary>
    Task ShutdownScheduler();
}
