using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Guardian.Core.ESETTools;
using Guardian.Core.Models.Eset;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Models.Eset;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Mapping;
using Guardian.Server.Service.Models.Gui;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Quartz;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;
using SettingsUpdate = Guardian.EfCore.Models.Settings.UpdateSettings;

namespace Guardian.Server.Service.Caching;

/// <summary>
/// The console's dashboard snapshot. Its three parts (the endpoint product's state, the
/// database's counts, the detections of the last 30 days) each refresh on their own; the
/// snapshot's Version is a hash of its content, so it changes exactly when something shown does.
/// </summary>
public sealed class GuiSnapshotCache
{
    public const int DetectionDays = 30;

    private readonly IEsetInformation _eset;
    private readonly IClientInfoRepository _clients;
    private readonly IServerSettingsRepository _settings;
    private readonly IServerLogRepository _logs;
    private readonly IAcknowledgementRepository _acknowledgements;
    private readonly IEsetManifestRepository _manifest;
    private readonly IWritableOptions<CredentialOptions> _credentials;
    private readonly ISchedulerFactory _schedulers;
    private readonly IEsetUpdateProcessor _updates;

    private readonly RefreshingValue<GuiEndpointState> _endpoint;
    private readonly RefreshingValue<GuiDatabaseState> _database;
    private readonly RefreshingValue<GuiDetectionState> _detections;

    public GuiSnapshotCache(IEsetInformation eset, IClientInfoRepository clients, IServerSettingsRepository settings,
        IServerLogRepository logs, IAcknowledgementRepository acknowledgements, IEsetManifestRepository manifest,
        IWritableOptions<CredentialOptions> credentials, ISchedulerFactory schedulers, IEsetUpdateProcessor updates)
    {
        _eset = eset;
        _clients = clients;
        _settings = settings;
        _logs = logs;
        _acknowledgements = acknowledgements;
        _manifest = manifest;
        _credentials = credentials;
        _schedulers = schedulers;
        _updates = updates;
        _endpoint = Part("endpoint", BuildEndpointAsync);
        _database = Part("database", BuildDatabaseAsync);
        _detections = Part("detections", BuildDetectionsAsync);
    }

    private static RefreshingValue<T> Part<T>(string name, Func<Task<T>> build) where T : class
        => new(name, build, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(60), TimeSpan.FromMinutes(2), () => DateTime.UtcNow);

    public async Task<GuiSnapshot> GetAsync(CancellationToken cancellationToken)
    {
        Task<GuiEndpointState> endpointTask = _endpoint.GetAsync(cancellationToken);
        Task<GuiDatabaseState> databaseTask = _database.GetAsync(cancellationToken);
        Task<GuiDetectionState> detectionsTask = _detections.GetAsync(cancellationToken);
        await Task.WhenAll(endpointTask, databaseTask, detectionsTask);
        GuiEndpointState endpoint = endpointTask.Result;
        GuiDatabaseState database = databaseTask.Result;
        GuiDetectionState detections = detectionsTask.Result;

        GuiSnapshot snapshot = new()
        {
            Protection = endpoint.Protection,
            Engine = endpoint.Engine,
            Activation = endpoint.Activation,
            License = endpoint.License,
            Components = endpoint.Components,
            Modules = endpoint.Modules,
            UpdateMethod = endpoint.UpdateMethod,
            UpdateMethodFromPortal = endpoint.UpdateMethodFromPortal,
            Computers = database.Computers,
            UnknownDevices = database.UnknownDevices,
            LastUpdateUtc = database.LastUpdateUtc,
            NextUpdateUtc = database.NextUpdateUtc,
            Detections30d = detections.Detections30d,
            Overall = GuiStatus.Worst(
                endpoint.ProtectionInstalled ? Status(endpoint.Protection?.Status) : GuiStatus.Err,
                endpoint.Activation?.Activated == false ? GuiStatus.Err : GuiStatus.Ok,
                endpoint.EngineUpToDate == false ? GuiStatus.Warn : GuiStatus.Ok,
                endpoint.RmmEnabled ? GuiStatus.Ok : GuiStatus.Warn,
                database.Computers.Total > database.Computers.Protected ? GuiStatus.Warn : GuiStatus.Ok),
        };
        snapshot.Version = Hash(JsonSerializer.SerializeToUtf8Bytes(snapshot, GuiJsonContext.Default.GuiSnapshot));
        snapshot.GeneratedAt = DateTime.UtcNow;
        return snapshot;
    }

