using System.Net;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers.LogcollectorFlags;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;
using Guardian.EfCore.Repositories.Interfaces;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// The endpoint product's log collector: run when the server asks for it (its trigger, days and
/// flags) and on the client's own schedule over the settings' data age. Each collected file waits
/// in the Logcollector folder until the server has it.
/// </summary>
public class ClientLogcollectorProcessor(IServerWireProcessor wire, IEsetInformation eset, ILogcollectorFlags flags,
    IClientSettingsRepository settings, IPathHelper paths) : IClientLogcollectorProcessor
{
    public async Task LogcollectorRequest(CancellationToken ct = default)
    {
        // The wire asks for the trigger and has the payload applier run the collector.
        if (await wire.DispatchAsync("", ConnectionEnum.SyncLogcollector, ct))
        {
            await UploadCollected(ct);
        }
    }

    public async Task ExecuteLogcollector(CancellationToken ct = default)
    {
        int days = (await settings.GetSettings())?.ClientLogcollectorDataAge ?? 0;
        await Collect(eset, flags, paths, days, 0);
        await UploadCollected(ct);
    }

    /// <summary>
    /// Runs the collector over the last <paramref name="days"/> for the targets in
    /// <paramref name="targets"/> (none: the collector's own choice), into a new file of the
    /// Logcollector folder.
    /// </summary>
    internal static Task Collect(IEsetInformation eset, ILogcollectorFlags flags, IPathHelper paths, int days, long targets)
    {
        string folder = paths.GetResourcePath(FolderStructure.LogcollectorJsonFolder);
        Directory.CreateDirectory(folder);
        string output = Path.Combine(folder, $"{Dns.GetHostName()}_{DateTime.UtcNow:yyyyMMddHHmmss}.xml");
        string arguments = string.Join(" ", new[]
        {
            days > 0 ? $"/Age:{days}" : null,
            targets != 0 ? flags.FlagContent(targets, header: true) : null,
            $"\"{output}\"",
        }.Where(a => a != null));
        return eset.ExecuteLogcollector(arguments);
    }

    private async Task UploadCollected(CancellationToken ct)
    {
        string folder = paths.GetResourcePath(FolderStructure.LogcollectorJsonFolder);
        if (!Directory.Exists(folder)) return;
        foreach (string file in Directory.GetFiles(folder).Order())
        {
            if (!await wire.DispatchAsync(file, ConnectionEnum.SyncLogcollector, ct)) return;
            File.Delete(file);
        }
    }
}
