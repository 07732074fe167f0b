// Stands in for the Windows Update host off Windows (011 WindowsWuSystemProbe: WMI, the Windows Update
// agent, reagentc, file versions, volumes, services, network interfaces; WindowsWuServicing: DISM). It
// reports the host state given in <store>/wu-host.json, read on every call (camelCase members: lastBoot,
// reAgentInfo, uuid, biosSerial, arch, systemFreeBytes, agentVolumeFreeBytes, trayVersion, clrVersion,
// mrtVersion, hotfixes, licenses, wuaRebootRequired, localAddresses, defender, services, antivirus,
// servicingBusy, exitCodes; a member left out is a source that does not answer), and records each
// servicing run it is asked for as a line of <store>/wu-actions.log, ending it with the exit code the
// state gives that tool (exitCodes, e.g. {"dism": 3010}; 0 when none).
using System.Text.Json;
using Patch.Management.Client.WindowsUpdate;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Json;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.Stubs;

public sealed class WuHostStandIn(string store) : IWuSystemProbe, IWuServicing
{
    private static readonly object Log = new();

    public string StateFile => Path.Combine(store, "wu-host.json");

    public string ActionsLog => Path.Combine(store, "wu-actions.log");

    public string? AgentDirectory => AppContext.BaseDirectory;

    public DateTimeOffset? LastBootTime() => State().LastBoot;

    public string? ReAgentInfo() => State().ReAgentInfo;

    public WuHardwareIds? HardwareIds() => State() is { Uuid: null, BiosSerial: null } ? null : new WuHardwareIds { Uuid = State().Uuid, BiosSerial = State().BiosSerial };

    public string? NativeArchitecture() => State().Arch;

    public long? SystemVolumeFreeBytes() => State().SystemFreeBytes;

    public long? AgentVolumeFreeBytes() => State().AgentVolumeFreeBytes;

    public string? AgentVersion() => typeof(WuAgent).Assembly.GetName().Version?.ToString();

    public string? CoreDllFileVersion() => typeof(WuHostInventory).Assembly.GetName().Version?.ToString();

    public string? TrayFileVersion() => State().TrayVersion;

    public IReadOnlyList<string> InstalledHotfixIds() => State().Hotfixes ?? [];

    public IReadOnlyList<WuLicenseRow> LicenseStatus(IReadOnlyList<string> activationIds) =>
        (State().Licenses ?? []).Where(l => activationIds.Contains(l.Id, StringComparer.OrdinalIgnoreCase)).ToList();

    public bool? WuaRebootRequired() => State().WuaRebootRequired;

    public bool IsLocalAddress(string address) => (State().LocalAddresses ?? []).Contains(address);

    public string? ClrFileVersion() => State().ClrVersion;

    public WuDefenderStatus? DefenderStatus() => State().Defender;

    public bool? ServiceRunning(string serviceName) => State().Services?.TryGetValue(serviceName, out var running) == true ? running : null;

    public IReadOnlyList<WuAvProductRow>? SecurityCenterAntivirus() => State().Antivirus;

    public string? MrtFileVersion() => State().MrtVersion;

    public Task<ProcessOutcome> RunAsync(string tool, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct)
    {
        Record(ActionsLog, tool + " " + string.Join(" ", arguments));
        return Task.FromResult(new ProcessOutcome { ExitCode = State().ExitCodes?.GetValueOrDefault(tool) ?? 0 });
    }

    public bool Busy() => State().ServicingBusy;

    /// <summary>Adds a line to the actions log: a servicing run, or the reboot stand-in's restart.</summary>
    internal static void Record(string log, string line)
    {
        lock (Log)
            File.AppendAllText(log, line + "\n");
    }

    private HostState State() =>
        File.Exists(StateFile) ? JsonSerializer.Deserialize<HostState>(File.ReadAllText(StateFile), JsonOptions.Default) ?? new() : new();

    private sealed class HostState
    {
        public DateTimeOffset? LastBoot { get; set; }
        public string? ReAgentInfo { get; set; }
        public string? Uuid { get; set; }
        public string? BiosSerial { get; set; }
        public string? Arch { get; set; }
        public long? SystemFreeBytes { get; set; }
        public long? AgentVolumeFreeBytes { get; set; }
        public string? TrayVersion { get; set; }
        public string? ClrVersion { get; set; }
        public string? MrtVersion { get; set; }
        public List<string>? Hotfixes { get; set; }
        public List<WuLicenseRow>? Licenses { get; set; }
        public bool? WuaRebootRequired { get; set; }
        public List<string>? LocalAddresses { get; set; }
        public WuDefenderStatus? Defender { get; set; }
        public Dictionary<string, bool>? Services { get; set; }
        public List<WuAvProductRow>? Antivirus { get; set; }
        public bool ServicingBusy { get; set; }
        public Dictionary<string, int>? ExitCodes { get; set; }
    }
}
