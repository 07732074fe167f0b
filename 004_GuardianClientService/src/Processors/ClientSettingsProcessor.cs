using Guardian.Client.Service.Jobs;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Serilog;
using static Guardian.EfCore.Models.Settings.ClientActions;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// This client's settings and the actions the console queued for it, fetched from the server
/// (the wire stores them locally); after each sync the jobs whose interval changed are rescheduled. Each stored
/// action runs once.
/// </summary>
public class ClientSettingsProcessor(IServerWireProcessor wire, IClientSettingsRepository settings, IClientScheduler scheduler,
    IEsetInformation eset, IClientLogcollectorProcessor logcollector, IResearchProcessor research,
    IClientEsetProtectProcessor esetProtect, IPathHelper paths) : IClientSettingsProcessor
{
    private readonly ILogger _logger = Log.ForContext<ClientSettingsProcessor>();

    public async Task SettingsSync(CancellationToken ct = default)
    {
        if (await wire.DispatchAsync("", ConnectionEnum.SyncSettings, ct)) await scheduler.ScheduleJobs();
    }

    public async Task HandleClientActions(CancellationToken ct = default)
    {
        foreach (ClientActions action in (await settings.GetActions()).Where(a => !a.Triggered))
        {
            action.Triggered = true;
            await settings.AddorUpdateActions(action);
            _logger.Information("Running the action {Action} the server sent", action.Action);
            switch (action.Action)
            {
                case ClientActionsEnum.TriggerEsetUpdate:
                    await eset.UpdateUpdatesAsync();
                    break;
                case ClientActionsEnum.ClearCache:
                    foreach (string folder in new[] { FolderStructure.TempFolder, FolderStructure.EsetUpdatesFolder, FolderStructure.DailyRepoFolder })
                    {
                        string path = paths.GetResourcePath(folder);
                        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                    }
                    break;
                case ClientActionsEnum.TriggerLogcollector:
                    await logcollector.ExecuteLogcollector(ct);
                    break;
                case ClientActionsEnum.StartEsetScan:
                    await eset.StartScan();
                    break;
                case ClientActionsEnum.RunResearch:
                    await research.RunResearch();
                    await research.SendResearchFile(ct);
                    break;
                case ClientActionsEnum.RunEsetProtectSetup:
                    await esetProtect.RunEsetProtectSetup(forceRun: true);
                    break;
            }
        }
    }
}
