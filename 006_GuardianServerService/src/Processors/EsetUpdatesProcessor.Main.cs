using System.IO.Compression;
using System.IO.Hashing;
using System.Text.Json;
using Guardian.Core;
using Guardian.Core.Clients.GaldaTroApiClient;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Directory;
using Guardian.Core.Helpers.File;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using MimeKit;
using Serilog;
using Serilog.Events;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Keeps the update folders the clients are served from: the update sets of the mirror's weekly
/// chain (EsetUpdates/{signature_date}/x64|x86 with version.txt and sig.txt, listed in the manifest
/// store), the daily mirror (DailyRepo), or the sets that arrive by mail, which are unpacked into
/// DailyRepo. The update task and the two weekly checks never run at the same time.
/// </summary>
public partial class EsetUpdatesProcessor : IEsetUpdateProcessor
{
    /// <summary>Mirror route of the weekly chain's manifest; <c>?version=</c> lists the updates from that version on.</summary>
    public const string ManifestPath = "/weekly/manifest.json";

    private readonly ILogger _logger = Log.ForContext<EsetUpdatesProcessor>();
    private readonly IServerSettingsRepository _settingsRepository;
    private readonly IEsetManifestRepository _esetManifestRepository;
    private readonly IClientInfoRepository _clientInfoRepository;
    private readonly IGaldaTroApiClient _apiClient;
    private readonly IConfigStore _configStore;
    private readonly IEsetInformation _esetInformation;
    private readonly IWritableOptions<CredentialOptions> _credentialOptions;
    private readonly IPathHelper _pathHelper;
    private readonly IFileHelper _fileHelper;
    private readonly IDirectoryHelper _directoryHelper;
    private readonly ICryptoHelper _cryptoHelper;
    private readonly AntiVirusHelper _antiVirusHelper = new();
    private readonly SemaphoreSlim _runLock = new(1, 1);

    private readonly string _esetUpdateFolder;
    private readonly string _dailyRepositoryFolder;
    /// <summary>Where weekly files are downloaded before a set is complete; its own folder, as it is emptied after every set.</summary>
    private readonly string _tempFolder;
    /// <summary>The e-mail "Updates" root: one staged set folder per update mail.</summary>
    private readonly string _emailUpdateFolder;
    private readonly string _levelFolder;

    private bool _linkLostDuringDownload;
    /// <summary>Lowest version of the mirror's current chain, from its last full manifest; null before one was read.</summary>
    private long? _chainVersion;
    private bool _undatedMailReported;
    private string _lastEmailUpdateDateTime = string.Empty;
    private bool _lastEmailConnectionCheck;
    private string _downloadedVersionCache = string.Empty;
    private string _installedVersionCache = string.Empty;
    private string _latestVersionCache = string.Empty;
    private DateTimeOffset? _downloadStarted;
    private DateTimeOffset? _downloadFinished;
    private DateTimeOffset? _downloadNextTime;
    /// <summary>The files (and their total size) of the set or daily index being downloaded, or held back.</summary>
    private DownloadSet _download = DownloadSet.None;
    /// <summary>A weekly set of this run waits for the console's allowance; the sets after it wait too.</summary>
    private bool _downloadHeldBack;

    /// <summary>A weekly set of this size or more waits until the console allows it (<see cref="LargeDownloadAllowed"/>).</summary>
    public const long LargeDownloadBytes = 20 * 1024 * 1024;

    /// <inheritdoc/>
    public bool LargeDownloadAllowed { get; set; }

    /// <inheritdoc/>
    public bool DownloadHeldBack => _downloadHeldBack;

    private sealed record DownloadSet(List<string> Files, long Size)
    {
        public static readonly DownloadSet None = new([], 0);
    }

    private readonly TaskRecord _updateTask = new(TaskEnum.EsetUpdate);
    private readonly TaskRecord _databaseCheckTask = new(TaskEnum.CheckWeeklyUpdatesByDatabase);
    private readonly TaskRecord _weeklyCheckTask = new(TaskEnum.CheckWeeklyUpdatesByApi);

