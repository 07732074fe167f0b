using Quartz;

namespace Patch.Management.Core.Jobs;

/// <summary>Asks a scheduled job to run before its own interval comes around.</summary>
public interface IJobKicks
{
    /// <summary>
    /// Runs <paramref name="job"/> now, or at <paramref name="notBefore"/> when given. The reason is
    /// logged; a job the scheduler does not know is ignored.
    /// </summary>
    Task RequestAsync(JobKey job, string reason, DateTimeOffset? notBefore = null);
}

/// <summary>Kicks nothing: jobs run on their own intervals only.</summary>
public sealed class NullJobKicks : IJobKicks
{
    public static readonly NullJobKicks Instance = new();

    private NullJobKicks()
    {
    }

    public Task RequestAsync(JobKey job, string reason, DateTimeOffset? notBefore = null) => Task.CompletedTask;
}
