using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Helpers.Directory;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Helpers.Security.Hash;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Service;

public class PackageFileSyncClient : IPackageFileSyncClient
{
    private readonly IDirectoryHelper _directoryHelper;
    private readonly IFileHelper _fileHelper;
    private readonly ICryptoHelper _cryptoHelper;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServerEndpoint _endpoint;
    private readonly ILogger<PackageFileSyncClient> _logger;
    private readonly IInstallFolderGuard _installFolders;
    private readonly ILanKeyStore _lanKeys;

    /// <param name="installFolders">
    /// Guard for the install folder this client writes into.
    /// </param>
    public PackageFileSyncClient(
        IDirectoryHelper directoryHelper,
        IFileHelper fileHelper,
        ICryptoHelper cryptoHelper,
        IHttpClientFactory httpClientFactory,
        IServerEndpoint endpoint,
        ILanKeyStore lanKeys,
        ILogger<PackageFileSyncClient> logger,
        IInstallFolderGuard? installFolders = null)
    {
        _lanKeys = lanKeys;
        _directoryHelper = directoryHelper;
        _fileHelper = fileHelper;
        _cryptoHelper = cryptoHelper;
        _httpClientFactory = httpClientFactory;
        _endpoint = endpoint;
        _logger = logger;
        _installFolders = installFolders ?? new InstallFolderGuard();
    }

