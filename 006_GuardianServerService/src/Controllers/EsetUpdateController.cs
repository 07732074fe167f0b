using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// A client posts the update files it holds (name, size, CRC-32); the answer carries the server's
/// files of the update method in force that the client lacks or holds in another form: the daily
/// repository for daily and mailed updates, the update sets otherwise.
/// </summary>
public class EsetUpdateController(IServerSettingsRepository settings, ICryptoHelper crypto) : ClientApiController
{
    [HttpPost]
    public async Task<IActionResult> Manifest()
    {
        if (Hostname is null) return BadRequest();
        if (!TryRead(await ReadBodyAsync(), out List<DailyManifest> held)) held = [];

        UpdateSettings method = (await settings.GetSettings()).UpdateSetting;
        // Daily updates and the sets that come by mail are unpacked into the daily repository.
        bool daily = method is UpdateSettings.Daily or UpdateSettings.OnlyDailySignature or UpdateSettings.Pop3
            or UpdateSettings.IMAP or UpdateSettings.ExternalMailClient or UpdateSettings.Email;
        string root = Folder(daily ? FolderStructure.DailyRepoFolder : FolderStructure.EsetUpdatesFolder);
        Dictionary<string, DailyManifest> byName = (held ?? []).Where(f => f.Filename != null)
            .GroupBy(f => f.Filename!.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        List<string> missing = [];
        if (Directory.Exists(root))
        {
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order())
            {
                string name = Path.GetRelativePath(root, path).Replace('\\', '/');
                if (byName.TryGetValue(name, out DailyManifest? have) && have.Filesize == new FileInfo(path).Length)
                {
                    using FileStream stream = System.IO.File.OpenRead(path);
                    if (have.Filecrc32 == crypto.CalcCRC32Hash(stream)) continue;
                }
                missing.Add(path);
            }
        }

        return Ok(new HTTPManifest
        {
            UpdateType = method,
            Manifest = missing.Select(path => FileMessages.For(crypto, root, path)).ToList(),
        });
    }
}
