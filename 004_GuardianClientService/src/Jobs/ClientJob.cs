using Guardian.Client.Service.Processors.Interfaces;
using Guardian.EfCore.Models.Settings;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Serilog;

namespace Guardian.Client.Service.Jobs;

/// <summary>
/// One recurring job of the client service: what it runs, and the <see cref="ClientSettings"/>
/// interval it repeats at (or a fixed one where the settings have none).
/// </summary>
public sealed record ClientJob(string Name, string? IntervalSetting, Func<IServiceProvider, CancellationToken, Task> Run, int? FixedIntervalSeconds = null)
{
    public JobKey Key => new(Name, "client");

    public static readonly IReadOnlyList<ClientJob> All =
    [
        new("SaveEsetLogs", nameof(ClientSettings.SaveEsetLogsIntervalSeconds), (sp, ct) => sp.GetRequiredService<IClientLogProcessor>().SaveClientLogs(ct)),
        new("SendEsetLogs", nameof(ClientSettings.SendEsetLogsToServerIntervalSeconds), (sp, ct) => sp.GetRequiredService<IClientLogProcessor>().SendLogDataToServer(ct)),
        new("ClientInfo", nameof(ClientSettings.SendClientInfoToServerIntervalSeconds), (sp, ct) => sp.GetRequiredService<IClientInfoProcessor>().SendClientInfoToServer(ct)),
        new("Settings", nameof(ClientSettings.SyncClientSettingsIntervalSeconds), async (sp, ct) =>
        {
            IClientSettingsProcessor settings = sp.GetRequiredService<IClientSettingsProcessor>();
            await settings.SettingsSync(ct);
            await settings.HandleClientActions(ct);
        }),
        new("EsetUpdates", nameof(ClientSettings.SyncClientEsetUpdatesIntervalSeconds), (sp, ct) => sp.GetRequiredService<IClientEsetUpdateProcessor>().SyncEsetUpdates(ct)),
        new("EsetLicenses", nameof(ClientSettings.SyncClientEsetLicensesIntervalSeconds), (sp, ct) => sp.GetRequiredService<IClientLicenseProcessor>().SyncEsetLicensesUpdates(ct)),
        new("EsetXml", nameof(ClientSettings.SyncClientEsetXml), (sp, ct) => sp.GetRequiredService<IClientEsetXmlProcessor>().SyncAndAddClientXml(ct)),
        new("DeviceControlXml", nameof(ClientSettings.SyncClientEsetPolicies), (sp, ct) => sp.GetRequiredService<IClientEsetXmlProcessor>().SyncDeviceControlXml(ct)),
        new("LogcollectorRequest", nameof(ClientSettings.SyncClientLogcollectorRequestSeconds), (sp, ct) => sp.GetRequiredService<IClientLogcollectorProcessor>().LogcollectorRequest(ct)),
        new("LogcollectorData", nameof(ClientSettings.SyncClientLogcollectorDataSeconds), (sp, ct) => sp.GetRequiredService<IClientLogcollectorProcessor>().ExecuteLogcollector(ct)),
        new("ApplicationLogs", nameof(ClientSettings.SyncClientApplicationLogs), (sp, ct) => sp.GetRequiredService<IClientApplicationLogProcessor>().SendApplicationLogsToServer(ct)),
        new("SystemTray", null, (sp, _) =>
        {
            sp.GetRequiredService<IClientSystemTrayProcessor>().ValidateSystemTrayProcess();
            return Task.CompletedTask;
        }, FixedIntervalSeconds: 60),
    ];
}

/// <summary>
/// The Quartz job of every <see cref="ClientJob"/>: runs it with the services of the job's own
/// scope (<see cref="Guardian.Core.Jobs.JobFactory"/>). Runs of one job never overlap; a failure
/// is logged and the job runs again at its next turn.
/// </summary>
[DisallowConcurrentExecution]
public sealed class ClientTaskJob(IServiceProvider services) : IJob
{
    private static readonly ILogger Logger = Log.ForContext<ClientTaskJob>();

    public async Task Execute(IJobExecutionContext context)
    {
        ClientJob job = ClientJob.All.Single(j => j.Key.Equals(context.JobDetail.Key));
        try
        {
            await job.Run(services, context.CancellationToken);
        }
        catch (Exception ex) when (!context.CancellationToken.IsCancellationRequested)
        {
            Logger.Error(ex, "Job {Job} failed", job.Name);
        }
    }
}
