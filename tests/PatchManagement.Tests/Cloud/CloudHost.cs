using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;
using PatchManagement.Cloud.Stubs;
using PatchManagement.Tests.Server;
using Quartz;
using Quartz.Impl.Matchers;

namespace PatchManagement.Tests.Cloud;

/// <summary>
/// The real PM server host (<see cref="PmServerHost"/>) pointed at the cloud stand-in, which holds the
/// host's secret, one package with one file, and the site's LAN keys of version 3.
/// </summary>
public sealed class CloudHost : PmServerHost
{
    public const string Secret = "cloud-test-secret";
    public static readonly byte[] Setup = Encoding.UTF8.GetBytes("the demo installer");

    public CloudStandIn Cloud { get; } = new();

    public CloudHost()
    {
        Cloud.Authorize(Secret);
        Cloud.SetLanKeys(LanKeys(3));
        Cloud.AddPackage(new PackageDetailsData
        {
            id = "demo", name = "Demo", version = "1.0", package_type = "exe", active = true,
            time_stamp = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc),
            archive_contents = [new ArchiveContent
            {
                filename = "setup.exe", filesha256 = Convert.ToHexString(SHA256.HashData(Setup)), download_url = Cloud.AddFile("setup.exe", Setup),
            }],
            install_steps = [new Command { order = 1, action = "start", file = "setup.exe", attributes = "/S" }],
        });
    }

    protected override string[] Settings => ["--PmEndpoints:ApiBase=" + Cloud.Url, "--PmCredentials:Api=" + Secret];

    public static LanWire LanKeys(int version) => new()
    {
        Version = version, Mode = "enforce", SiteRef = "site-1",
        Keys = [new LanWireKey { Kid = "k" + version, Key = PmAuthEncoding.ToBase64Url(RandomNumberGenerator.GetBytes(32)) }],
    };

    /// <summary>Runs <paramref name="job"/> now on the host's scheduler and waits for the run: its failure, or null.</summary>
    public async Task<JobExecutionException?> RunJobAsync(JobKey job)
    {
        var scheduler = await Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        var trigger = TriggerBuilder.Create().WithIdentity(Guid.NewGuid().ToString("N"), "test").ForJob(job).StartNow().Build();
        var run = new RunListener(trigger.Key);
        scheduler.ListenerManager.AddJobListener(run, KeyMatcher<JobKey>.KeyEquals(job));
        try
        {
            await scheduler.ScheduleJob(trigger);
            return await run.Done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            scheduler.ListenerManager.RemoveJobListener(run.Name);
        }
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        Cloud.Dispose();
    }

    private sealed class RunListener(TriggerKey trigger) : IJobListener
    {
        public TaskCompletionSource<JobExecutionException?> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Name { get; } = "test-" + trigger.Name;

        public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken ct = default) => Task.CompletedTask;
        public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken ct = default) => Task.CompletedTask;

        public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? failure, CancellationToken ct = default)
        {
            if (context.Trigger.Key.Equals(trigger))
                Done.TrySetResult(failure);
            return Task.CompletedTask;
        }
    }
}

/// <summary>
/// The cloud tests run apart from every other test: the cloud address and the platform's word on the
/// credentials are the process's (<c>PmEndpoints</c>, <c>HttpClientService</c>), which other hosts set too.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class CloudCollection : ICollectionFixture<CloudHost>
{
    public const string Name = "pm-cloud";
}
