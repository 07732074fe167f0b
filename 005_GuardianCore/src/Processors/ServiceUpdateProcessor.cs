/*
 * Fetches an update manifest and downloads the listed files into a downloads folder beside the
 * installation folder. Two further methods back up the installation and copy the downloads into it
 * through UpdateHelper. Files are chosen by SHA-256: a part is skipped when the installed copy
 * already matches its hash, and a download is saved only when it matches. Client and server use
 * separate backup and download subfolders.
 */
using System.Reflection;
using System.Text.Json;

using Guardian.Core.Clients.GaldaTroApiClient;
using Guardian.Core.Enums;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models.ServiceUpdate;

namespace Guardian.Core.Processors;

public class ServiceUpdateProcessor
{
    private readonly string _installationFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!;
    private readonly string _backupFolder;
    private readonly string _downloadFolder;
    private readonly string _manifestUrl = $"https://cdn.update-server.example/manifest.json";
    private readonly GaldaTroApiClient _galdaTroApiClient;
    private readonly ICryptoHelper _cryptoHelper;

    public ServiceUpdateProcessor(GaldaTroApiClient galdaTroApiClient, AppEnum app, ICryptoHelper cryptoHelper)
    {
        var appFolderName = app == AppEnum.Client ? "client" : "server";
        _galdaTroApiClient = galdaTroApiClient;
        // Backup and download folders sit under the parent of the installation folder. For
        // example, a client installed in /opt/guardian/bin gets /opt/guardian/backup/client.
        _backupFolder = $"{Directory.GetParent(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!.ToString())}/backup/{appFolderName}";
        _downloadFolder = $"{Directory.GetParent(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!.ToString())}/downloads/{appFolderName}";
        _cryptoHelper = cryptoHelper;
    }

    public async Task<bool> DownloadUpdateFilesAsync()
    {
        Directory.CreateDirectory(_downloadFolder);

        var responseManifest = await _galdaTroApiClient.GetAsync(_manifestUrl);
        if (responseManifest != null && responseManifest.IsSuccessStatusCode)
        {
            var responseStringContent = await responseManifest.Content.ReadAsStringAsync();
            var manifest = JsonSerializer.Deserialize<ManifestModel>(responseStringContent, JsonDefaults.CaseInsensitive);
            foreach (var part in manifest?.Parts!)
            {
                // Parts with no filename, or whose filename ContainedPath.TryResolve rejects
                // against the download folder, are skipped without error.
                if (string.IsNullOrEmpty(part.Filename) || !ContainedPath.TryResolve(_downloadFolder, part.Filename, out _)) { continue; }

                var fileExists = File.Exists($"{_installationFolder}/{part.Filename}");
                if (fileExists)
                {
                    using var installedFile = File.OpenRead($"{_installationFolder}/{part.Filename}");
                    if (_cryptoHelper.CalcSHA256HashString(installedFile) == part.Sha256) { continue; }
                }

                var responseFile = await _galdaTroApiClient.GetAsync(part.Url);
                if (responseFile != null && responseFile.IsSuccessStatusCode)
                {
                    var responseStreamContent = await responseFile.Content.ReadAsStreamAsync();
                    if (_cryptoHelper.CalcSHA256HashString(responseStreamContent) != part.Sha256) { continue; }
                    FileStreamHelper.SaveStreamToFile(responseStreamContent, part.Filename, _downloadFolder);
                }
            }
        }

        // The result only shows whether the download folder holds any file. Files left from an
        // earlier run make it true even when the manifest request failed or nothing new was saved.
        var files = Directory.GetFiles(_downloadFolder);
        return files.Length != 0;
    }

    public void CreateBackupFolder()
    {
        UpdateHelper.CreateBackupFolder(_backupFolder, _installationFolder);
    }

    public void CopyUpdateFiles()
    {
        UpdateHelper.CopyUpdateFiles(_downloadFolder, _installationFolder);
    }
}
