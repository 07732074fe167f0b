using Quartz;

namespace Patch.Management.Core.Jobs;

/// <summary>Asks a scheduled job to run before its own interval comes around.</summary>
public interface IJobKicks
{
    /// <summary>
    /// Runs <paramref name="job"/> now, or at <paramref name="notBefore"/> when given. The reason is
    /// logged; a job the scheduler does not know is ignored. The answer is when the job will run, null
    /// when it was not kicked.
    /// </summary>
    Task<DateTimeOffset?> RequestAsync(JobKey job, string reason, DateTimeOffset? notBefore = null);
}

/// <summary>Kicks nothing: jobs run on their own intervals only.</summary>
public sealed class NullJobKicks : IJobKicks
{
    public static readonly NullJobKicks Instance = new();

    private NullJobKicks()
    {
    }

    public Task<DateTimeOffset?> RequestAsync(JobKey job, string reason, DateTimeOffset? notBefore = null) => Task.FromResult<DateTimeOffset?>(null);
}
