/*
 * Counts consecutive runs of each Quartz job in its JobDataMap and retries failed runs with a
 * growing delay. The counter is raised before every run and reset to zero after a success. After a
 * failure the exception is logged, and a one-off trigger with a fixed per-job key reruns the job
 * after as many minutes as the counter, until the counter passes MaxRetries.
 */
using Guardian.Server.Service.Helpers;
using Quartz;
using Serilog;
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Server.Service.Jobs {
    public class JobFailureHandler : IJobListener {
        private readonly ILogger _logger;
        private const int WaitInterval = 1;
        private const int MaxRetries = 30;
        private const string NumTriesKey = "numTriesKey";
        private const string TriggerGroup = "failTriggerGroup";

        public string Name => "FailJobListener";

        public JobFailureHandler() {
            _logger = Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType);
        }

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct) {
            if (!context.JobDetail.JobDataMap.ContainsKey(NumTriesKey)) {
                context.JobDetail.JobDataMap.Put(NumTriesKey, 0);
            }

            int numTries = context.JobDetail.JobDataMap.GetIntValue(NumTriesKey);
            context.JobDetail.JobDataMap.Put(NumTriesKey, ++numTries);
            return Task.CompletedTask;
        }

        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct) {
            return Task.CompletedTask;
        }

        public async Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken ct) {
            if (jobException is null) {
                context.JobDetail.JobDataMap.Put(NumTriesKey, 0);
                return;
            }

            string jobName = context.JobDetail.JobType.Name;
            // Transient failures are logged at information level with only the innermost message,
            // but they still fall through to the retry logic below.
            if (TransientSyncException.IsTransient(jobException)) {
                _logger.Information("Job {JobName} stopped: {Message}", jobName, jobException.GetBaseException().Message);
            } else {
                _logger.Error(jobException, "Job {JobName} failed: {Message}", jobName, jobException.Message);
            }

            int numTries = context.JobDetail.JobDataMap.GetIntValue(NumTriesKey);
            // Because the counter is raised before each run, the 31st consecutive failure is the
            // first one that skips rescheduling.
            if (numTries > MaxRetries) {
                _logger.Information($"Job with name '{jobName}' has run {MaxRetries} times and has failed each time.");
                return;
            }

            TriggerKey retryKey = new(context.JobDetail.Key.Name + "-retry", TriggerGroup);
            // The backoff is linear: the third failure in a row, with numTries at 3, retries 3
            // minutes from now.
            ITrigger retryTrigger = TriggerBuilder.Create().WithIdentity(retryKey).ForJob(context.JobDetail).StartAt(DateTimeOffset.Now.AddMinutes(numTries)).Build();
            _logger.Information($"Job with name '{jobName}' will run again in {numTries} minutes.");
            // ScheduleJob rejects a trigger key that already exists, so a pending retry from an
            // earlier failure is replaced instead.
            if (await context.Scheduler.CheckExists(retryKey, ct)) {
                await context.Scheduler.RescheduleJob(retryKey, retryTrigger, ct);
            } else {
                await context.Scheduler.ScheduleJob(retryTrigger, ct);
            }
        }
    }
}