    public EsetUpdatesProcessor(
        IServerSettingsRepository settingsRepository,
        IEsetManifestRepository esetManifestRepository,
        IClientInfoRepository clientInfoRepository,
        IGaldaTroApiClient apiClient,
        IConfigStore configStore,
        IEsetInformation esetInformation,
        IWritableOptions<CredentialOptions> credentialOptions,
        IPathHelper pathHelper,
        IFileHelper fileHelper,
        IDirectoryHelper directoryHelper,
        ICryptoHelper cryptoHelper)
    {
        _settingsRepository = settingsRepository;
        _esetManifestRepository = esetManifestRepository;
        _clientInfoRepository = clientInfoRepository;
        _apiClient = apiClient;
        _configStore = configStore;
        _esetInformation = esetInformation;
        _credentialOptions = credentialOptions;
        _pathHelper = pathHelper;
        _fileHelper = fileHelper;
        _directoryHelper = directoryHelper;
        _cryptoHelper = cryptoHelper;

        _esetUpdateFolder = pathHelper.GetResourcePath(FolderStructure.EsetUpdatesFolder);
        _dailyRepositoryFolder = pathHelper.GetResourcePath(FolderStructure.DailyRepoFolder);
        _tempFolder = Path.Combine(pathHelper.GetResourcePath(FolderStructure.TempFolder), FolderStructure.EsetUpdatesFolder);
        _emailUpdateFolder = Path.Combine(pathHelper.GetResourcePath(FolderStructure.EsetMirrorFolder), "Updates");
        _levelFolder = pathHelper.GetResourcePath(FolderStructure.EsetLevelFolder);
        foreach (string folder in new[] { _esetUpdateFolder, _dailyRepositoryFolder, _tempFolder, _emailUpdateFolder })
            _directoryHelper.CreateDirectory(folder);
    }

    public TaskInformation GetTaskInformation() => _updateTask.Information;
    public TaskInformation GetDatabaseCheckTaskInformation() => _databaseCheckTask.Information;
    public TaskInformation GetWeeklyCheckTaskInformation() => _weeklyCheckTask.Information;

    /// <summary>
    /// The update task: the update method in the server settings decides whether the daily mirror,
    /// the mails or the weekly chain is fetched.
    /// </summary>
    public Task DownloadUpdatesAsync() => RunTask(_updateTask, async () =>
    {
        ServerSettings settings = await _settingsRepository.GetSettings();
        _downloadStarted = DateTimeOffset.UtcNow;
        _downloadNextTime = _downloadStarted.Value.AddSeconds(settings.DownloadEsetUpdatesSeconds ?? 0);
        switch (settings.UpdateSetting)
        {
            case UpdateSettings.Pop3 or UpdateSettings.IMAP or UpdateSettings.ExternalMailClient or UpdateSettings.Email:
                await RunEmailUpdateAsync();
                break;
            case UpdateSettings.Daily or UpdateSettings.OnlyDailySignature:
                await DownloadDailyAsync(settings.DailyMirrorVersion);
                break;
            default:
                await DownloadWeeklyAsync();
                break;
        }
        _downloadFinished = DateTimeOffset.UtcNow;
        LargeDownloadAllowed = false;
    });

    /// <summary>The weekly check task, by the stored manifest or by the mirror's.</summary>
    public Task CheckWeeklyUpdatesAsync(bool byDatabase)
        => RunTask(byDatabase ? _databaseCheckTask : _weeklyCheckTask, () => CheckWeeklyUpdateFilesCompleteAsync(byDatabase));

    private async Task RunTask(TaskRecord task, Func<Task> run)
    {
        await _runLock.WaitAsync();
        _downloadHeldBack = false;
        try
        {
            await task.Run(async () =>
            {
                await run();
                return true;
            });
        }
        finally
        {
            if (!_downloadHeldBack)
                _download = DownloadSet.None;
            _runLock.Release();
        }
    }

