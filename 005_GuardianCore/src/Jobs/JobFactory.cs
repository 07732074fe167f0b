using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Spi;

namespace Guardian.Core.Jobs;

/// <summary>
/// Resolves Quartz jobs from dependency injection, with one scope per job instance.
/// </summary>
public class JobFactory : IJobFactory
{
    private readonly IServiceProvider _rootProvider;

    // IJob instances are remembered alongside the scope they were resolved
    // from so ReturnJob can tear the whole object graph down - the job
    // itself plus every service transitively resolved by its constructor.
    private readonly ConcurrentDictionary<IJob, IServiceScope> _scopes = new();

    public JobFactory(IServiceProvider rootProvider)
    {
        _rootProvider = rootProvider;
    }

    // A fresh scope per job instance gives every run its own scoped
    // services; nothing scoped ever escapes into another job's execution.
    public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
    {
        // Created before the try block so the catch can dispose it if resolution fails.
        var scope = _rootProvider.CreateScope();
        try
        {
            // The job type must be registered in the container. If it resolves to something that
            // is not an IJob, NotSupportedException is thrown, and the scope is disposed in the
            // catch below.
            var job = scope.ServiceProvider.GetRequiredService(bundle.JobDetail.JobType) as IJob
                      ?? throw new NotSupportedException(bundle.JobDetail.JobType.Name + " is not supported!");
            // Keyed by the instance. If a resolved job were handed out twice, the second scope
            // would replace the first, and only the second would ever be disposed.
            _scopes[job] = scope;
            return job;
        }
        catch
        {
            // Make sure the scope itself never outlives a failed construction.
            scope.Dispose();
            throw;
        }
    }

    // Quartz calls this after a job instance finishes executing. The scope
    // is disposed first, then the job itself when it is disposable.
    public void ReturnJob(IJob job)
    {
        // A job this factory did not create has no entry, and its scope disposal is skipped.
        if (_scopes.TryRemove(job, out var scope))
        {
            scope.Dispose();
        }

        if (job is IDisposable disposableJob)
        {
            // A job resolved from the scope may already have been disposed with it. This call
            // relies on Dispose tolerating a second call.
            disposableJob.Dispose();
        }
    }
}
