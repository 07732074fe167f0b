using System.Text.Json;
using AutoMapper;
using Guardian.Core.Models.Acknowledgements;
using Guardian.Core.Models.Settings;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Mapping;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Quartz;
using Serilog;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// SyncSettings sends the server's settings (with the vessel name and version) and every client's
/// settings to the portal. GetSettings applies the portal's answer: the server and client changes
/// it names (a null value changes nothing), the client actions it queues, the server actions it
/// asks for at once (their tasks are started) and its news flag, on which the news are fetched;
/// first it takes the acknowledgements made on the portal.
/// </summary>
public sealed class SettingsProcessor(
    IServerSettingsRepository settings,
    IAcknowledgementRepository acknowledgements,
    ServerMappers mappers,
    PortalCalls portal,
    INewsProcessor news,
    ISchedulerFactory schedulerFactory,
    IWritableOptions<CredentialOptions> credentials) : ISettingsProcessor
{
    public const string Route = "/settings";
    public const string AcknowledgementsRoute = "/acknowledgements";

    private static readonly ILogger Logger = Log.ForContext<SettingsProcessor>();

    /// <summary>
    /// Copies the portal's changes onto the stored settings, leaving what it left null. The condition
    /// sees the value already converted to the stored type: a null list stays null, and a null
    /// number or update method converts to the stored value.
    /// </summary>
    private static readonly IMapper Changes = new MapperConfiguration(cfg =>
    {
        cfg.AllowNullCollections = true;
        cfg.CreateMap<int?, int>().ConvertUsing((value, stored) => value ?? stored);
        cfg.CreateMap<UpdateSettings?, UpdateSettings>().ConvertUsing((value, stored) => value ?? stored);
        cfg.CreateMap<Server_Changes, ServerSettings>().ForAllMembers(o => o.Condition((_, _, value) => value is not null));
        cfg.CreateMap<Client_Changes, ClientSettings>().ForAllMembers(o => o.Condition((_, _, value) => value is not null));
    }).CreateMapper();

    private readonly TaskRecord _sync = new(TaskEnum.SyncSettings, Route);
    private readonly TaskRecord _get = new(TaskEnum.GetSettings, Route);

    public TaskInformation GetSyncSettingsTaskInformation() => _sync.Information;

    public TaskInformation GetGetSettingsTaskInformation() => _get.Information;

    public Task SyncSettings() => _sync.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.SyncSettings)) return false;

        ServerSettingsPortal server = mappers.ServerSettings.Map<ServerSettingsPortal>(await settings.GetSettings());
        server.VesselName = credentials.Value?.VesselName;
        server.VersionNumber = Program.Version;
        var payload = new SettingsToPortal { ServerSettings = server, ClientSettings = [.. await settings.GetSettingsClient()] };
        await portal.Upload(Route, JsonSerializer.Serialize(payload), $"settings-{DateTime.UtcNow:yyyyMMddHHmmss}.json");
        return true;
    });

    public Task GetSettings() => _get.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.GetSettings)) return false;

        await PullAcknowledgements();
        SettingsPortalResponse? answer = await portal.GetJson<SettingsPortalResponse>(Route);
        if (answer is null) return true;

        ServerSettings server = await settings.GetSettings();
        if (answer.Server_changes is { } changes) Changes.Map(changes, server);
        server.HasNewMessages = answer.has_news_messages ?? server.HasNewMessages;
        await settings.AddorUpdateServerSettings(server);

        string? vessel = answer.Vessel_name ?? answer.Server_changes?.VesselName;
        if (!string.IsNullOrWhiteSpace(vessel) && vessel != credentials.Value?.VesselName)
            credentials.Update(options => options.VesselName = vessel);

        foreach (Client_Changes change in answer.Client_changes ?? [])
        {
            if (await Client(change.Hostname) is not { } client) continue;
            client.ClientSettings ??= new ClientSettings();
            Changes.Map(change, client.ClientSettings);
            await settings.AddorUpdateClient(client);
        }

        foreach (Asap_Client_Actions actions in answer.Asap_client_actions ?? [])
        {
            if (await Client(actions.Hostname) is not { } client) continue;
            foreach (string action in actions.ClientActions ?? [])
            {
                if (Enum.TryParse(action, true, out ClientActions.ClientActionsEnum value) && Enum.IsDefined(value))
                    await settings.QueueClientAction(client.Id!.Value, value);
                else
                    Logger.Warning("The portal asked client {Host} for the unknown action {Action}", actions.Hostname, action);
            }
        }

        foreach (string action in answer.Asap_server_actions ?? [])
        {
            if (Enum.TryParse(action, true, out ServerActionsEnum value) && Enum.IsDefined(value))
                await settings.AddorUpdateServerActions(new ServerActions { Action = value });
            else
                Logger.Warning("The portal asked for the unknown server action {Action}", action);
        }
        await StartServerActions();

        if (server.HasNewMessages == true) await news.FetchNews();
        return true;
    });

    /// <summary>
    /// Pages through the portal's acknowledgements made since the newest stored one and stores them;
    /// with none stored, all of them replace the table. Then those past the detection logs'
    /// retention are deleted.
    /// </summary>
    private async Task PullAcknowledgements()
    {
        DateTime? newest = await acknowledgements.GetNewestCreatedAtUtc();
        List<AcknowledgementItem> items = [];
        string? cursor = null;
        do
        {
            AcknowledgementsPage? page = await portal.GetJson<AcknowledgementsPage>(AcknowledgementsRoute
                + "?since=" + Uri.EscapeDataString(newest?.ToString("o") ?? "") + "&cursor=" + Uri.EscapeDataString(cursor ?? ""));
            items.AddRange(page?.Acks ?? []);
            cursor = page?.NextCursor;
        } while (!string.IsNullOrEmpty(cursor));

        List<Acknowledgement> pulled = AcknowledgementMapping.ToEntities(items);
        if (newest is null) await acknowledgements.ReplaceAcknowledgements(pulled);
        else await acknowledgements.UpsertAcknowledgements(pulled);
        await acknowledgements.DeleteAcknowledgementsOlderThan(DateTime.UtcNow - ServerLogProcessor.SentDetectionRetention);
    }

    private async Task<SettingsClient?> Client(string? hostname)
    {
        SettingsClient? client = string.IsNullOrWhiteSpace(hostname) ? null : await settings.GetSettingsClientByHostname(hostname);
        if (client is null) Logger.Warning("The portal named client {Host}, which this server does not know", hostname);
        return client;
    }

    /// <summary>Starts the task of each server action not yet triggered, and marks it triggered.</summary>
    private async Task StartServerActions()
    {
        IScheduler scheduler = await schedulerFactory.GetScheduler();
        foreach (ServerActions action in (await settings.GetActions()).Where(a => !a.Triggered))
        {
            TaskEnum task = action.Action == ServerActionsEnum.ScanNetwork ? TaskEnum.NetworkScan : TaskEnum.SendClientInfo;
            if (await scheduler.CheckExists(TaskTriggerKeys.JobFor(task)))
                await scheduler.TriggerJob(TaskTriggerKeys.JobFor(task));
            action.Triggered = true;
            await settings.AddorUpdateServerActions(action);
        }
    }
}