    /// <summary>
    /// Records the mirror's current chain in the manifest store, then fetches what the local sets
    /// lack, as the check by database does.
    /// </summary>
    private async Task DownloadWeeklyAsync()
    {
        string? json = await GetUpdateManifest(null, "Update download", failTask: true);
        if (string.IsNullOrEmpty(json))
            return;
        EsetUpdateManifest? manifest = JsonSerializer.Deserialize<EsetUpdateManifest>(json, JsonDefaults.CaseInsensitive);
        if (manifest?.updates == null)
            return;

        List<EsetUpdateManifest.EsetUpdate> stored = await _esetManifestRepository.GetUpdateManifests();
        foreach (EsetUpdateManifest.EsetUpdate update in manifest.updates)
        {
            if (!stored.Any(s => s.version == update.version && s.signature_date == update.signature_date))
                await _esetManifestRepository.AddorUpdateEsetUpdate(update);
        }

        await CheckWeeklyUpdateFilesCompleteAsync(byDatabase: true);
    }

    /// <summary>
    /// Fetches the files of the daily mirror's index that DailyRepo lacks or holds in another form.
    /// An index the mirror refuses or does not answer fails the run, as the weekly manifest does.
    /// </summary>
    private async Task DownloadDailyAsync(string? mirrorVersion)
    {
        mirrorVersion = string.IsNullOrWhiteSpace(mirrorVersion) ? "v10" : mirrorVersion;
        string mirror = $"{GuardianEndpoints.MirrorHost(_configStore)}/{mirrorVersion}";

        using HttpResponseMessage answer = await MirrorAnswer($"{mirror}/{GaldaTroApiClient.MirrorIndexFile}", "Daily update download");
        List<DailyManifest> index = JsonSerializer.Deserialize<List<DailyManifest>>(await answer.Content.ReadAsStringAsync(), JsonDefaults.CaseInsensitive) ?? [];
        _logger.Information("Daily mirror {Version} lists {Count} files", mirrorVersion, index.Count);
        _download = new DownloadSet(index.Select(entry => ContainedPath.TryResolve(_dailyRepositoryFolder, entry.Filename ?? "", out string path) ? path : null)
            .OfType<string>().ToList(), index.Sum(entry => entry.Filesize));
        _linkLostDuringDownload = false;
        foreach (DailyManifest entry in index)
        {
            if (string.IsNullOrEmpty(entry.Filename) || !ContainedPath.TryResolve(_dailyRepositoryFolder, entry.Filename, out string path))
                continue;
            if (HoldsFile(path, entry.Filesize, entry.Filecrc32, null))
                continue;

            DownloadOutcome outcome = await _apiClient.GetFileAsync($"{mirror}/{entry.Filename}", entry.Filename, _dailyRepositoryFolder, checkExists: false);
            if (outcome == DownloadOutcome.LinkDown)
            {
                _linkLostDuringDownload = true;
                break;
            }
            if (outcome != DownloadOutcome.Completed || !HoldsFile(path, entry.Filesize, entry.Filecrc32, null))
                _logger.Warning("Daily update file {File} could not be fetched intact ({Outcome})", entry.Filename, outcome);
        }

        if (_linkLostDuringDownload)
            ThrowLinkLost("daily update download");
    }

    /// <summary>
    /// The mirror's weekly manifest from <paramref name="fromVersion"/> on (the whole chain for
    /// null); null when the mirror gives none, or with <paramref name="failTask"/> the task's run
    /// fails (transient when the mirror is unreachable). A whole chain sets where the chain starts.
    /// </summary>
    private async Task<string?> GetUpdateManifest(long? fromVersion, string reason, bool failTask = false)
    {
        string url = GuardianEndpoints.MirrorHost(_configStore) + ManifestPath + (fromVersion.HasValue ? "?version=" + fromVersion : string.Empty);
        using HttpResponseMessage? response = failTask ? await MirrorAnswer(url, reason) : await _apiClient.GetAsync(url);
        if (response == null || !response.IsSuccessStatusCode)
        {
            _logger.Warning("{Reason}: no update manifest from the mirror ({Status})", reason, response?.StatusCode.ToString() ?? "unreachable");
            return null;
        }

        string json = await response.Content.ReadAsStringAsync();
        if (fromVersion == null && JsonDefaults.TryDeserialize(json, out EsetUpdateManifest? manifest, out _) && manifest?.updates?.Count > 0)
            _chainVersion = manifest.updates.Min(update => update.version);
        return json;
    }

