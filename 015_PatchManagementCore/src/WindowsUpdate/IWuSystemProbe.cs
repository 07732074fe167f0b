namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// What the Windows Update inventory reads from the host besides the registry: WMI, the Windows
/// Update agent, <c>reagentc</c>, file versions, volumes and services. Every member answers null
/// (or an empty list) when its source cannot be read, never a made-up value.
/// </summary>
public interface IWuSystemProbe
{
    /// <summary>The folder the agent runs from.</summary>
    string? AgentDirectory { get; }

    DateTimeOffset? LastBootTime();

    /// <summary>The output of <c>reagentc /info</c>, or null when it did not run cleanly.</summary>
    string? ReAgentInfo();

    WuHardwareIds? HardwareIds();

    /// <summary>x64, arm64 or x86.</summary>
    string? NativeArchitecture();

    long? SystemVolumeFreeBytes();

    long? AgentVolumeFreeBytes();

    string? AgentVersion();

    string? CoreDllFileVersion();

    string? TrayFileVersion();

    /// <summary>The hotfix ids Windows reports (<c>Win32_QuickFixEngineering</c>).</summary>
    IReadOnlyList<string> InstalledHotfixIds();

    /// <summary>The licence rows (<c>SoftwareLicensingProduct</c>) of the given activation ids.</summary>
    IReadOnlyList<WuLicenseRow> LicenseStatus(IReadOnlyList<string> activationIds);

    /// <summary>The Windows Update agent's own reboot-required flag; null when it cannot say.</summary>
    bool? WuaRebootRequired();

    /// <summary>True when the address belongs to one of this host's interfaces.</summary>
    bool IsLocalAddress(string address);

    string? ClrFileVersion();

    /// <summary>Defender's status (<c>MSFT_MpComputerStatus</c>), or null when it cannot be read.</summary>
    WuDefenderStatus? DefenderStatus();

    /// <summary>True running, false stopped, null when the service is unknown or unreadable.</summary>
    bool? ServiceRunning(string serviceName);

    /// <summary>The antivirus products the Security Center lists; null when it cannot be asked.</summary>
    IReadOnlyList<WuAvProductRow>? SecurityCenterAntivirus();

    string? MrtFileVersion();
}

/// <summary>The firmware's system UUID and serial number.</summary>
public sealed class WuHardwareIds
{
    public string? Uuid { get; init; }
    public string? BiosSerial { get; init; }
}

/// <summary>One licence row: the activation id and its <c>LicenseStatus</c> (1 = licensed).</summary>
public sealed class WuLicenseRow
{
    public string? Id { get; init; }
    public int? LicenseStatus { get; init; }
}

/// <summary>Defender's reported status, as raw as the source gives it.</summary>
public sealed class WuDefenderStatus
{
    public string? AmRunningMode { get; init; }
    public bool? AntivirusEnabled { get; init; }
    public string? AmProductVersion { get; init; }
    public string? AmEngineVersion { get; init; }
    public string? AntivirusSignatureVersion { get; init; }
    public DateTimeOffset? AntivirusSignatureLastUpdated { get; init; }
}

/// <summary>One Security Center antivirus product: its name and raw <c>productState</c>.</summary>
public sealed class WuAvProductRow
{
    public string? DisplayName { get; init; }
    public int? ProductState { get; init; }
}
