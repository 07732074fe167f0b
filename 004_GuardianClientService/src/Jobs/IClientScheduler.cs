using System.Threading.Tasks;

namespace Guardian.Client.Service.Jobs;

public interface IClientScheduler
{
    /// <summary>
    /// Registers the service's recurring jobs with Quartz.
    /// </summary>
    Task ScheduleJobs();

    /// <summary>
    /// Stops Quartz so the service host can flush and exit.
    /// </summary>
    Task ShutdownScheduler();
}