    /// <summary>The mirror's successful answer to <paramref name="url"/>; else the task's run fails (transient when the mirror is unreachable).</summary>
    private async Task<HttpResponseMessage> MirrorAnswer(string url, string reason)
    {
        HttpResponseMessage response = await _apiClient.GetAsync(url) ?? throw new TransientSyncException($"{reason}: the update mirror did not answer {url}");
        if (response.IsSuccessStatusCode)
            return response;
        response.Dispose();
        throw new HttpRequestException($"{reason}: the update mirror answered {url} with {(int)response.StatusCode}", null, response.StatusCode);
    }

    /// <summary>The version a local update set holds (its version.txt); null when it holds none.</summary>
    private long? ChainVersion(string setFolder)
    {
        string file = Path.Combine(setFolder, "version.txt");
        return _fileHelper.Exists(file) && long.TryParse(_fileHelper.ReadAllText(file).Trim(), out long version) ? version : null;
    }

    /// <summary>True for an update older than the mirror's current chain: its files are no longer needed.</summary>
    private bool IsBehindTheChain(EsetUpdateManifest.EsetUpdate update, LogEventLevel level)
    {
        if (_chainVersion is not long chain || update.version >= chain)
            return false;
        _logger.Write(level, "Update {Version} ({SignatureDate}) is behind the chain, which starts at {Chain}", update.version, update.signature_date, chain);
        return true;
    }

    /// <summary>
    /// Downloads the files of one architecture of <paramref name="update"/> into its set in the temp
    /// folder, with the set's version.txt and sig.txt. True when every file arrived intact. Files of
    /// <see cref="LargeDownloadBytes"/> or more wait (false) unless the console allowed them.
    /// </summary>
    private async Task<bool> DownloadFiles(EsetUpdateManifest.EsetUpdate update, bool x64)
    {
        if (_downloadHeldBack || !ContainedPath.TryResolve(_tempFolder, update.signature_date, out string set))
            return false;
        string folder = Path.Combine(set, x64 ? "x64" : "x86");
        List<EsetUpdateManifest.UpdateFile> files = (x64 ? update.files?.x64 : update.files?.x86) ?? [];
        _download = new DownloadSet(files.Select(file => Path.Combine(folder, Path.GetFileName(file.filename))).ToList(), files.Sum(file => (long)file.size));
        if (_download.Size >= LargeDownloadBytes && !LargeDownloadAllowed)
        {
            _downloadHeldBack = true;
            _logger.Warning("Update {SignatureDate} ({Size} bytes) waits until the console allows a download over 20 MB", update.signature_date, _download.Size);
            return false;
        }
        _directoryHelper.CreateDirectory(folder);
        _fileHelper.WriteAllText(Path.Combine(set, "version.txt"), update.version.ToString());
        _fileHelper.WriteAllText(Path.Combine(set, "sig.txt"), update.signature_date);

        string mirror = GuardianEndpoints.MirrorHost(_configStore);
        bool complete = true;
        foreach (EsetUpdateManifest.UpdateFile file in files)
        {
            string name = Path.GetFileName(file.filename);
            DownloadOutcome outcome = await _apiClient.GetFileAsync($"{mirror}/{file.filename.TrimStart('/')}", name, folder, checkExists: false);
            if (outcome == DownloadOutcome.LinkDown)
            {
                _linkLostDuringDownload = true;
                return false;
            }
            if (outcome != DownloadOutcome.Completed || !HoldsFile(Path.Combine(folder, name), file.size, file.crc32, file.sha256))
            {
                _logger.Warning("Update file {File} of {SignatureDate} could not be fetched intact ({Outcome})", file.filename, update.signature_date, outcome);
                complete = false;
            }
        }
        _download = DownloadSet.None;
        return complete;
    }

    /// <summary>
    /// True when <paramref name="path"/> has the size and checksum given: SHA-256 where the CRC-32 is
    /// zero and a SHA-256 is given, CRC-32 otherwise.
    /// </summary>
    private bool HoldsFile(string path, long size, long crc32, string? sha256)
    {
        if (!_fileHelper.Exists(path))
            return false;
        using FileStream stream = _fileHelper.Open(path, FileMode.Open, FileAccess.Read);
        if (stream.Length != size)
            return false;
        return crc32 == 0 && !string.IsNullOrEmpty(sha256)
            ? _cryptoHelper.CalcSHA256HashString(stream) == sha256
            : _cryptoHelper.CalcCRC32Hash(stream) == crc32;
    }

