// Stands in for the endpoint-protection product on the machine (its RMM command-line tool, kernel
// service and log collector), which Guardian.Core.ESETTools.EsetInformation drives on Windows.
// Each answer is read from a JSON file in one folder, named after the RMM call (e.g.
// "update-status.json"); a missing file answers null, and the logs answer only the entries from the
// start date asked for. Each action it is driven to do is appended as one line
// "<action>\t<argument>" to "actions.log" in the same folder; the log collector's output is a copy
// of the folder's "logcollector.xml".
using System.Text.Json;
using System.Text.Json.Nodes;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers;
using Guardian.Core.Models.Eset;

namespace Guardian.Stubs;

public class EndpointProductStandIn : IEsetInformation
{
    public const string ActionsFile = "actions.log";

    private readonly string _folder;
    private readonly object _actionsLock = new();

    public EndpointProductStandIn(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    public Task<RMMStatusApplication?> GetApplicationInfoAsync() => Answer<RMMStatusApplication>("application-info");
    public Task<RMMStatusLicense?> GetLicenseInfoAsync() => Answer<RMMStatusLicense>("license-info");
    public Task<RMMStatusProtection?> GetStatusProtectionAsync() => Answer<RMMStatusProtection>("protection-status");
    public Task<RMMStatusActivation?> GetStatusActivationAsync() => Answer<RMMStatusActivation>("activation-status");
    public Task<RMMStatusUpdate?> GetUpdateStatusAsync() => Answer<RMMStatusUpdate>("update-status");

    public Task<RMMLogAll?> GetLogsAllAsync(string startDate = "") => Task.FromResult(Logs<RMMLogAll>("logs", startDate));
    public Task<RMMLogWarn?> GetWarnLogsAsync(string startDate = "") => Task.FromResult(Logs<RMMLogWarn>("logs-warnlog", startDate));
    public Task<RMMLogDeviceController?> GetDeviceControlLogsAsync() => Answer<RMMLogDeviceController>("logs-devctrllog");
    public Task<RMMLogScan?> GetScanLogsAsync() => Answer<RMMLogScan>("logs-scanlog");

    /// <summary>"kernel-running.json" holding true; false when it is missing.</summary>
    public bool CheckEkrnAvailability() => Read<bool?>("kernel-running") ?? false;

    /// <summary>"components.json"; an empty list when it is missing.</summary>
    public List<EsetComponentInfo> GetInstalledComponents() => Read<List<EsetComponentInfo>>("components") ?? [];

    public Task AddLicenseAsync(string licensePath) => Record("license-add", licensePath);
    public Task UpdateUpdatesAsync() => Record("update", "");
    public Task StartScan() => Record("scan", "");
    public Task SetPolicies(string base64PolicyString) => Record("policies", base64PolicyString);

    /// <summary>
    /// Like the collector, writes its output to the file its command line ends with (quoted):
    /// a copy of "logcollector.xml" of the folder, when there is one.
    /// </summary>
    public async Task ExecuteLogcollector(string arguments)
    {
        await Record("logcollector", arguments);
        var collected = Path.Combine(_folder, "logcollector.xml");
        var command = arguments.TrimEnd();
        var quote = command.Length > 1 && command.EndsWith('"') ? command.LastIndexOf('"', command.Length - 2) : -1;
        if (quote >= 0 && File.Exists(collected)) File.Copy(collected, command[(quote + 1)..^1], true);
    }

    /// <summary>Like the product, answers with the activation status after the change.</summary>
    public async Task<RMMStatusActivation?> SetConfigurationAsync(string configFilePath)
    {
        await Record("configuration-set", configFilePath);
        return await GetStatusActivationAsync();
    }

    /// <summary>Copies "configuration.xml" of the folder, when there is one, to the path asked for.</summary>
    public async Task GetEsetConfiguration(string saveEsetConfigurationPath)
    {
        await Record("configuration-get", saveEsetConfigurationPath);
        var configuration = Path.Combine(_folder, "configuration.xml");
        if (File.Exists(configuration)) File.Copy(configuration, saveEsetConfigurationPath, true);
    }

    private Task<T?> Answer<T>(string call) where T : class => Task.FromResult(Read<T>(call));

    /// <summary>
    /// Like the product, only the entries of each log timed at or after <paramref name="startDate"/>
    /// (local time in the RMM format); every entry when it is empty.
    /// </summary>
    private T? Logs<T>(string call, string startDate)
    {
        var file = Path.Combine(_folder, call + ".json");
        if (!File.Exists(file)) return default;
        var answer = JsonNode.Parse(File.ReadAllText(file), new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        if (RmmTime.Parse(startDate, TimeZoneInfo.Local) is { } from && answer?["result"] is JsonObject result)
            foreach (var entries in result.Select(log => log.Value?["logs"]).OfType<JsonArray>())
                foreach (var early in entries.Where(entry => !(RmmTime.Parse((string?)entry?["Time"], TimeZoneInfo.Local) >= from)).ToList())
                    entries.Remove(early);
        return answer.Deserialize<T>(JsonDefaults.CaseInsensitive);
    }

    private T? Read<T>(string call)
    {
        var file = Path.Combine(_folder, call + ".json");
        return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), JsonDefaults.CaseInsensitive) : default;
    }

    private Task Record(string action, string argument)
    {
        lock (_actionsLock)
            File.AppendAllText(Path.Combine(_folder, ActionsFile), $"{action}\t{argument}{Environment.NewLine}");
        return Task.CompletedTask;
    }
}
