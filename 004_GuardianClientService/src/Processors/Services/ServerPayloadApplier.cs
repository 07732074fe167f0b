using System.Text.Json;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.LogcollectorFlags;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models;
using Guardian.Core.Models.Daily;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.Logcollector;
using Serilog;

namespace Guardian.Client.Service.Processors.Services;

/// <summary>
/// What the server sends, applied on this client: settings and actions into the local settings
/// store; licence, update and policy files checked against their SHA-256, written below the
/// client's folder and handed to the endpoint product; a log collection the server asked for run.
/// </summary>
public class ServerPayloadApplier(IClientSettingsRepository settings, IEsetInformation eset, IPathHelper paths,
    ICryptoHelper crypto, ILogcollectorFlags flags) : IServerPayloadApplier
{
    private readonly ILogger _logger = Log.ForContext<ServerPayloadApplier>();

    public async Task ApplySettingsFromJsonAsync(string json, CancellationToken ct = default)
    {
        if (!TryRead(json, out SettingsClient? client)) return;
        if (client.ClientSettings is { } incoming)
        {
            // The one local row is overwritten.
            incoming.Id = (await settings.GetSettings())?.Id;
            await settings.AddorUpdateSettings(incoming);
        }
        foreach (ClientActions action in client.ClientActions ?? [])
        {
            await settings.AddorUpdateActions(new ClientActions { Action = action.Action });
        }
    }

    public async Task ApplyLicenseManifestAsync(string serverIp, string manifestJson, CancellationToken ct = default)
    {
        if (!TryRead(manifestJson, out List<SendFileMessage>? files)) return;
        foreach (string path in await WriteFiles(files, FolderStructure.EsetLicenseFolder, ct))
        {
            await eset.AddLicenseAsync(path);
        }
    }

    public async Task ApplyEsetUpdateManifestAsync(string serverIp, string manifestJson, CancellationToken ct = default)
    {
        if (!TryRead(manifestJson, out HTTPManifest? manifest)) return;
        string folder = manifest.UpdateType == UpdateSettings.Daily ? FolderStructure.DailyRepoFolder : FolderStructure.EsetUpdatesFolder;
        if ((await WriteFiles(manifest.Manifest ?? [], folder, ct)).Count > 0)
        {
            await eset.UpdateUpdatesAsync();
        }
    }

    public async Task ApplyPendingEsetXmlAsync(string xmlJson, CancellationToken ct = default)
    {
        string path = await WritePolicy(xmlJson, FolderStructure.EsetXmlFolder, ct);
        if (await eset.SetConfigurationAsync(path) is { error: { } error })
        {
            throw new InvalidOperationException($"The endpoint product refused the configuration {path}: {error.text}");
        }
    }

    public async Task ApplyPendingDeviceControlXmlAsync(string xmlJson, CancellationToken ct = default)
    {
        string path = await WritePolicy(xmlJson, FolderStructure.DeviceControlXmlFolder, ct);
        await eset.SetPolicies(Convert.ToBase64String(await File.ReadAllBytesAsync(path, ct)));
    }

    public async Task ApplyLogcollectorTriggerAsync(string? triggerJson, CancellationToken ct = default)
    {
        if (!TryRead(triggerJson, out LogcollectorMessage? message) || !message.Trigger) return;
        int days = message.Days ?? (await settings.GetSettings())?.ClientLogcollectorDataAge ?? 0;
        _logger.Information("The server asks for a log collection ({Days} days, flags {Flags})", days, message.Flags);
        await ClientLogcollectorProcessor.Collect(eset, flags, paths, days, message.Flags ?? 0);
    }

    /// <summary>A policy the wire acknowledges only once it is applied: a file that fails its check throws.</summary>
    private async Task<string> WritePolicy(string json, string folder, CancellationToken ct)
    {
        if (!TryRead(json, out SendFileMessage? file))
            throw new InvalidDataException("The server's policy could not be read");
        List<string> written = await WriteFiles([file], folder, ct);
        return written.Count == 1 ? written[0] : Target(file, folder)
            ?? throw new InvalidDataException($"The policy file {file.FileName} failed its check");
    }

    /// <summary>
    /// Writes each file whose content matches its SHA-256 and whose place stays inside the folder;
    /// a file the client already holds unchanged is left alone. Returns the files written.
    /// </summary>
    private async Task<List<string>> WriteFiles(List<SendFileMessage> files, string folder, CancellationToken ct)
    {
        var written = new List<string>();
        await EsetFolderGate.WaitAsync(ct);
        try
        {
            foreach (SendFileMessage file in files)
            {
                if (Target(file, folder) is not { } path)
                {
                    _logger.Warning("{File} from the server failed its check and is not written", file.FileName);
                    continue;
                }
                if (File.Exists(path) && Hash(await File.ReadAllBytesAsync(path, ct)) == file.FileHash) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, file.File!, ct);
                written.Add(path);
            }
        }
        finally
        {
            EsetFolderGate.Release();
        }
        return written;
    }

    /// <summary>Where a checked file goes; null for one whose content or place is not right.</summary>
    private string? Target(SendFileMessage file, string folder)
    {
        if (file.File is null || string.IsNullOrEmpty(file.FileName) || Hash(file.File) != file.FileHash) return null;
        string relative = Path.Combine((file.FileLocation ?? "").Replace('\\', '/'), Path.GetFileName(file.FileName));
        return ContainedPath.TryResolve(paths.GetResourcePath(folder), relative, out string path) ? path : null;
    }

    private string Hash(byte[] content)
    {
        using var stream = new MemoryStream(content);
        return crypto.CalcSHA256HashString(stream);
    }

    private static bool TryRead<T>(string? json, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out T? value) where T : class
    {
        value = string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, JsonDefaults.CaseInsensitive);
        return value is not null;
    }
}