    /// <summary>Copies each named set from the temp folder over its set in the update folder.</summary>
    private Task CopyCompleteSetsFromTemp(IEnumerable<string> signatureDates)
    {
        foreach (string signatureDate in signatureDates)
        {
            if (!ContainedPath.TryResolve(_tempFolder, signatureDate, out string source) || !_directoryHelper.Exists(source))
                continue;
            string target = Path.Combine(_esetUpdateFolder, signatureDate);
            foreach (string file in _directoryHelper.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, Path.GetRelativePath(source, file));
                _directoryHelper.CreateDirectory(Path.GetDirectoryName(copy)!);
                _fileHelper.Copy(file, copy, true);
            }
            _logger.Information("Update set {SignatureDate} is complete", signatureDate);
        }
        return Task.CompletedTask;
    }

    private void ReportIncompleteSet(EsetUpdateManifest.EsetUpdate update)
        => _logger.Error("Update set {SignatureDate} (version {Version}) is incomplete; its missing files are fetched again on the next check",
            update.signature_date, update.version);

    /// <summary>Ends the run as a transient failure, so the job is retried and fetches the rest.</summary>
    private static void ThrowLinkLost(string what)
        => throw new TransientSyncException($"The link to the update mirror was lost during the {what}; the rest is fetched on the next run");

    /// <summary>
    /// Unpacks the bundled base level (EsetLevel/level.zip) into DailyRepo while that holds no
    /// update.ver yet, and deletes a level.zip left under the other Program Files root.
    /// </summary>
    private async Task UnpackLevelZip()
    {
        string? stray = BundledLevelZip.FindStray(_levelFolder);
        if (stray != null)
        {
            _fileHelper.Delete(stray);
            _logger.Information("Deleted the stray bundled level {File}", stray);
        }

        string level = Path.Combine(_levelFolder, "level.zip");
        if (!_fileHelper.Exists(level) || _fileHelper.Exists(Path.Combine(_dailyRepositoryFolder, "update.ver")))
            return;
        await ZipFile.ExtractToDirectoryAsync(level, _dailyRepositoryFolder, overwriteFiles: true);
        _logger.Information("Unpacked the bundled level into {Folder}", _dailyRepositoryFolder);
    }

    /// <summary>Deletes the set folders under <paramref name="root"/> holding an archive that cannot be read intact.</summary>
    private void PruneCorruptSetFolders(string root)
    {
        if (!_directoryHelper.Exists(root))
            return;
        foreach (string set in _directoryHelper.GetDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            string? corrupt = _directoryHelper.GetFiles(set, "*.zip", SearchOption.TopDirectoryOnly).FirstOrDefault(zip => CheckArchive(zip) != EntryCheck.Ok);
            if (corrupt == null)
                continue;
            _logger.Warning("Deleting update set {Folder}: its archive {Archive} is corrupt", set, Path.GetFileName(corrupt));
            _directoryHelper.Delete(set, true);
        }
    }

    /// <summary>Deletes downloads that were cut off (their .part files).</summary>
    private void PrunePendingParts()
    {
        foreach (string root in new[] { _tempFolder, _emailUpdateFolder, _dailyRepositoryFolder })
        {
            if (!_directoryHelper.Exists(root))
                continue;
            foreach (string part in _directoryHelper.GetFiles(root, "*.part", SearchOption.AllDirectories))
                _fileHelper.Delete(part);
        }
    }

    /// <summary>Staged set folders that earlier runs left unimported, oldest first.</summary>
    private List<string> LeftoverStagedSets()
        => _directoryHelper.GetDirectories(_emailUpdateFolder, "set-*", SearchOption.TopDirectoryOnly).Order(StringComparer.Ordinal).ToList();

    private string NewStagedSetFolder(int index)
    {
        string folder = Path.Combine(_emailUpdateFolder, $"set-{DateTime.UtcNow:yyyyMMddHHmmss}-{index:D4}");
        _directoryHelper.CreateDirectory(folder);
        return folder;
    }

    private Task<MailImport> SaveUpdateAttachments(IEnumerable<MimeEntity> attachments, string folder, string protocol, DateTimeOffset sent)
        => UpdateInformationFromEmail(sent, protocol, attachments, folder);

    private void DiscardEmptySetFolder(string folder)
    {
        if (_directoryHelper.Exists(folder))
            _directoryHelper.Delete(folder, true);
    }

    /// <summary>Imports the archives lying in <paramref name="folder"/> itself; with cleanup they are deleted once read.</summary>
    private async Task ImportOneFolder(string folder, bool cleanupAfterImport)
    {
        SetResult result = await ImportSet(folder);
        if (cleanupAfterImport && result is SetResult.Imported or SetResult.Unusable or SetResult.Incomplete)
        {
            foreach (string archive in _directoryHelper.GetFiles(folder, "*.zip", SearchOption.TopDirectoryOnly))
                _fileHelper.Delete(archive);
        }
    }

    /// <summary>Imports one staged set, then deletes its folder.</summary>
    private async Task ImportStagedSet(string folder)
    {
        await ImportSet(folder);
        DiscardEmptySetFolder(folder);
    }

    /// <summary>
    /// Unpacks the archives of a set into DailyRepo. A set is usable when every archive reads intact,
    /// and complete when one of them holds the update.ver that names its files.
    /// </summary>
    private async Task<SetResult> ImportSet(string folder)
    {
        string[] archives = _directoryHelper.Exists(folder) ? _directoryHelper.GetFiles(folder, "*.zip", SearchOption.TopDirectoryOnly) : [];
        SetResult result;
        if (archives.Length == 0)
            result = SetResult.NoSet;
        else if (archives.Any(archive => CheckArchive(archive) != EntryCheck.Ok))
            result = SetResult.Unusable;
        else if (!archives.Any(HoldsUpdateVer))
            result = SetResult.Incomplete;
        else
        {
            foreach (string archive in archives.Order(StringComparer.Ordinal))
                await ZipFile.ExtractToDirectoryAsync(archive, _dailyRepositoryFolder, overwriteFiles: true);
            result = SetResult.Imported;
        }

        _logger.Write(result == SetResult.Imported || result == SetResult.NoSet ? LogEventLevel.Information : LogEventLevel.Warning,
            "Update set {Folder}: {Result}", folder, result);
        return result;
    }

    private static bool HoldsUpdateVer(string archive)
    {
        using ZipArchive zip = ZipFile.OpenRead(archive);
        return zip.Entries.Any(entry => entry.FullName.Equals("update.ver", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reads every entry of a zip archive against its CRC-32.</summary>
    private static EntryCheck CheckArchive(string archive)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(archive);
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                Crc32 crc = new();
                using (Stream stream = entry.Open())
                    crc.Append(stream);
                if (crc.GetCurrentHashAsUInt32() != entry.Crc32)
                    return EntryCheck.ChecksumMismatch;
            }
            return EntryCheck.Ok;
        }
        catch (InvalidDataException)
        {
            return EntryCheck.ChecksumMismatch;
        }
        catch (IOException)
        {
            return EntryCheck.CouldNotCheck;
        }
    }

    private void SaveEmailList(string path, List<string> emailList)
        => _fileHelper.WriteAllText(path, string.Join(Environment.NewLine, emailList));

    /// <summary>The sender filter's entries (addresses or domains, split at commas, semicolons or blanks); empty accepts every sender.</summary>
    private static List<string> AcceptedSenders(string? senderFilter)
        => (senderFilter ?? string.Empty).Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.TrimStart('@').ToLowerInvariant()).Distinct().ToList();

    /// <summary>True when no sender is named, or the address or its domain is one of them.</summary>
    private static bool SenderMatches(string? address, List<string> acceptedSenders)
    {
        if (acceptedSenders.Count == 0)
            return true;
        if (string.IsNullOrEmpty(address))
            return false;
        string lower = address.ToLowerInvariant();
        return acceptedSenders.Any(sender => lower == sender || lower.EndsWith("@" + sender, StringComparison.Ordinal));
    }
}
