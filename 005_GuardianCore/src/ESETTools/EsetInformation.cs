using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Guardian.Core.Helpers;
using Guardian.Core.Models.Eset;
using Microsoft.Win32;

namespace Guardian.Core.ESETTools;

/// <summary>
/// Drives the endpoint-protection product installed on this Windows machine. Queries and actions go
/// through the product's RMM command-line tool (eRmm.exe, beside the product's kernel service ekrn.exe),
/// which answers each call with one JSON reply {id, result, error} on standard output. Log collection
/// runs the product's log collector. Without Windows, the product or its tool, a query returns null and
/// an action does nothing but log. RMM must be enabled in the product, or every reply carries an error.
/// The caller keeps <see cref="EsetFolderGate"/>; nothing here takes it.
/// </summary>
public class EsetInformation : IEsetInformation
{
    private const string KernelService = "ekrn";
    private const string RmmToolName = "eRmm.exe";
    private const string LogCollectorName = "ESETLogCollector.exe";

    /// <summary>The logs <see cref="RMMAllLogsResult"/> holds, one key each.</summary>
    private const string AllLogNames = "virlog,warnlog,sent,auditlog,epfwlog,urllog,devctrllog,hipslog";

    /// <summary>The product's services, with the name the dashboard shows for each.</summary>
    private static readonly (string Service, string Name)[] Components =
    [
        (KernelService, "ESET Security"),
        ("EraAgentSvc", "ESET Management Agent")
    ];

    private readonly string _logCollectorPath;
    private readonly Serilog.ILogger _logger;

