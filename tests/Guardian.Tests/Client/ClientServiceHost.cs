using Guardian.Client.Service.Jobs;
using Guardian.Tests.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Listener;

namespace Guardian.Tests.Client;

/// <summary>
/// The real server host and, pointed at it by the pin file serverIp.txt, the client service as
/// Program.BuildHost builds it, in an install folder of its own (its stand-ins below it, USB
/// devices from a folder of the sysfs layout). Started and waited for until its jobs are scheduled.
/// </summary>
public sealed class ClientServiceHost : IAsyncLifetime
{
    public ServerHost Server { get; } = new();
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "guardian-client-" + Guid.NewGuid().ToString("N")[..8]);
    public string Product => Path.Combine(Folder, "endpoint-product");
    public string UsbDevices => Path.Combine(Folder, "usb");
    public IHost Host { get; private set; }

    public static IHost Build(string folder, string usbDevices) => Guardian.Client.Service.Program.BuildHost([
        "--Client:InstallFolder=" + folder,
        "--Client:UsbDeviceFolder=" + usbDevices,
    ]);

    public async Task InitializeAsync()
    {
        await Server.InitializeAsync();
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "serverIp.txt"), Server.Address);
        await StartAsync();
    }

    /// <summary>Starts the client service, and waits until its jobs are scheduled.</summary>
    public async Task StartAsync()
    {
        Host = Build(Folder, UsbDevices);
        await Host.StartAsync();
        IScheduler scheduler = await Host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        for (int i = 0; i < 300 && !await scheduler.CheckExists(ClientJob.All[^1].Key); i++) await Task.Delay(100);
    }

    public async Task StopAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
    }

    /// <summary>Runs one of the client's jobs now, through its scheduler, and waits until that run has ended.</summary>
    public async Task RunJob(string name)
    {
        IScheduler scheduler = await Host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        JobKey key = ClientJob.All.Single(j => j.Name == name).Key;
        string run = Guid.NewGuid().ToString("N");
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var listener = new RunListener(run, done);
        scheduler.ListenerManager.AddJobListener(listener, KeyMatcher<JobKey>.KeyEquals(key));
        try
        {
            await scheduler.TriggerJob(key, new JobDataMap { ["run"] = run });
            await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        finally
        {
            scheduler.ListenerManager.RemoveJobListener(listener.Name);
        }
    }

    public async Task DisposeAsync()
    {
        await StopAsync();
        await Server.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }

    private sealed class RunListener(string run, TaskCompletionSource done) : JobListenerSupport
    {
        public override string Name { get; } = "run-" + run;

        public override Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken ct = default)
        {
            if (context.MergedJobDataMap.TryGetString("run", out string value) && value == run) done.TrySetResult();
            return Task.CompletedTask;
        }
    }
}

[CollectionDefinition(Name)]
public sealed class ClientServiceCollection : ICollectionFixture<ClientServiceHost>
{
    public const string Name = "client service";
}
