using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Microsoft.Extensions.Options;
using Patch.Management.Core.Models;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// What the inventory reads from Windows besides the registry: WMI (boot time, hardware ids, hotfixes,
/// licences, Defender, the Security Center), the Windows Update agent, <c>reagentc /info</c>, file
/// versions, volumes, services and network interfaces. A source that does not answer gives null.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsWuSystemProbe(IOptions<AppSettings> settings) : IWuSystemProbe
{
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromMinutes(1);

    public string? AgentDirectory => AppContext.BaseDirectory;

    public DateTimeOffset? LastBootTime() =>
        Query(@"root\cimv2", "SELECT LastBootUpTime FROM Win32_OperatingSystem", r => Time(r["LastBootUpTime"]))?.FirstOrDefault();

    public string? ReAgentInfo() =>
        WuReAgentInfo.Output(WindowsWuServicing.Run(Path.Combine(Environment.SystemDirectory, "reagentc.exe"), ["/info"], ToolTimeout, CancellationToken.None)
            .GetAwaiter().GetResult());

    public WuHardwareIds? HardwareIds()
    {
        var uuid = Query(@"root\cimv2", "SELECT UUID FROM Win32_ComputerSystemProduct", r => r["UUID"] as string)?.FirstOrDefault();
        var serial = Query(@"root\cimv2", "SELECT SerialNumber FROM Win32_BIOS", r => r["SerialNumber"] as string)?.FirstOrDefault();
        return uuid is null && serial is null ? null : new WuHardwareIds { Uuid = uuid, BiosSerial = serial };
    }

    public string? NativeArchitecture() => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        Architecture.X86 => "x86",
        _ => null,
    };

    public long? SystemVolumeFreeBytes() => FreeBytes(Environment.SystemDirectory);

    public long? AgentVolumeFreeBytes() => FreeBytes(AppContext.BaseDirectory);

    public string? AgentVersion() => typeof(WindowsWuSystemProbe).Assembly.GetName().Version?.ToString();

    public string? CoreDllFileVersion() => FileVersion(typeof(WuHostInventory).Assembly.Location);

    public string? TrayFileVersion() =>
        settings.Value.ClientSettings?.ClientSystemTrayExe is { Length: > 0 } tray ? FileVersion(Path.Combine(AppContext.BaseDirectory, tray)) : null;

    public IReadOnlyList<string> InstalledHotfixIds() =>
        Query(@"root\cimv2", "SELECT HotFixID FROM Win32_QuickFixEngineering", r => r["HotFixID"] as string)?
            .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id!).ToList() ?? [];

    public IReadOnlyList<WuLicenseRow> LicenseStatus(IReadOnlyList<string> activationIds) =>
        activationIds.Where(id => Guid.TryParse(id, out _))
            .SelectMany(id => Query(@"root\cimv2", $"SELECT ID, LicenseStatus FROM SoftwareLicensingProduct WHERE ID='{Guid.Parse(id):D}'",
                r => new WuLicenseRow { Id = r["ID"] as string, LicenseStatus = r["LicenseStatus"] is { } s ? Convert.ToInt32(s) : null }) ?? [])
            .ToList();

    public bool? WuaRebootRequired()
    {
        try
        {
            var type = Type.GetTypeFromProgID("Microsoft.Update.SystemInfo");
            if (type is null) return null;
            dynamic info = Activator.CreateInstance(type)!;
            try
            {
                return (bool)info.RebootRequired;
            }
            finally
            {
                Marshal.FinalReleaseComObject(info);
            }
        }
        catch (Exception)
        {
            // COM, binding and access faults alike: the agent cannot say.
            return null;
        }
    }

    public bool IsLocalAddress(string address) =>
        IPAddress.TryParse(address, out var ip)
        && (IPAddress.IsLoopback(ip) || NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(i => i.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(ip)));

    public string? ClrFileVersion() => FileVersion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET",
        Environment.Is64BitOperatingSystem ? "Framework64" : "Framework", "v4.0.30319", "clr.dll"));

    public WuDefenderStatus? DefenderStatus() =>
        Query(@"root\Microsoft\Windows\Defender", "SELECT * FROM MSFT_MpComputerStatus", r => new WuDefenderStatus
        {
            AmRunningMode = r["AMRunningMode"] as string,
            AntivirusEnabled = r["AntivirusEnabled"] as bool?,
            AmProductVersion = r["AMProductVersion"] as string,
            AmEngineVersion = r["AMEngineVersion"] as string,
            AntivirusSignatureVersion = r["AntivirusSignatureVersion"] as string,
            AntivirusSignatureLastUpdated = Time(r["AntivirusSignatureLastUpdated"]),
        })?.FirstOrDefault();

    public bool? ServiceRunning(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    public IReadOnlyList<WuAvProductRow>? SecurityCenterAntivirus() =>
        Query(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct", r => new WuAvProductRow
        {
            DisplayName = r["displayName"] as string,
            ProductState = r["productState"] is { } state ? Convert.ToInt32(state) : null,
        });

    public string? MrtFileVersion() => FileVersion(Path.Combine(Environment.SystemDirectory, "MRT.exe"));

    /// <summary>The rows of a WMI query; null when the namespace or class cannot be asked.</summary>
    private static List<T>? Query<T>(string scope, string query, Func<ManagementBaseObject, T> read)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, query);
            using var results = searcher.Get();
            var rows = new List<T>();
            foreach (var item in results)
                using (item)
                    rows.Add(read(item));
            return rows;
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static DateTimeOffset? Time(object? dmtf) =>
        dmtf is string text && text.Length > 0 ? new DateTimeOffset(ManagementDateTimeConverter.ToDateTime(text)).ToUniversalTime() : null;

    private static long? FreeBytes(string path)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? FileVersion(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var info = FileVersionInfo.GetVersionInfo(path);
        return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
    }
}