    /// <param name="logCollectorPath">The log collector executable; by default ESETLogCollector.exe in the
    /// folder the service runs from (the collector does not come with the product).</param>
    public EsetInformation(string? logCollectorPath = null)
    {
        _logCollectorPath = logCollectorPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, LogCollectorName);
        _logger = Serilog.Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType!);
    }

    public Task<RMMStatusApplication?> GetApplicationInfoAsync() => QueryAsync<RMMStatusApplication>("get", "application-info");

    public Task<RMMStatusLicense?> GetLicenseInfoAsync() => QueryAsync<RMMStatusLicense>("get", "license-info");

    public Task<RMMStatusProtection?> GetStatusProtectionAsync() => QueryAsync<RMMStatusProtection>("get", "protection-status");

    public Task<RMMStatusActivation?> GetStatusActivationAsync() => QueryAsync<RMMStatusActivation>("get", "activation-status");

    public Task<RMMStatusUpdate?> GetUpdateStatusAsync() => QueryAsync<RMMStatusUpdate>("get", "update-status");

    public Task<RMMLogAll?> GetLogsAllAsync(string startDate = "") => QueryAsync<RMMLogAll>(LogsCall(AllLogNames, startDate));

    public Task<RMMLogWarn?> GetWarnLogsAsync(string startDate = "") => QueryAsync<RMMLogWarn>(LogsCall("warnlog", startDate));

    public Task<RMMLogDeviceController?> GetDeviceControlLogsAsync() => QueryAsync<RMMLogDeviceController>(LogsCall("devctrllog", ""));

    public Task<RMMLogScan?> GetScanLogsAsync() => QueryAsync<RMMLogScan>(LogsCall("scanlog", ""));

    /// <summary>An offline licence file.</summary>
    public Task AddLicenseAsync(string licensePath) => ActAsync("start", "activation", "--offline", licensePath);

    /// <summary>Starts a module update from the update source the product is set to.</summary>
    public Task UpdateUpdatesAsync() => ActAsync("start", "update");

    public Task StartScan() => ActAsync("start", "scan");

    /// <summary>Exports the product's configuration as XML to the given file.</summary>
    public Task GetEsetConfiguration(string saveEsetConfigurationPath) =>
        ActAsync("get", "configuration", "--file", saveEsetConfigurationPath, "--format", "xml");

    /// <summary>
    /// Imports the configuration file. A refused import returns its own reply (with the error); otherwise the
    /// activation status read afterwards.
    /// </summary>
    public async Task<RMMStatusActivation?> SetConfigurationAsync(string configFilePath)
    {
        var reply = await QueryAsync<RmmReply>("set", "configuration", "--file", configFilePath);
        if (reply?.Error != null)
        {
            _logger.Warning("The endpoint protection refused the configuration {File}: {Error}", configFilePath, reply.Error.text);
            return new RMMStatusActivation { id = reply.Id, error = reply.Error };
        }

        return await GetStatusActivationAsync();
    }

    /// <summary>
    /// The decoded policy (a configuration export) is imported like a configuration file, through a
    /// temporary file. Text that is not base64 throws <see cref="FormatException"/>.
    /// </summary>
    public async Task SetPolicies(string base64PolicyString)
    {
        var policy = Convert.FromBase64String(base64PolicyString);
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"policy-{Guid.NewGuid():N}.xml");
        await System.IO.File.WriteAllBytesAsync(file, policy);
        try
        {
            await ActAsync("set", "configuration", "--file", file);
        }
        finally
        {
            System.IO.File.Delete(file);
        }
    }

    /// <summary>Runs the log collector with the given command line and waits until it ends.</summary>
    public async Task ExecuteLogcollector(string arguments)
    {
        if (!OperatingSystem.IsWindows() || !System.IO.File.Exists(_logCollectorPath))
        {
            _logger.Warning("No log collector at {Path}; nothing collected", _logCollectorPath);
            return;
        }

        var (exitCode, _) = await RunAsync(new ProcessStartInfo(_logCollectorPath, arguments));
        if (exitCode != 0) _logger.Warning("The log collector ended with exit code {Code}", exitCode);
    }

    /// <summary>The product's kernel service is running.</summary>
    public bool CheckEkrnAvailability()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var service = new ServiceController(KernelService);
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            // The service is not installed.
            return false;
        }
    }

    /// <summary>Each of the product's services: installed, running, and the version of its executable.</summary>
    public List<EsetComponentInfo> GetInstalledComponents()
    {
        var components = new List<EsetComponentInfo>();
        foreach (var (serviceName, name) in Components)
        {
            var component = new EsetComponentInfo { Name = name };
            if (OperatingSystem.IsWindows())
            {
                using var service = ServiceController.GetServices().FirstOrDefault(s =>
                    string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
                component.Installed = service != null;
                component.Running = service?.Status == ServiceControllerStatus.Running;
                var executable = ServiceExecutable(serviceName);
                if (executable != null && System.IO.File.Exists(executable))
                    component.Version = FileVersionInfo.GetVersionInfo(executable).ProductVersion;
            }

            components.Add(component);
        }

        return components;
    }

    private static string[] LogsCall(string names, string startDate) =>
        string.IsNullOrWhiteSpace(startDate)
            ? ["get", "logs", "--name", names]
            : ["get", "logs", "--name", names, "--start-date", startDate];

    private async Task<T?> QueryAsync<T>(params string[] call) where T : class
    {
        var output = await RunRmmAsync(call);
        if (string.IsNullOrWhiteSpace(output)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(output, JsonDefaults.CaseInsensitive);
        }
        catch (JsonException e)
        {
            _logger.Warning("Unreadable reply of the endpoint protection to '{Call}': {Message}", string.Join(" ", call), e.Message);
            return null;
        }
    }

    /// <summary>An action's reply carries nothing but a possible error, which is logged.</summary>
    private async Task ActAsync(params string[] call)
    {
        var reply = await QueryAsync<RmmReply>(call);
        if (reply?.Error != null)
            _logger.Warning("The endpoint protection refused '{Call}': {Error}", string.Join(" ", call), reply.Error.text);
    }

    /// <summary>Any reply, read for its id and error only (an action's result differs per call).</summary>
    private sealed class RmmReply
    {
        public int Id { get; set; }
        public RMMApplicationStatusError? Error { get; set; }
    }

    /// <summary>The tool's standard output, or null when the tool is not there.</summary>
    private async Task<string?> RunRmmAsync(string[] call)
    {
        var kernel = ServiceExecutable(KernelService);
        var tool = kernel == null ? null : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(kernel)!, RmmToolName);
        if (tool == null || !System.IO.File.Exists(tool))
        {
            _logger.Debug("No endpoint protection RMM tool; '{Call}' not run", string.Join(" ", call));
            return null;
        }

        var start = new ProcessStartInfo(tool) { StandardOutputEncoding = Encoding.UTF8 };
        foreach (var argument in call) start.ArgumentList.Add(argument);
        var (_, output) = await RunAsync(start);
        return output;
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(ProcessStartInfo start)
    {
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        // Both pipes are drained together, so a full one cannot stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        await error;
        return (process.ExitCode, await output);
    }

    /// <summary>The executable a Windows service runs, from its ImagePath; null when there is none.</summary>
    private static string? ServiceExecutable(string serviceName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        var imagePath = (key?.GetValue("ImagePath") as string)?.Trim();
        if (string.IsNullOrEmpty(imagePath)) return null;

        imagePath = Environment.ExpandEnvironmentVariables(imagePath);
        // A quoted path ends at its closing quote; an unquoted one at ".exe" (arguments may follow).
        if (imagePath.StartsWith('"'))
        {
            var end = imagePath.IndexOf('"', 1);
            return end > 1 ? imagePath[1..end] : null;
        }

        var exe = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? imagePath[..(exe + 4)] : imagePath;
    }
}
