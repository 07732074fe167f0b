using System.Linq;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Pulls the client's live Windows Update state into a <see cref="WuHostInventory"/> for a
/// lan-inventory-v1 POST. Registry keys and value names follow the Rust legacy agent's
/// windows_update.rs (the source of truth) and the proven PS1 scan: these are standardized Windows
/// interfaces, so a wrong key is a wrong reading, not a missing permission.
/// </summary>
public sealed class WuInventoryCollector(IRegistryHelper registry, IWuSystemProbe probe, ICapabilityProvider capabilities, TimeProvider time, WuInstallStateStore? install = null, WuEventOutbox? outbox = null, WuRebootStateStore? reboot = null, WuNativeWuBackupStore? nativeBackup = null, WuAgentSelfCheck? selfCheck = null
)
{
	#region Registry paths

	internal const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
	internal const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
	internal const string PrefetchParametersKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters";
	internal const string SessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";
	internal const string CbsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing";
	internal const string CbsPackagesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages";
	internal const string CbsRebootPendingKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
	internal const string WuRebootRequiredKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
	internal const string UpdatesKey = @"SOFTWARE\Microsoft\Updates";
	internal const string NetFx4Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
	internal const string NetFxSetupKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";
	internal const string NetFx35SubKey = "v3.5";
	internal const string NetFx35Key = NetFxSetupKey + @"\" + NetFx35SubKey;
	internal const string WuPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
	internal const string WuPolicyAuKey = WuPolicyKey + @"\AU";
	internal const string DeliveryOptimizationPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization";
	internal const string MdmUpdatePolicyKey = @"SOFTWARE\Microsoft\PolicyManager\current\device\Update";
	internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
	internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
	internal const string UninstallWow64Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
	internal const string SecureBootKey = @"SYSTEM\CurrentControlSet\Control\SecureBoot";
	internal const string SecureBootStateKey = SecureBootKey + @"\State";
	internal const string SecureBootServicingKey = SecureBootKey + @"\Servicing";
	internal const string UiLanguagesKey = @"SYSTEM\CurrentControlSet\Control\MUI\UILanguages";
	internal const string PmServerServiceName = "PatchManagementServer";

	#endregion

	// CBS_STATE_INSTALLED. The non-installed codes differ between generations (Rust treats 112 as the
	// single "installed" value and calls everything else a non-installed code), so we only ever read
	// this one and never claim other codes mean "pending".
	internal const int CbsInstalled = 112;

	// Bound heartbeat payload size: at most this many tracked CBS package objects, ordered by name
	// (Rust WU_MAX_CBS_PACKAGES).
	internal const int MaxCbsPackages = 200;

	private static readonly string[] CbsTrackedPrefixes =
	[
		"Package_for_RollupFix", "Package_for_DotNetRollup", "Package_for_ServicingStack_"
	];

	public WuHostInventory Collect(string hostname, string? serverIp, WuClientState state)
	{
		// A single timestamp is taken once so ObservedAt and every first-seen or since-stamp in
		// this report agree.
		var now = time.GetUtcNow();
		// With no collect instructions from the server, an empty response leaves the targeted
		// sections (hotfixes, ESU, vendor hints) empty or null.
		var collect = state.Collect ?? new WuLanInventoryResponse();

		var installationType = registry.GetString(CurrentVersionKey, "InstallationType");
		var bootId = registry.GetDword(PrefetchParametersKey, "BootId");
		var lastBoot = probe.LastBootTime();
		var cbs = ReadCbs();
		var (reAgentEnabled, reAgentLocation) = WuReAgentInfo.Parse(probe.ReAgentInfo());
		var hardware = probe.HardwareIds();

		var inventory = new WuHostInventory
		{
			Hostname = hostname,
			ObservedAt = now,

			// Rust windows_update.rs build_inventory: CurrentBuildNumber wins, CurrentBuild is the fallback.
			CurrentBuild = ParseInt(registry.GetString(CurrentVersionKey, "CurrentBuildNumber")) ?? ParseInt(registry.GetString(CurrentVersionKey, "CurrentBuild")),
			Ubr = registry.GetDword(CurrentVersionKey, "UBR"),
			DisplayVersion = registry.GetString(CurrentVersionKey, "DisplayVersion") ?? registry.GetString(CurrentVersionKey, "ReleaseId"),
			EditionId = registry.GetString(CurrentVersionKey, "EditionID"),
			InstallationTypeRaw = installationType,
			InstallationType = NormalizeInstallationType(installationType),
			ProductName = registry.GetString(CurrentVersionKey, "ProductName"),
			Arch = probe.NativeArchitecture(),
			LastBootAt = lastBoot,
			BootId = bootId,

			Hotfixes = Hotfixes(collect.HotfixWatch),
			CbsPackages = cbs.Tracked,
			SsuVersion = cbs.SsuVersion,
			Netfx4Release = registry.GetDword(NetFx4Key, "Release"),
			Netfx35State = NetFx35State(registry),
			Esu = Esu(collect.EsuActivationIds),
			OtHints = OtHints(collect.OtOemList),
			WuRole = IsPmServer(serverIp) ? "pm_server" : "client",
			HwFingerprint = WuFingerprint.Compute(WuInventoryLimits.FingerprintKeyBytes(collect.FingerprintKey), state.ServerSiteRef, hardware?.Uuid, hardware?.BiosSerial),

			// Offline-servicing readiness (Rust build_inventory gathered posture; the Core evaluator
			// derives blockers/phases/policy_class from these raws).
			SecureBoot = registry.GetDword(SecureBootStateKey, "UEFISecureBootEnabled") switch
			{
				1 => true,
				0 => false,
				_ => null,
			},
			Ca2023Status = registry.GetString(SecureBootServicingKey, "UEFICA2023Status"),
			AvailableUpdates = registry.GetDword(SecureBootKey, "AvailableUpdates"),
			WinRe = new WuWinRe { Enabled = reAgentEnabled, Location = reAgentLocation },
			// Rust order: sorted case-insensitively, not by creation time.
			UiLanguages = [.. registry.GetSubKeyNames(UiLanguagesKey).OrderBy(l => l, StringComparer.OrdinalIgnoreCase)],
			// Count of LanguageFeatures-* / *LanguagePack* / *FOD* packages with CbsInstalled
			// (Rust offline.rs lp_fod_count).
			LpFodCount = cbs.LanguageAndFeatureCount,
			SystemFreeBytes = probe.SystemVolumeFreeBytes(),
			AgentVolumeFreeBytes = probe.AgentVolumeFreeBytes(),
			// bytes_needed stays null: the server recomputes it, demanding servicing overhead only for
			// mandatory updates (Rust offline::bytes_needed_for).
			BytesNeeded = null,

			AgentVersion = probe.AgentVersion(),
			AgentCapabilities = capabilities.HeaderValue,
			CoreDllVersion = probe.CoreDllFileVersion(),
			TrayVersion = probe.TrayFileVersion(),
		};

		inventory.Wu = AgentState(state);

		// Runs after the initializer because it needs the normalized InstallationType already set
		// on the inventory.
		inventory.UpdateLists = new WuUpdateListsCollector(registry, probe).Collect(inventory.InstallationType);

		// WSUS redirection (Rust windows_update.rs native_wu): raw policy values plus the managed-by
		// verdict, which also consults the latest native-WU backup.
		var (managedBy, nativeWu) = NativeWu();
		inventory.WuManagedBy = managedBy;
		inventory.NativeWu = nativeWu;

		// This mutates the passed-in state (first-seen map and pending-reboot clock), so the
		// caller must persist state after Collect for the timers to stay stable.
		ApplyPendingReboot(inventory, state, now, bootId, lastBoot);

		return inventory;
	}

	private WuAgentState AgentState(WuClientState state)
	{
		var installState = install?.Load();
		return new WuAgentState
		{
			// The durable install record is the single phase truth; ClientState.Phase is only a legacy
			// fallback. The tray hint hydrates into that same state store on its next heartbeat, so no
			// second place ever disagrees.
			Phase = installState?.Phase ?? state.Phase ?? "idle",
			PhaseEnteredAt = installState?.PhaseEnteredAt ?? state.PhaseEnteredAt,
			ReleaseId = installState?.ReleaseId is > 0 ? installState.ReleaseId : null,
			// Only while targeting the same release the durable reboot record counts against: a
			// successor's UpdateId starts back at 0, and without this it would inherit the 90-day budget
			// and the 3-strike counter while reporting attempt 0 of 3 (live defect 2026-07-04).
			Attempts = installState?.Attempts ?? 0,
			BusyRetries = installState?.BusyRetries ?? 0,
			DeferralsUsed = reboot?.Load() is { } r && r.DeferralReleaseId == installState?.ReleaseId ? r.DeferralsUsed : 0,
			RetryGeneration = installState?.RetryGeneration ?? 0,
			OutboxDepth = outbox?.Count ?? 0,
			DroppedEvents = installState?.DroppedEvents ?? 0,
			// PmAgentheartbeatContract suppression cell: the reason a disabled capability is
			// structurally absent from the header, so the server's audit shows the reason not just
			// the absence.
			SuppressedReason = capabilities.SuppressedReason("wu-inventory-v1"),
			// Roll-up self-check outcome; null while the agent binary lives outside the upgrade set's
			// naming convention (dev checkouts) to keep laboratory paths off the wire.
			AgentIntegrity = selfCheck?.Integrity,
		};
	}

	/// <summary>Raw hint -> normalized shape: trimmed; anything starting with "Server" becomes
	/// "Server", exactly "Client" becomes "Client" (both case-insensitive); anything else is kept
	/// verbatim.</summary>
	internal static string? NormalizeInstallationType(string? raw)
	{
		// Null, empty or whitespace-only input has no normalized form.
		if (string.IsNullOrWhiteSpace(raw))
		{
			return null;
		}
		var collapsed = raw.Trim();
		// Any value starting with "Server", such as "Server Core", collapses to "Server".
		if (collapsed.StartsWith("Server", StringComparison.OrdinalIgnoreCase))
		{
			return "Server";
		}
		return collapsed.Equals("Client", StringComparison.OrdinalIgnoreCase)
			? "Client"
			: collapsed;
	}

	internal static WuRenameScan ScanFileRenames(IRegistryHelper registry, string? agentDirectory)
	{
		return WuPendingFileRenames.Classify(
			[
				registry.GetMultiString(SessionManagerKey, "PendingFileRenameOperations"),
				registry.GetMultiString(SessionManagerKey, "PendingFileRenameOperations2"),
			],
			agentDirectory
		);
	}

	private void ApplyPendingReboot(WuHostInventory inventory, WuClientState state, DateTimeOffset now, int? bootId, DateTimeOffset? lastBoot)
	{
		// Rust HardRebootRequired = CBS + WU + WUA native. PFRO (one-shot, cleans up at next boot)
		// and UpdateExeVolatile (set by the WU servicing stack, harmless on WSUS/disabled-WU
		// fleets) are recorded as soft signals but deliberately not HardRebootRequired -- promoting
		// them in Rust (v29/v30) blocked drain reboots indefinitely on fleets the volatile flag
		// touches all day. The agent's own staged payload in PFRO is an agent concern that never
		// counts as a host reboot need, hard or soft.
		var renames = ScanFileRenames(registry, probe.AgentDirectory);

		// Re-detected every heartbeat from the sources, which self-clear at the next boot; nothing
		// persists from the agent's side.
		var sources = new List<(string Key, string Kind)>();
		if (registry.KeyExists(CbsRebootPendingKey))
		{
			sources.Add(("cbs_reboot_pending", "hard"));
		}

		if (registry.KeyExists(WuRebootRequiredKey))
		{
			sources.Add(("wu_reboot_required", "hard"));
		}

		// WUA native (Rust reboot_pending_unknown_detail): only a definite true counts.
		if (probe.WuaRebootRequired() == true)
		{
			sources.Add(("wua_reboot_required", "hard"));
		}

		if (renames.Other)
		{
			sources.Add(("pfro", "soft"));
		}

		// A missing value or 0 means no signal; any other DWORD counts as a soft source.
		if (registry.GetDword(UpdatesKey, "UpdateExeVolatile") is not (null or 0))
		{
			sources.Add(("update_exe_volatile", "soft"));
		}

		if (renames.Agent)
		{
			sources.Add(("agent_split_pending_reboot", "soft"));
		}

		// Stable first-seen per source (heartbeat-only changes must not churn inventory
		// fingerprints); the map round-trips through the client state file.
		var firstSeen = state.PendingFirstSeen ?? new Dictionary<string, DateTimeOffset>();
		// Drops first-seen entries whose source is no longer detected, so a source that clears and
		// later returns gets a new first-seen time; ToList avoids changing the map while
		// enumerating it.
		foreach (var key in firstSeen.Keys.Where(k => sources.All(s => s.Key != k)).ToList())
		{
			firstSeen.Remove(key);
		}

		foreach (var source in sources)
		{
			// TryAdd keeps an existing first-seen time, so only newly appearing sources are
			// stamped with now.
			firstSeen.TryAdd(source.Key, now);
		}

		state.PendingFirstSeen = firstSeen;

		// Sorted by source key; the server receives these as a JSON object, so order is informational.
		inventory.PendingSources = [.. sources
			.Select(s => new WuPendingSource { Source = s.Key, Kind = s.Kind, FirstSeen = firstSeen[s.Key] })
			.OrderBy(s => s.Source, StringComparer.Ordinal)];

		// Only "hard" sources make PendingReboot true; pfro, update_exe_volatile and the agent's
		// own renames never do.
		var pendingReboot = sources.Any(s => s.Kind == "hard");
		inventory.PendingReboot = pendingReboot;
		// Durable timer: stamped once when pending becomes true
		// this generation, kept while pending (a WU patch Tuesday must not reset the clock).
		// A CBS self-clear (cleared with no WU reboot action -- pre-release dirty state) or a
		// fresh boot under the same sticky clock restamps.
		var rebootCycleReset = state.PendingRebootSince is not null
			&& ((bootId is not null && state.PendingRebootBootId is not null && bootId != state.PendingRebootBootId)
				|| (lastBoot is not null && state.PendingRebootLastBoot is not null && lastBoot != state.PendingRebootLastBoot));
		// Clearing first and restamping below lets a reset cycle start a fresh clock this
		// heartbeat instead of leaving the since-stamp empty for a round.
		if (!pendingReboot || rebootCycleReset)
		{
			state.PendingRebootSince = null;
			state.PendingRebootBootId = null;
			state.PendingRebootLastBoot = null;
		}
		// Stamps only when no clock is running, so a pending reboot that persists across
		// heartbeats keeps its original since-time and boot markers.
		if (pendingReboot && state.PendingRebootSince is null)
		{
			state.PendingRebootSince = now;
			state.PendingRebootBootId = bootId;
			state.PendingRebootLastBoot = lastBoot;
		}
		inventory.PendingRebootSince = state.PendingRebootSince;
	}

	private sealed class CbsFacts
	{
		public List<WuCbsPackage> Tracked { get; init; } = [];
		public string? SsuVersion { get; init; }
		public int? LanguageAndFeatureCount { get; init; }
	}

	/// <summary>
	/// Tracked CBS packages and the newest installed SSU version, mirroring Rust's cbs_facts but
	/// with the ordering made explicit (Rust relied on OS enumeration order).
	/// </summary>
	private CbsFacts ReadCbs()
	{
		var names = registry.GetSubKeyNames(CbsPackagesKey);
		// An empty package list returns a null LanguageAndFeatureCount rather than 0, so the
		// report can tell "no CBS data" from "none installed".
		if (names.Count == 0)
		{
			return new CbsFacts { Tracked = [] };
		}

		// Filtering, sorting and the cap are applied before any CurrentState read, so at most
		// MaxCbsPackages per-package lookups happen for the tracked list, and the cut is by name,
		// not by install state.
		var tracked = names
			.Where(n => CbsTrackedPrefixes.Any(p => n.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
			.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
			.Take(MaxCbsPackages)
			.Select(n => new WuCbsPackage
			{
				Name = n,
				State = registry.GetDword($@"{CbsPackagesKey}\{n}", "CurrentState"),
			})
			.ToList();

		// Versions compare numerically, so "10.0.19041.1000" beats "10.0.19041.999"; names with no
		// "~~" or an unparsable tail are dropped, and with none left SsuVersion stays null.
		var newestSsu = tracked
			.Where(p => p.State == CbsInstalled && p.Name.StartsWith("Package_for_ServicingStack_", StringComparison.OrdinalIgnoreCase))
			.Select(p => PackageVersion(p.Name))
			.Where(v => v is not null)
			.OrderByDescending(v => v)
			.Select(v => v!)
			.FirstOrDefault();

		// Rust: LanguageFeatures-* / *LanguagePack* / *FOD* packages with CbsInstalled, counted over
		// the full package enumeration (not only the tracked set).
		var languageAndFeatureCount = names.Count(n =>
			(n.StartsWith("Microsoft-Windows-LanguageFeatures-", StringComparison.OrdinalIgnoreCase)
				|| n.Contains("-LanguagePack-", StringComparison.OrdinalIgnoreCase)
				|| n.Contains("FOD", StringComparison.Ordinal))
			&& registry.GetDword($@"{CbsPackagesKey}\{n}", "CurrentState") == CbsInstalled);

		return new CbsFacts { Tracked = tracked, SsuVersion = newestSsu?.ToString(), LanguageAndFeatureCount = languageAndFeatureCount };
	}

	/// Version is the token after the LAST "~~" separator (Rust: name.rsplit("~~").next()).
	private static Version? PackageVersion(string name)
	{
		var separator = name.LastIndexOf("~~", StringComparison.Ordinal);
		// Takes everything after the last "~~", e.g.
		// "Package_for_ServicingStack_3636~31bf3856ad364e35~amd64~~19041.3636.1.1" gives
		// 19041.3636.1.1.
		return separator >= 0 && Version.TryParse(name[(separator + 2)..], out var v) ? v : null;
	}

	/// <summary>Hotfix IDs the OS reports, uppercased, filtered to the KB prefixes the server sent
	/// (PMAW-012: the section exists only because the server targeted something), sorted.</summary>
	private List<string> Hotfixes(IReadOnlyCollection<string>? prefixes)
	{
		// A null or empty prefix list yields an empty list without calling the probe.
		if (prefixes is not { Count: > 0 })
		{
			return [];
		}

		return probe.InstalledHotfixIds()
			.Select(id => id.Trim().ToUpperInvariant())
			.Where(id => prefixes.Any(p => id.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
			.Distinct(StringComparer.Ordinal)
			.OrderBy(id => id, StringComparer.Ordinal)
			.ToList();
	}

	/// Rust status surface: Install == 1 -> "enabled"; Install value present but not 1, OR the v3.5
	/// branch key present without an Install value -> "disabled"; neither exists -> no hint.
	internal static string? NetFx35State(IRegistryHelper registry)
	{
		var install = registry.GetDword(NetFx35Key, "Install");
		if (install == 1)
		{
			return "enabled";
		}

		if (registry.KeyExists(NetFx35Key))
		{
			var hasInstallValue = registry.GetValueNames(NetFx35Key).Contains("Install", StringComparer.OrdinalIgnoreCase);
			// The key exists here, so an Install value that is present but not a DWORD gives no
			// hint, while a missing Install value reads as "disabled".
			return (install is null && hasInstallValue) ? null : "disabled";
		}

		if (!registry.KeyExists(NetFxSetupKey))
		{
			return null;
		}

		// The v3.5 subkey is listed under NDP without being openable as NetFx35Key, so the state
		// is unknown; with NDP present and no v3.5 subkey, 3.5 counts as "disabled".
		return registry.GetSubKeyNames(NetFxSetupKey).Contains(NetFx35SubKey, StringComparer.OrdinalIgnoreCase)
			? null
			: "disabled";
	}

	/// <summary>Rust legacy_esu_status: the highest licensed year wins; rows matching no requested id are
	/// skipped; null only when the server sent no ids.</summary>
	private WuEsuStatus? Esu(IReadOnlyCollection<WuEsuActivationId>? ids)
	{
		if (ids is not { Count: > 0 })
		{
			return null;
		}

		var rows = probe.LicenseStatus([.. ids.Select(i => i.Id)]);
		var matched = rows
			.Select(r => (Row: r, Year: ids.FirstOrDefault(i => string.Equals(i.Id, r.Id, StringComparison.OrdinalIgnoreCase))?.Year))
			.Where(x => x.Year.HasValue)
			.ToList();
		var licensed = matched
			.Where(x => x.Row.LicenseStatus == 1)
			.OrderByDescending(x => x.Year)
			.FirstOrDefault();
		// A default tuple has a null Row, so this checks whether any matched row reported
		// LicenseStatus 1.
		if (licensed.Row is not null)
		{
			return new WuEsuStatus { Licensed = true, Year = licensed.Year, LicenseStatus = 1 };
		}

		// Unlicensed: Rust reports Year = null (it filtered on license_status == 1 BEFORE taking the
		// candidate year) but still reports the highest-year row's status -- preserved here.
		var fallback = matched.OrderByDescending(x => x.Year).FirstOrDefault();
		// With no matched rows at all, LicenseStatus is null while Licensed is still false.
		return new WuEsuStatus { Licensed = false, Year = null, LicenseStatus = fallback.Row?.LicenseStatus };
	}

	/// <summary>
	/// Agent-side half of the WSUS report (Rust windows_update.rs native_wu()): the raw Windows Update
	/// policy values, plus the managed-by verdict computed from the registry and the latest native-WU
	/// backup.
	/// </summary>
	private (string ManagedBy, Patch.Management.Core.WindowsUpdate.WuNativeSettings Settings) NativeWu()
	{
		var settings = new Patch.Management.Core.WindowsUpdate.WuNativeSettings
		{
			WuServerHost = HostOf(registry.GetString(WuPolicyKey, "WUServer")),
			UseWuServer = registry.GetDword(WuPolicyAuKey, "UseWUServer"),
			DoNotConnectToWindowsUpdateInternetLocations = registry.GetDword(WuPolicyKey, "DoNotConnectToWindowsUpdateInternetLocations"),
			NoAutoUpdate = registry.GetDword(WuPolicyAuKey, "NoAutoUpdate"),
			DoDownloadMode = registry.GetDword(DeliveryOptimizationPolicyKey, "DODownloadMode"),
			MdmUpdatePolicy = registry.GetValueNames(MdmUpdatePolicyKey).Count > 0,
			WuauservStart = registry.GetDword(@"SYSTEM\CurrentControlSet\Services\wuauserv", "Start"),
		};
		var backup = nativeBackup?.Load(out _);
		return (WuNativeWuManagement.ManagedBy(registry, backup), settings);
	}

	/// <summary>Bare lowercase host from a WSUS URL ("http://wsus:8530" -> "wsus"): scheme,
	/// userinfo, path and port are stripped (Rust agent_host).</summary>
	internal static string? HostOf(string? url)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			return null;
		}
		var value = url.Trim();
		// A bare "wsus:8530" gets a scheme so Uri parses it as host plus port rather than as a
		// scheme named "wsus".
		if (!value.Contains("://", StringComparison.Ordinal))
		{
			value = "http://" + value;
		}
		// Unparsable input or an empty host gives null rather than the raw string.
		return Uri.TryCreate(value, UriKind.Absolute, out var parsed) && !string.IsNullOrEmpty(parsed.Host)
			? parsed.Host.ToLowerInvariant()
			: null;
	}

	/// <summary>Rust other_team_hints: registry sweep of Shell (read FIRST, prepended), AutoAdminLogon, and
	/// substring overlap between live software/service names (DisplayName OR Publisher for Uninstall) and the
	/// server's vendor names, ASCII case-insensitive. The Core normalizes and caps (PMAW-030).</summary>
	private List<WuOtHint> OtHints(IReadOnlyCollection<string>? oemList)
	{
		var hints = new List<WuOtHint>();
		var shell = ShellFileName(registry.GetString(WinlogonKey, "Shell"));
		if (shell is not null && !shell.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
		{
			hints.Add(new WuOtHint { Kind = "custom_shell", Match = shell });
		}

		// AutoAdminLogon is accepted either as the string "1" or as DWORD 1.
		if (registry.GetString(WinlogonKey, "AutoAdminLogon") == "1" || registry.GetDword(WinlogonKey, "AutoAdminLogon") == 1)
		{
			hints.Add(new WuOtHint { Kind = "auto_admin_logon" });
		}

		if (oemList is { Count: > 0 })
		{
			foreach (var root in new[] { UninstallKey, UninstallWow64Key })
			{
				foreach (var sub in registry.GetSubKeyNames(root))
				{
					var key = $@"{root}\{sub}";
					var displayName = registry.GetString(key, "DisplayName");
					var publisher = registry.GetString(key, "Publisher");
					// One uninstall entry can add several software hints, one per vendor name that
					// appears in its DisplayName or Publisher.
					foreach (var oem in oemList.Where(o => Matches(displayName, o) || Matches(publisher, o)))
					{
						hints.Add(new WuOtHint { Kind = "software", Match = oem });
					}
				}
			}
			foreach (var service in registry.GetSubKeyNames(ServicesKey))
			{
				foreach (var oem in oemList.Where(o => Matches(service, o)))
				{
					hints.Add(new WuOtHint { Kind = "service", Match = oem });
				}
			}
		}
		// Normalization is the Core's (PMAW-030); ordering here just makes the wire deterministic.
		return [.. hints
			.GroupBy(h => (h.Kind, h.Match))
			.Select(g => g.First())
			.OrderBy(h => h.Kind, StringComparer.Ordinal)
			.ThenBy(h => h.Match, StringComparer.Ordinal)];
	}

	private static bool Matches(string? value, string oem) => !string.IsNullOrEmpty(value) && value.Contains(oem, StringComparison.OrdinalIgnoreCase);

	/// <summary>Rust shell_file_name: trim, take the part up to and including the FIRST ".exe", strip path and
	/// quotes, lowercase, truncate to 64 chars, empty -> no hint.</summary>
	internal static string? ShellFileName(string? shell)
	{
		if (string.IsNullOrWhiteSpace(shell))
		{
			return null;
		}
		var value = shell.Trim();
		// A quoted shell path is taken up to the closing quote, so spaces inside it survive; an
		// unclosed quote just has the quotes trimmed.
		if (value.StartsWith('"'))
		{
			var closing = value.IndexOf('"', 1);
			value = closing > 0 ? value.Substring(1, closing - 1) : value.Trim('"');
		}
		else
		{
			// The cut keeps ".exe" itself, so "cmd.exe /k start" becomes "cmd.exe".
			var exe = value.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
			if (exe >= 0)
			{
				value = value[..(exe + 4)];
			}
		}
		var slash = value.LastIndexOfAny(['\\', '/']);
		var name = (slash >= 0 ? value[(slash + 1)..] : value).Trim().ToLowerInvariant();
		// A value that ends in a slash leaves an empty name and therefore no hint; longer names
		// are cut to 64 characters.
		return name.Length == 0 ? null : name[..Math.Min(64, name.Length)];
	}

	/// Tray suppression on the PM server box: the service key exists, or a server-provided address
	/// resolves to a local interface (PMAW-039 checks both).
	private bool IsPmServer(string? serverIp)
	{
		return RunsPmServer(registry, probe, serverIp);
	}

	/// <summary>True when this host runs the PM server itself; the one suppression predicate
	/// (PMAW-039) shared by inventory and heartbeat.</summary>
	internal static bool RunsPmServer(IRegistryHelper registry, IWuSystemProbe probe, string? serverIp)
	{
		// Either the local service key or a server address on a local interface marks the host;
		// the address check is skipped for a blank address.
		return registry.KeyExists(WuInventoryCollector.ServicesKey + @"\" + PmServerServiceName)
			|| (!string.IsNullOrWhiteSpace(serverIp) && probe.IsLocalAddress(serverIp));
	}

	/// <summary>Line-family facts straight from CurrentVersion, shared by the tray's familyless-server gate;
	/// install type and edition identity are consulted alongside the build (PMAW-078).</summary>
	internal static WuLineFacts LineFacts(IRegistryHelper registry, IWuSystemProbe probe)
	{
		// No Trim here, unlike ParseInt, so a build value with surrounding spaces gives a null
		// build in LineFacts.
		return new WuLineFacts(
			int.TryParse(registry.GetString(CurrentVersionKey, "CurrentBuildNumber"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var build) ? build : null,
			registry.GetString(CurrentVersionKey, "InstallationType"),
			registry.GetString(CurrentVersionKey, "EditionID"),
			probe.NativeArchitecture());
	}

	private static int? ParseInt(string? value)
	{
		// NumberStyles.None rejects signs, separators and inner spaces, so "22631" parses but "-1"
		// or "22,631" gives null; Trim allows surrounding whitespace.
		return int.TryParse(value?.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var i)
			? i
			: null;
	}
}