    /// <summary>The detections counted per host, for the computers list.</summary>
    public async Task<IReadOnlyDictionary<string, DetectionLogCounts>> GetDetectionsByHostAsync(CancellationToken cancellationToken)
        => (await _detections.GetAsync(cancellationToken)).DetectionsByHost;

    /// <summary>The endpoint product's part alone, for the tray's notices.</summary>
    public Task<GuiEndpointState> GetEndpointAsync(CancellationToken cancellationToken) => _endpoint.GetAsync(cancellationToken);

    /// <summary>Drops every part, so the next read builds them anew.</summary>
    public void Invalidate()
    {
        _endpoint.Invalidate();
        _database.Invalidate();
        _detections.Invalidate();
    }

    /// <summary>The endpoint product's answers to the RMM calls, and the licence and update method.</summary>
    private async Task<GuiEndpointState> BuildEndpointAsync()
    {
        RMMStatusApplication? application = await _eset.GetApplicationInfoAsync();
        RMMStatusProtection? protection = await _eset.GetStatusProtectionAsync();
        RMMStatusActivation? activation = await _eset.GetStatusActivationAsync();
        RMMStatusLicense? license = await _eset.GetLicenseInfoAsync();
        CredentialOptions credentials = _credentials.Value;

        RMMApplicationModule? scanner = application?.Result?.Modules?.FirstOrDefault(m => m.Id == "SCANNER32");
        DateTime? engineDate = DateTime.TryParse(scanner?.Date, out DateTime date) ? date : null;
        int? ageDays = engineDate is { } d ? (int)(DateTime.UtcNow.Date - d.Date).TotalDays : null;
        long? latest = _manifest.GetLatestVersionNumber();
        string? installedDate = engineDate?.ToString("yyyyMMdd");
        EsetActivationState state = ActivationState(activation?.result?.status);

        SettingsUpdate? emailMethod = credentials?.AntiVirusUpdateEmailSettings?.UpdateMethodType is { } m && m != 0 ? m : null;
        SettingsUpdate method = emailMethod ?? (await _settings.GetSettings()).UpdateSetting;

        return new GuiEndpointState
        {
            ProtectionInstalled = application?.Result != null,
            RmmEnabled = application != null && application.Error == null,
            Protection = new GuiProtection
            {
                Status = Status(protection?.Result?.Status),
                Description = VendorText.Strip(protection?.Result?.Description ?? protection?.Error?.text),
                Statuses = protection?.Result?.Statuses?.Select(s => new GuiProtectionStatus
                {
                    Id = s.Id,
                    Status = Status(s.Status),
                    Description = VendorText.Strip(s.Description),
                }).ToList() ?? [],
            },
            Engine = new GuiEngine
            {
                Installed = scanner?.Version,
                InstalledDate = installedDate,
                Latest = latest?.ToString(),
                AgeDays = ageDays,
            },
            EngineUpToDate = latest is null || installedDate is null ? null : string.CompareOrdinal(installedDate, latest.ToString()) >= 0,
            Activation = new GuiActivation
            {
                Activated = state switch { EsetActivationState.Activated => true, EsetActivationState.Unknown => null, _ => false },
                Text = VendorText.Strip(activation?.result?.status ?? activation?.error?.text),
            },
            License = new GuiLicense
            {
                Tier = credentials?.LicenseType?.ToString(),
                ValidUntil = credentials?.ExpireDate ?? license?.Result?.ExpirationDate,
            },
            LicenseFileMissing = license?.Result is null || !license.Result.HasActiveLicense(),
            UpdateMethod = method.ToString(),
            UpdateMethodFromPortal = emailMethod is null,
            Components = _eset.GetInstalledComponents()
                .Select(c => new GuiComponent { Name = VendorText.Strip(c.Name), Installed = c.Installed, Running = c.Running, Version = c.Version })
                .ToList(),
            Modules = application?.Result?.Modules?
                .Select(module => new GuiModule { Name = module.Id, Version = module.Version, Date = module.Date })
                .ToList() ?? [],
        };
    }

