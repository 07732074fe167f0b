using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Patch.Management.Client.Stubs;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Helpers.Endpoint;
using PatchManagement.Tests.Server;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Listener;

namespace PatchManagement.Tests.Client;

/// <summary>
/// The real PM server host and the client service as Program.BuildHost builds it, in an install
/// folder of its own (its registry stand-in a workstation, no server pinned), its discovery sent to the
/// server's own loopback address. Started, and waited for until its first package sync has run.
/// </summary>
public sealed class PmClientHost : IAsyncLifetime
{
    public PmServerHost Server { get; } = new();
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "pm-client-" + Guid.NewGuid().ToString("N")[..8]);
    public IHost Host { get; private set; } = null!;
    public FileRegistry Registry => new(Path.Combine(Folder, "registry.json"));
    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public static IHost Build(string folder, string discoveryAddress)
    {
        new FileRegistry(Path.Combine(folder, "registry.json"))
            .SetRegistryValue(@"SYSTEM\CurrentControlSet\Control\ProductOptions\ProductType", "WinNT");
        return Patch.Management.Client.Program.BuildHost([
            "--Client:InstallFolder=" + folder,
            "--Client:DiscoveryAddress=" + discoveryAddress,
        ]);
    }

    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        Host = Build(Folder, Server.Address);
        var firstSync = await Listen(ClientTimings.PackageSyncJob, null);
        await Host.StartAsync();
        await firstSync;
    }

    /// <summary>Sets the pin (empty: none) and the cached server address.</summary>
    public void Addresses(string pin, string cached)
    {
        Registry.SetRegistryValue(RegistryServerEndpointStore.ConfigKey + @"\" + ServerPin.ValueName, pin);
        Registry.SetRegistryValue(RegistryServerEndpointStore.ConfigKey + @"\" + RegistryServerEndpointStore.ServerIpValue, cached);
    }

    /// <summary>Runs one of the client's jobs now, through its scheduler, and waits until that run has ended.</summary>
    public async Task RunJob(JobKey key)
    {
        var run = Guid.NewGuid().ToString("N");
        var done = await Listen(key, run);
        await (await Get<ISchedulerFactory>().GetScheduler()).TriggerJob(key, new JobDataMap { ["run"] = run });
        await done;
    }

    // Waits for the end of the job's run (the one of that run id, or the next), at most two minutes.
    private async Task<Task> Listen(JobKey key, string? run)
    {
        var scheduler = await Get<ISchedulerFactory>().GetScheduler();
        var listener = new RunListener(run);
        scheduler.ListenerManager.AddJobListener(listener, KeyMatcher<JobKey>.KeyEquals(key));
        return Wait();

        async Task Wait()
        {
            try
            {
                await listener.Done.Task.WaitAsync(TimeSpan.FromMinutes(2));
            }
            finally
            {
                scheduler.ListenerManager.RemoveJobListener(listener.Name);
            }
        }
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        // The scheduler's log provider is one per process; it must not stay on this host's disposed loggers.
        Quartz.Logging.LogContext.SetCurrentLogProvider(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        await Server.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class RunListener(string? run) : JobListenerSupport
    {
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override string Name { get; } = "run-" + Guid.NewGuid().ToString("N");

        public override Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? jobException, CancellationToken ct = default)
        {
            if (run is null || (context.MergedJobDataMap.TryGetString("run", out var value) && value == run))
                Done.TrySetResult();
            return Task.CompletedTask;
        }
    }
}

/// <summary>Run apart from the other tests: the kind of Windows is read from one registry per process (OsHelper.Registry).</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class PmClientCollection : ICollectionFixture<PmClientHost>
{
    public const string Name = "pm-client";
}
