using Guardian.Server.Service.Models.TaskManager;
using Microsoft.Extensions.DependencyInjection;
using Quartz;

namespace Guardian.Server.Service.Jobs;

/// <summary>
/// One scheduled server task: the processor it runs and how. <see cref="ServerScheduler"/> gives
/// each registered task a job that fires at the task's interval.
/// </summary>
public sealed record ServerTask(TaskEnum Task, Type Processor, Func<object, CancellationToken, Task> Run, int? DefaultIntervalSeconds = null);

public static class ServerTaskRegistration
{
    /// <summary>
    /// Schedules <paramref name="task"/> to call <paramref name="run"/> on the registered
    /// <typeparamref name="TProcessor"/>.
    /// </summary>
    public static IServiceCollection AddServerTask<TProcessor>(this IServiceCollection services, TaskEnum task,
        Func<TProcessor, CancellationToken, Task> run, int? defaultIntervalSeconds = null) where TProcessor : class
        => services.AddSingleton(new ServerTask(task, typeof(TProcessor), (processor, ct) => run((TProcessor)processor, ct), defaultIntervalSeconds));
}

/// <summary>
/// The Quartz job of every server task: resolves the task's processor in the job's own scope and
/// runs it. Runs of one task never overlap, and the job's data map (the attempt count that
/// <see cref="JobFailureHandler"/> keeps) is kept from one run to the next.
/// </summary>
[DisallowConcurrentExecution]
[PersistJobDataAfterExecution]
public sealed class TaskJob(IServiceProvider services, IEnumerable<ServerTask> tasks) : IJob
{
    public const string TaskKey = "task";

    public async Task Execute(IJobExecutionContext context)
    {
        TaskEnum task = (TaskEnum)context.MergedJobDataMap.GetInt(TaskKey);
        ServerTask serverTask = tasks.Single(t => t.Task == task);
        try
        {
            await serverTask.Run(services.GetRequiredService(serverTask.Processor), context.CancellationToken);
        }
        catch (Exception ex) when (ex is not JobExecutionException)
        {
            // Handed to JobFailureHandler, which schedules the retry.
            throw new JobExecutionException(ex);
        }
    }
}