    /// <summary>The managed computers (protected: their status rule says ok), unknown devices and the update task's times.</summary>
    private async Task<GuiDatabaseState> BuildDatabaseAsync()
    {
        List<ClientInfo> installed = await _clients.GetClientInfosByType(ClientType.Installed);
        SettingsUpdate updateSetting = (await _settings.GetSettings()).UpdateSetting;
        DateTime now = DateTime.UtcNow;

        IScheduler scheduler = await _schedulers.GetScheduler();
        ITrigger? trigger = TaskTriggerKeys.For(TaskEnum.EsetUpdate) is { } key ? await scheduler.GetTrigger(key) : null;

        return new GuiDatabaseState
        {
            Computers = new GuiComputerCounts
            {
                Total = installed.Count,
                Protected = installed.Count(c => GuiComputerStatus.Evaluate(c, updateSetting, now).Status == GuiStatus.Ok),
            },
            UnknownDevices = await _clients.CountUnknownDevices(),
            LastUpdateUtc = _updates.GetTaskInformation().LastFinished?.UtcDateTime,
            NextUpdateUtc = trigger?.GetNextFireTimeUtc()?.UtcDateTime,
        };
    }

    /// <summary>
    /// Detection logs saved in the last 30 days: viruses are threats, URL logs web finds, device
    /// control logs devices, firewall logs other; Unacknowledged counts those no acknowledgement covers.
    /// </summary>
    private async Task<GuiDetectionState> BuildDetectionsAsync()
    {
        DateTime since = DateTime.UtcNow.AddDays(-DetectionDays);
        Dictionary<string, DetectionLogCounts> byHost = await _logs.CountDetectionLogsByHostnameSince(since);
        DetectionLogCounts acknowledged = await _acknowledgements.CountAcknowledgedDetectionLogsSince(since);

        int threats = byHost.Values.Sum(c => c.Virus);
        int web = byHost.Values.Sum(c => c.Url);
        int device = byHost.Values.Sum(c => c.DevCtrl);
        int other = byHost.Values.Sum(c => c.Epfw);
        return new GuiDetectionState
        {
            Detections30d = new GuiDetectionCounts
            {
                Total = threats + web + device,
                Threats = threats,
                Web = web,
                Device = device,
                Other = other,
                Unacknowledged = Math.Max(0, threats + web + device + other
                    - acknowledged.Virus - acknowledged.Url - acknowledged.DevCtrl - acknowledged.Epfw),
            },
            DetectionsByHost = byHost,
        };
    }

    /// <summary>The product's status words in the console's ok / warn / err vocabulary; unknown ones pass as they are.</summary>
    internal static string? Status(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "ok" or "green" or "good" or "secure" => GuiStatus.Ok,
        "warn" or "warning" or "yellow" or "attention" => GuiStatus.Warn,
        "err" or "error" or "red" or "critical" or "fail" or "failed" => GuiStatus.Err,
        _ => value,
    };

    /// <summary>"activated", "not activated", "license expired" (any case, spaces or underscores) in the product's state names.</summary>
    private static EsetActivationState ActivationState(string? status)
        => Enum.TryParse(status?.Replace(" ", "").Replace("_", ""), ignoreCase: true, out EsetActivationState state)
           && Enum.IsDefined(state) ? state : EsetActivationState.Unknown;

    private static string Hash(byte[] content) => Convert.ToHexString(SHA256.HashData(content))[..16].ToLowerInvariant();
}
