using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// One host's Windows Update state as the client posts it to the PM server (<c>/Wu/Inventory</c>).
/// The server keeps it verbatim as JSON per host and reads single members back by these names
/// (<c>current_build</c>, <c>ubr</c>, <c>installation_type</c>, <c>esu.licensed</c>, …).
/// </summary>
public sealed class WuHostInventory
{
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("observed_at")] public DateTimeOffset ObservedAt { get; set; }

    [JsonPropertyName("current_build")] public int? CurrentBuild { get; set; }
    [JsonPropertyName("ubr")] public int? Ubr { get; set; }
    [JsonPropertyName("display_version")] public string? DisplayVersion { get; set; }
    [JsonPropertyName("edition_id")] public string? EditionId { get; set; }
    [JsonPropertyName("installation_type_raw")] public string? InstallationTypeRaw { get; set; }
    /// <summary>"Client", "Server" or the raw value when it is neither.</summary>
    [JsonPropertyName("installation_type")] public string? InstallationType { get; set; }
    [JsonPropertyName("product_name")] public string? ProductName { get; set; }
    [JsonPropertyName("arch")] public string? Arch { get; set; }
    [JsonPropertyName("last_boot_at")] public DateTimeOffset? LastBootAt { get; set; }
    [JsonPropertyName("boot_id")] public int? BootId { get; set; }

    /// <summary>Installed hotfix ids, only those under the KB prefixes the server asked for.</summary>
    [JsonPropertyName("hotfixes")] public List<string> Hotfixes { get; set; } = [];
    [JsonPropertyName("cbs_packages")] public List<WuCbsPackage> CbsPackages { get; set; } = [];
    [JsonPropertyName("ssu_version")] public string? SsuVersion { get; set; }
    [JsonPropertyName("netfx4_release")] public int? Netfx4Release { get; set; }
    [JsonPropertyName("netfx35_state")] public string? Netfx35State { get; set; }
    /// <summary>Null when the server sent no ESU activation ids.</summary>
    [JsonPropertyName("esu")] public WuEsuStatus? Esu { get; set; }
    [JsonPropertyName("ot_hints")] public List<WuOtHint> OtHints { get; set; } = [];
    /// <summary>"pm_server" on the host that runs the PM server, else "client".</summary>
    [JsonPropertyName("wu_role")] public string? WuRole { get; set; }
    [JsonPropertyName("hw_fingerprint")] public string? HwFingerprint { get; set; }

    [JsonPropertyName("secure_boot")] public bool? SecureBoot { get; set; }
    [JsonPropertyName("ca2023_status")] public string? Ca2023Status { get; set; }
    [JsonPropertyName("available_updates")] public int? AvailableUpdates { get; set; }
    [JsonPropertyName("winre")] public WuWinRe? WinRe { get; set; }
    [JsonPropertyName("ui_languages")] public List<string> UiLanguages { get; set; } = [];
    [JsonPropertyName("lp_fod_count")] public int? LpFodCount { get; set; }
    [JsonPropertyName("system_free_bytes")] public long? SystemFreeBytes { get; set; }
    [JsonPropertyName("agent_volume_free_bytes")] public long? AgentVolumeFreeBytes { get; set; }
    [JsonPropertyName("bytes_needed")] public long? BytesNeeded { get; set; }

    [JsonPropertyName("agent_version")] public string? AgentVersion { get; set; }
    [JsonPropertyName("agent_capabilities")] public string? AgentCapabilities { get; set; }
    [JsonPropertyName("core_dll_version")] public string? CoreDllVersion { get; set; }
    [JsonPropertyName("tray_version")] public string? TrayVersion { get; set; }

    [JsonPropertyName("wu")] public WuAgentState? Wu { get; set; }
    [JsonPropertyName("update_lists")] public WuUpdateLists? UpdateLists { get; set; }
    [JsonPropertyName("wu_managed_by")] public string? WuManagedBy { get; set; }
    [JsonPropertyName("native_wu")] public WuNativeSettings? NativeWu { get; set; }

    [JsonPropertyName("pending_sources")] public List<WuPendingSource> PendingSources { get; set; } = [];
    /// <summary>True only while a hard source (CBS, WU, WUA) asks for a restart.</summary>
    [JsonPropertyName("pending_reboot")] public bool PendingReboot { get; set; }
    [JsonPropertyName("pending_reboot_since")] public DateTimeOffset? PendingRebootSince { get; set; }
}

/// <summary>One tracked CBS package and its raw <c>CurrentState</c>.</summary>
public sealed class WuCbsPackage
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("state")] public int? State { get; set; }
}

/// <summary>The legacy ESU licence: the highest licensed year, or the status of the highest year asked.</summary>
public sealed class WuEsuStatus
{
    [JsonPropertyName("licensed")] public bool Licensed { get; set; }
    [JsonPropertyName("year")] public int? Year { get; set; }
    [JsonPropertyName("license_status")] public int? LicenseStatus { get; set; }
}

/// <summary>A sign that another team's software runs the host (custom shell, auto logon, a vendor's product).</summary>
public sealed class WuOtHint
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("match")] public string? Match { get; set; }
}

/// <summary>The recovery environment as <c>reagentc /info</c> reports it; null values are unknown.</summary>
public sealed class WuWinRe
{
    [JsonPropertyName("enabled")] public bool? Enabled { get; set; }
    [JsonPropertyName("location")] public string? Location { get; set; }
}

/// <summary>One source that asks for a restart, "hard" or "soft", with the time it was first seen.</summary>
public sealed class WuPendingSource
{
    [JsonPropertyName("source")] public string Source { get; set; } = string.Empty;
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("first_seen")] public DateTimeOffset FirstSeen { get; set; }
}

/// <summary>The raw Windows Update policy values (WSUS redirection, automatic updates, delivery optimization).</summary>
public sealed class WuNativeSettings
{
    [JsonPropertyName("wu_server_host")] public string? WuServerHost { get; set; }
    [JsonPropertyName("use_wu_server")] public int? UseWuServer { get; set; }
    [JsonPropertyName("do_not_connect_to_windows_update_internet_locations")] public int? DoNotConnectToWindowsUpdateInternetLocations { get; set; }
    [JsonPropertyName("no_auto_update")] public int? NoAutoUpdate { get; set; }
    [JsonPropertyName("do_download_mode")] public int? DoDownloadMode { get; set; }
    [JsonPropertyName("mdm_update_policy")] public bool MdmUpdatePolicy { get; set; }
    [JsonPropertyName("wuauserv_start")] public int? WuauservStart { get; set; }
}

/// <summary>The agent's own install state: the phase, its counters and the health of its outbox.</summary>
public sealed class WuAgentState
{
    [JsonPropertyName("phase")] public string Phase { get; set; } = "idle";
    [JsonPropertyName("phase_entered_at")] public DateTimeOffset? PhaseEnteredAt { get; set; }
    [JsonPropertyName("release_id")] public long? ReleaseId { get; set; }
    [JsonPropertyName("attempts")] public int Attempts { get; set; }
    [JsonPropertyName("busy_retries")] public int BusyRetries { get; set; }
    [JsonPropertyName("deferrals_used")] public int DeferralsUsed { get; set; }
    [JsonPropertyName("retry_generation")] public int RetryGeneration { get; set; }
    [JsonPropertyName("outbox_depth")] public int OutboxDepth { get; set; }
    [JsonPropertyName("dropped_events")] public int DroppedEvents { get; set; }
    [JsonPropertyName("suppressed_reason")] public string? SuppressedReason { get; set; }
    [JsonPropertyName("agent_integrity")] public string? AgentIntegrity { get; set; }
}
