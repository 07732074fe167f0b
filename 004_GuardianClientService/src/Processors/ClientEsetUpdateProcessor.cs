using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// Posts the update files this client holds (name, size, CRC-32) for the update method in force;
/// the server answers with the files it lacks, which the payload applier writes.
/// </summary>
public class ClientEsetUpdateProcessor(IServerWireProcessor wire, IClientSettingsRepository settings, IPathHelper paths, ICryptoHelper crypto)
    : IClientEsetUpdateProcessor
{
    public async Task SyncEsetUpdates(CancellationToken ct = default)
    {
        UpdateSettings method = (await settings.GetSettings())?.UpdateSetting ?? UpdateSettings.Weekly;
        string root = paths.GetResourcePath(method == UpdateSettings.Daily ? FolderStructure.DailyRepoFolder : FolderStructure.EsetUpdatesFolder);
        var held = new List<DailyManifest>();
        if (Directory.Exists(root))
        {
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                using FileStream stream = File.OpenRead(path);
                held.Add(new DailyManifest
                {
                    Filename = Path.GetRelativePath(root, path).Replace('\\', '/'),
                    Filesize = stream.Length,
                    Filedate = File.GetLastWriteTimeUtc(path).ToString("O"),
                    Filecrc32 = crypto.CalcCRC32Hash(stream),
                });
            }
        }
        await wire.SendAsync(paths, "manifest", held, ConnectionEnum.SyncEsetUpdates, ct);
    }
}