    /// <summary>
    /// POSTs the local manifest to the server's SyncFiles/CompareManifest endpoint, downloads any files the server flags as
    /// out-of-date (with SHA-256 verification), and writes them into the package's InstallFolder.
    /// </summary>
    public async Task<bool> SyncFilesAsync(string serverIp,
        string hostname,
        string packageId,
        string manifestJsonPath,
        PackageServerDetails config,
        CancellationToken ct = default)
    {
        try
        {
            ct.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(packageId))
            {
                _logger.LogWarning("SyncFiles: packageId not supplied; skipping");
                return false;
            }

            var manifest = LoadManifest(manifestJsonPath);
            _logger.LogDebug("SyncFiles: posting manifest with {Count} entries for package {PackageId}",
                manifest.Count, packageId);

            using var http = _httpClientFactory.CreateClient("PackageFileSyncClient");
            // Large payloads: allow long transfers.
            http.Timeout = TimeSpan.FromMinutes(10);

            var compareUrl = _endpoint.Url(serverIp, "/SyncFiles/CompareManifest");
            var requestJson = JsonSerializer.Serialize(new CompareManifestRequest
            {
                Hostname = hostname,
                PackageId = packageId,
                Manifest = manifest
            }, JsonOptions.Default);

            using var req = new HttpRequestMessage(HttpMethod.Post, compareUrl)
            {
                Content = new StringContent(requestJson, Encoding.UTF8, "application/json")
            };
            // Any non-success status from the compare call throws and is reported as a failed sync
            // by the catch below.
            using var resp = await http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync(ct);
            var compare = JsonSerializer.Deserialize<CompareManifestResponse>(json, JsonOptions.Default);
            // A null or empty response body is treated as nothing to download, which reports
            // success.
            var filesToDownload = compare?.FilesToDownload ?? new List<SendFileMessage>();

            if (filesToDownload.Count == 0)
            {
                _logger.LogInformation("SyncFiles: package {PackageId} already in sync (no files to fetch)",
                    packageId);
                return true;
            }

            _logger.LogInformation("SyncFiles: package {PackageId} → {Count} file(s) to fetch",
                packageId, filesToDownload.Count);

            // The install folder is required only once there is something to download; an in-sync
            // package succeeds without it.
            var installFolder = config?.Details?.InstallFolder
                                ?? throw new InvalidOperationException(
                                    "PackageServerDetails.Details.InstallFolder is required");

            _installFolders.Ensure(installFolder);

            var keyed = IsKeyed();

            // Under a verified-only rule the package is refused when any listed file
            // carries no hash at all: a checksumless file would bypass every integrity
            // check below. That case fails before anything is downloaded.
            if (keyed && filesToDownload.Exists(f => string.IsNullOrWhiteSpace(f?.FileHash)))
            {
                _logger.LogError(
                    "SyncFiles: package {PackageId} lists a file without FileHash; a keyed client refuses the package",
                    packageId);
                return false;
            }

            foreach (var file in filesToDownload)
            {
                ct.ThrowIfCancellationRequested();
                var verified = await DownloadAndVerifyAsync(http, serverIp, packageId, file, installFolder, ct);

                // A file whose hash does not match refuses the whole package while keys
                // are configured.
                if (!verified && keyed)
                {
                    _logger.LogError(
                        "SyncFiles: {File} of package {PackageId} does not match its FileHash; a keyed client refuses the package",
                        file.FileName, packageId);
                    return false;
                }
            }

            _logger.LogInformation("SyncFiles: package {PackageId} sync complete", packageId);
            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("SyncFiles: cancelled for package {PackageId}", packageId);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SyncFiles failed for package {PackageId}", packageId);
            return false;
        }
    }

    private List<LiveFileManifest> LoadManifest(string manifestJsonPath)
    {
        // A missing or unreadable manifest is sent as an empty list, so the server compares
        // against no local files.
        if (string.IsNullOrWhiteSpace(manifestJsonPath) || !_fileHelper.Exists(manifestJsonPath))
        {
            // No manifest yet (fresh package): report everything on the server as needing download.
            return [];
        }

        try
        {
            var text = _fileHelper.ReadAllText(manifestJsonPath);
            return JsonSerializer.Deserialize<List<LiveFileManifest>>(text, JsonOptions.Default) ?? [];
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse manifest at {Path}; treating as empty", manifestJsonPath);
            return [];
        }
    }

    /// <summary>
    /// Whether this client has a LAN key: then a file without a hash, or one that does not
    /// match its hash, refuses the package instead of passing unverified.
    /// </summary>
    private bool IsKeyed()
    {
        LanKeySet? set;
        var status = AuthFileStatus.Absent;
        try
        {
            set = _lanKeys?.Load(out status);
            // Keys count only when a signing key is valid at the current time; a key set with none
            // valid behaves as unkeyed.
            return set is not null && set.SigningKey(DateTimeOffset.UtcNow) is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The key file is there but unreadable: refusing to treat it as "no keys"
            // (which would install unverified).
            _logger.LogWarning("The LAN key file cannot be read: {Message}", ex.Message);
            // An unreadable key file counts as keyed, so verification failures still refuse the
            // package.
            return true;
        }
    }

    /// <summary>
    /// Streams a single file from the server to its install location, then computes its SHA-256.
    /// Returns true when the file was written and its hash matches <see cref="SendFileMessage.FileHash"/>
    /// (or when the server did not include a hash). Returns false on hash mismatch; HTTP failures throw.
    /// </summary>
    private async Task<bool> DownloadAndVerifyAsync(
        HttpClient http,
        string serverIp,
        string packageId,
        SendFileMessage file,
        string installFolder,
        CancellationToken ct)
    {
        // An empty or "/" location means the install root; leading slashes are trimmed so
        // Path.Combine does not treat the location as rooted and discard the install folder.
        var directory = string.IsNullOrWhiteSpace(file.FileLocation) || file.FileLocation == "/"
            ? installFolder
            : Path.Combine(installFolder, file.FileLocation.TrimStart('/', '\\'));

        var installRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installFolder));
        var localPath = Path.GetFullPath(Path.Combine(directory, file.FileName));
        // The destination must resolve strictly inside the install root; appending the separator
        // keeps a sibling such as "C:\AppX" from passing for "C:\App". The file name may not carry
        // separators or a colon, so FileLocation alone decides the subfolder.
        if (!localPath.StartsWith(installRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(file.FileName)
            || file.FileName.IndexOfAny(['/', '\\', ':']) >= 0)
        {
            throw new IOException("SyncFiles destination escapes InstallFolder or has an invalid file name");
        }

        _installFolders.Ensure(installRoot);
        _installFolders.Ensure(Path.GetDirectoryName(localPath));

        var url = _endpoint.Url(serverIp, $"/SyncFiles/{file.FileName}?packageId={packageId}");

        _logger.LogDebug("Downloading {File} → {Local}", url, localPath);

        using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            await using var srcStream = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(
                localPath,
                bufferSize: 8192,
                options: FileOptions.Asynchronous);
            await srcStream.CopyToAsync(dst, ct);
        }
        // The hash is computed from the bytes on disk after the write handle is closed, not from
        // the network stream, so it covers exactly what was stored.
        await using var verify = new FileStream(
            localPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);
        var actualSha = await _cryptoHelper.CalcSHA256HashStringAsync(verify, ct);

        // An empty FileHash skips the comparison and the file counts as verified; only a keyed
        // client has already refused such a package before any download.
        if (!string.IsNullOrEmpty(file.FileHash) &&
            !string.Equals(actualSha, file.FileHash, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "SHA-256 mismatch for {File} (expected {Expected}, got {Actual}); deleting partial download",
                file.FileName, file.FileHash, actualSha);
            // Dispose the handle first; Windows rejects File.Delete while a reader is open.
            await verify.DisposeAsync();
            // On a mismatch the written file is removed, so an unverified file does not stay in
            // the install folder.
            _fileHelper.Delete(localPath);
            return false;
        }

        _logger.LogDebug("Verified {File} ({Bytes} B)", file.FileName, verify.Length);
        return true;
    }

    private sealed class CompareManifestRequest
    {
        public string? Hostname { get; set; }
        public string? PackageId { get; set; }
        public List<LiveFileManifest>? Manifest { get; set; }
    }

    private sealed class CompareManifestResponse
    {
        public List<SendFileMessage>? FilesToDownload { get; set; }
    }
}
