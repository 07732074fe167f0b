using Guardian.Core.Helpers.Directory;
using Guardian.Core.Helpers.File;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models.License;
using Guardian.Core.Resources;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Serilog;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Downloads the endpoint product's licences from the portal into the licence folder the clients
/// take them from (<c>EsetLicense/&lt;product&gt;_license.lf</c>). A licence whose content does not
/// match its SHA-256 is not written; a product the update does not carry keeps its file.
/// </summary>
public sealed class LicenseProcessor(PortalCalls portal, ICryptoHelper crypto, IPathHelper paths, IDirectoryHelper directories, IFileHelper files) : ILicenseProcessor
{
    public const string Route = "/licenses";

    private static readonly ILogger Logger = Log.ForContext<LicenseProcessor>();
    private readonly TaskRecord _record = new(TaskEnum.DownloadLicenses, Route);

    public TaskInformation GetTaskInformation() => _record.Information;

    public Task DownloadLicenses() => _record.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.DownloadLicenses)) return false;

        LicenseUpdate? update = await portal.GetJson<LicenseUpdate>(Route);
        if (update is null) return true;

        string folder = paths.GetResourcePath(FolderStructure.EsetLicenseFolder);
        directories.CreateDirectory(folder);
        foreach ((string name, LicenseUpdate.LicenseFile? licence) in new[]
                 { ("ees_license", update.ees_license), ("ess_license", update.ess_license), ("eea_license", update.eea_license) })
        {
            if (licence?.base64_data is null) continue;
            byte[] content = Convert.FromBase64String(licence.base64_data);
            if (!string.Equals(crypto.CalcSHA256HashString(new MemoryStream(content)), licence.sha256, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Warning("Licence {Licence} ({Id}) does not match its SHA-256; not written", name, licence.eset_license_id);
                continue;
            }
            files.WriteAllBytes(Path.Combine(folder, name + ".lf"), content);
            Logger.Information("Licence {Licence} ({Id}, expires {Expiry}) stored", name, licence.eset_license_id, licence.eset_expiration_date);
        }
        return true;
    });
}
