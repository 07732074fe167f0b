using System.Globalization;
using System.Text.Json;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// The signed policy envelope: the cloud's policy for one site, bound to the policy etag and a
/// rising sequence number, that every install, restart and rollback decision is checked against.
/// The JSON has the policy document's shape: the document members at the root (<c>site_ref</c>,
/// <c>policy_etag</c>, <c>policy_seq</c>, <c>issued_at</c>, <c>expires_at</c>,
/// <c>server_instance_binding</c>, <c>global_disabled</c>, <c>releases</c>, <c>lines</c>,
/// <c>withdrawn</c>) and the settings in <c>policy</c>.
/// </summary>
public sealed class WuPolicyEnvelope
{
    private const int MaxEntries = 200;

    public string SiteRef { get; init; } = string.Empty;
    public string PolicyEtag { get; init; } = string.Empty;
    public long PolicySeq { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>When set, the PM server instance (a GUID) the envelope was issued for.</summary>
    public string? ServerInstanceBinding { get; init; }

    public bool GlobalDisabled { get; init; }
    public bool Enabled { get; init; }
    public bool Paused { get; init; }
    public bool SuppressNativeWu { get; init; }
    public IReadOnlyDictionary<string, bool> Phases { get; init; } = new Dictionary<string, bool>();
    /// <summary>utc, override (<see cref="UtcOffsetMin"/>) or server_zone; anything else is unknown.</summary>
    public string? UtcOffsetSource { get; init; }
    public int? UtcOffsetMin { get; init; }
    public int PmServerExtraDeferralDays { get; init; }

    public IReadOnlyList<WuEnvelopeRelease> Releases { get; init; } = [];
    public IReadOnlyList<WuEnvelopeLine> Lines { get; init; } = [];
    public IReadOnlyList<long> Withdrawn { get; init; } = [];

    /// <summary>The settings of a host no group names.</summary>
    public WuEnvelopeHostGroup Defaults { get; init; } = new();
    public IReadOnlyList<WuEnvelopeHostGroup> HostGroups { get; init; } = [];
    public IReadOnlyList<WuEnvelopeHostGroup> NoAutoRebootGroups { get; init; } = [];

    public WuEnvelopeWindow? InstallWindow { get; init; }
    public WuEnvelopeWindow? RebootWindow { get; init; }
    public IReadOnlyList<WuEnvelopeSpan> ExtraWindows { get; init; } = [];
    public IReadOnlyList<WuEnvelopeSpan> Blackouts { get; init; } = [];
    public IReadOnlyList<WuEnvelopeSlot> MaintenanceSlots { get; init; } = [];
    public IReadOnlyList<WuEnvelopeAction> OneTimeReboots { get; init; } = [];
    public IReadOnlyList<WuEnvelopeAction> HostActions { get; init; } = [];
    public IReadOnlyList<WuEnvelopeHostOverride> HostOverrides { get; init; } = [];
    public IReadOnlyList<WuEnvelopeRollback> Rollbacks { get; init; } = [];
    public IReadOnlyList<WuEnvelopeExemption> Exemptions { get; init; } = [];

    /// <summary>A phase (install, reboot, rollback, inventory) is on unless the policy says false.</summary>
    public bool Phase(string name) => !Phases.TryGetValue(name, out var on) || on;

    /// <summary>
    /// The one line a host belongs to: a member of the build whose installation types and edition
    /// families (when the line lists any) hold the host's, on a line of the host's architecture.
    /// Index is the member's index in that line.
    /// </summary>
    public (WuEnvelopeLineMatch Match, WuEnvelopeLine? Line, int Index) ResolveLine(int? build, string? installationType, string? editionId, string? arch)
    {
        if (build is null) return (WuEnvelopeLineMatch.None, null, -1);
        var type = installationType?.Trim() is { } t && t.StartsWith("Server", StringComparison.OrdinalIgnoreCase) ? "Server" : installationType?.Trim();
        var family = WuHostEditions.EditionFamily(editionId);
        var found = new List<(WuEnvelopeLine Line, int Index)>();
        foreach (var line in Lines)
        {
            if (line.Arch is not null && !string.Equals(line.Arch, arch, StringComparison.OrdinalIgnoreCase)) continue;
            for (var i = 0; i < line.Members.Count; i++)
            {
                var (memberBuild, types) = line.Members[i];
                var families = i < line.MemberEditionFamilies.Count ? line.MemberEditionFamilies[i] : [];
                if (memberBuild != build
                    || (types.Count > 0 && !types.Contains(type, StringComparer.OrdinalIgnoreCase))
                    || (families.Count > 0 && !families.Contains(family, StringComparer.OrdinalIgnoreCase))) continue;
                found.Add((line, i));
                break;
            }
        }
        return found.Count switch
        {
            0 => (WuEnvelopeLineMatch.None, null, -1),
            1 => (WuEnvelopeLineMatch.Matched, found[0].Line, found[0].Index),
            _ => (WuEnvelopeLineMatch.Ambiguous, null, -1),
        };
    }

    /// <summary>
    /// The envelope in <paramref name="json"/>, or null when the text is not one: it must name its
    /// site, policy etag, sequence number and issue and expiry times.
    /// </summary>
    public static WuPolicyEnvelope? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var siteRef = WuJson.String(root, "site_ref");
            var etag = WuJson.String(root, "policy_etag");
            if (string.IsNullOrEmpty(siteRef) || string.IsNullOrEmpty(etag) || WuJson.Long(root, "policy_seq") is not (>= 0 and var seq)
                || WuJson.Time(root, "issued_at") is not { } issued || WuJson.Time(root, "expires_at") is not { } expires) return null;
            var policy = WuJson.Get(root, "policy", JsonValueKind.Object);
            return new WuPolicyEnvelope
            {
                SiteRef = siteRef,
                PolicyEtag = etag,
                PolicySeq = seq,
                IssuedAt = issued,
                ExpiresAt = expires,
                ServerInstanceBinding = WuJson.String(root, "server_instance_binding"),
                GlobalDisabled = WuJson.Bool(root, "global_disabled") == true,
                Releases = WuEnvelopeContent.Releases(root),
                Lines = WuEnvelopeContent.Lines(root),
                Withdrawn = [.. WuJson.Items(root, "withdrawn")
                    .Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var id) && id > 0)
                    .Select(e => e.GetInt64()).Distinct().Take(1000)],
                Enabled = WuJson.Bool(policy, "enabled") == true,
                Paused = WuJson.Bool(policy, "paused") == true,
                SuppressNativeWu = WuJson.Bool(policy, "suppress_native_wu") == true,
                Phases = (WuJson.Get(policy, "phases", JsonValueKind.Object)?.EnumerateObject().ToList() ?? [])
                    .Where(p => p.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    .GroupBy(p => p.Name, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First().Value.GetBoolean(), StringComparer.Ordinal),
                UtcOffsetSource = WuJson.String(policy, "utc_offset_source"),
                UtcOffsetMin = WuJson.Int(policy, "utc_offset_min", -14 * 60, 14 * 60),
                PmServerExtraDeferralDays = WuJson.Int(policy, "pm_server_extra_deferral_days", 0, 365) ?? 0,
                Defaults = WuJson.Get(policy, "defaults", JsonValueKind.Object) is { } defaults ? WuEnvelopeHostGroup.Read(defaults) : new(),
                HostGroups = [.. WuJson.Objects(policy, "host_groups", MaxEntries).Select(WuEnvelopeHostGroup.Read)],
                NoAutoRebootGroups = [.. WuJson.Objects(policy, "no_auto_reboot_groups", MaxEntries).Select(WuEnvelopeHostGroup.Read)],
                InstallWindow = WuEnvelopeWindow.Read(WuJson.Get(policy, "install_window", JsonValueKind.Object)),
                RebootWindow = WuEnvelopeWindow.Read(WuJson.Get(policy, "reboot_window", JsonValueKind.Object)),
                ExtraWindows = Spans(policy, "extra_windows"),
                Blackouts = Spans(policy, "blackouts"),
                MaintenanceSlots = [.. WuJson.Objects(policy, "maintenance_slots", MaxEntries)
                    .Select(s => (Host: WuHostname.Normalize(WuJson.String(s, "hostname")), From: WuJson.Time(s, "from"), To: WuJson.Time(s, "to")))
                    .Where(s => s.Host is not null && s.From is not null && s.To is not null)
                    .Select(s => new WuEnvelopeSlot { Hostname = s.Host, From = s.From!.Value, To = s.To!.Value })],
                OneTimeReboots = Actions(policy, "one_time_reboots"),
                HostActions = Actions(policy, "host_actions"),
                HostOverrides = [.. WuJson.Objects(policy, "host_overrides", MaxEntries)
                    .Where(o => WuJson.Long(o, "release_id") is > 0)
                    .Select(o => new WuEnvelopeHostOverride
                    {
                        Hostname = WuHostname.Normalize(WuJson.String(o, "hostname")),
                        ReleaseId = WuJson.Long(o, "release_id")!.Value,
                        RetryGeneration = WuJson.Int(o, "retry_generation", 0, int.MaxValue) ?? 0,
                    })],
                Rollbacks = ReadRollbacks(policy),
                Exemptions = [.. WuJson.Objects(policy, "exemptions", MaxEntries).Select(e => new WuEnvelopeExemption
                {
                    HostnamePattern = WuJson.String(e, "hostname_pattern"),
                    Scope = WuJson.String(e, "scope"),
                    ReleaseId = WuJson.Long(e, "release_id"),
                    Kb = WuJson.String(e, "kb"),
                    ExpiresAt = WuJson.Time(e, "expires_at"),
                })],
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IReadOnlyList<WuEnvelopeSpan> Spans(JsonElement? policy, string name) =>
        [.. WuJson.Objects(policy, name, MaxEntries)
            .Where(s => WuJson.Time(s, "from") is not null && WuJson.Time(s, "to") is not null)
            .Select(s => new WuEnvelopeSpan
            {
                From = WuJson.Time(s, "from")!.Value,
                To = WuJson.Time(s, "to")!.Value,
                Kinds = WuJson.Strings(s, "kinds", 8),
            })];

    /// <summary>Actions name an uid, a host and an end; one that lacks any of them is left out.</summary>
    private static IReadOnlyList<WuEnvelopeAction> Actions(JsonElement? policy, string name) =>
        [.. WuJson.Objects(policy, name, MaxEntries)
            .Select(a => new WuEnvelopeAction
            {
                ActionUid = WuJson.String(a, "action_uid"),
                Hostname = WuHostname.Normalize(WuJson.String(a, "hostname")),
                Action = WuJson.String(a, "action"),
                NotAfterUtc = WuJson.Time(a, "not_after_utc") ?? DateTimeOffset.MinValue,
                IssuedBy = WuJson.String(a, "issued_by"),
            })
            .Where(a => a.ActionUid is not null && a.Hostname is not null && a.NotAfterUtc != DateTimeOffset.MinValue)];

    private static IReadOnlyList<WuEnvelopeRollback> ReadRollbacks(JsonElement? policy) =>
        [.. WuJson.Objects(policy, "rollbacks", MaxEntries)
            .Select(r => new WuEnvelopeRollback
            {
                ActionUid = WuJson.String(r, "action_uid"),
                Scope = WuJson.String(r, "scope"),
                Ring = WuJson.String(r, "ring"),
                Hostname = WuHostname.Normalize(WuJson.String(r, "hostname")),
                ReleaseId = WuJson.Long(r, "release_id") ?? 0,
                Kb = WuJson.String(r, "kb"),
                Line = WuJson.String(r, "line"),
                TargetUbr = WuJson.Int(r, "target_ubr", 1, int.MaxValue) ?? 0,
                IssuedBy = WuJson.String(r, "issued_by"),
                NotAfterUtc = WuJson.Time(r, "not_after_utc") ?? DateTimeOffset.MinValue,
            })
            .Where(r => r.ActionUid is not null && r.Scope is "host" or "ring" && r.ReleaseId > 0 && r.TargetUbr > 0
                && r.Line is not null && r.NotAfterUtc != DateTimeOffset.MinValue)];
}

/// <summary>
/// Host settings: as a group, the hosts its patterns match; as the defaults, every other host. A
/// null member leaves the setting to the defaults.
/// </summary>
public sealed class WuEnvelopeHostGroup
{
    /// <summary>Glob patterns over the host name, compared without case.</summary>
    public IReadOnlyList<string> Patterns { get; init; } = [];
    /// <summary>office, crew, server or ot_nav.</summary>
    public string? HostClass { get; init; }
    public string? WuMode { get; init; }
    public string? InstallMode { get; init; }
    public string? Ring { get; init; }
    public bool? InteractiveCommands { get; init; }
    public bool? AllowUserReboot { get; init; }
    public bool? UnattendedRebootOk { get; init; }
    public WuAssignmentReboot? Reboot { get; init; }

    public bool Matches(string? host) => Patterns.Any(p => WuHostname.Matches(p, host));

    internal static WuEnvelopeHostGroup Read(JsonElement group)
    {
        var reboot = WuJson.Get(group, "reboot", JsonValueKind.Object);
        return new WuEnvelopeHostGroup
        {
            Patterns = WuJson.Strings(group, "patterns", 64),
            HostClass = WuJson.String(group, "host_class"),
            WuMode = WuJson.String(group, "wu_mode"),
            InstallMode = WuJson.String(group, "install_mode"),
            Ring = WuJson.String(group, "ring"),
            InteractiveCommands = WuJson.Bool(group, "interactive_commands"),
            AllowUserReboot = WuJson.Bool(group, "allow_user_reboot"),
            UnattendedRebootOk = WuJson.Bool(group, "unattended_reboot_ok"),
            Reboot = reboot is null ? null : new WuAssignmentReboot
            {
                Mode = WuJson.String(reboot, "mode"),
                MaxDeferrals = WuJson.Int(reboot, "max_deferrals", 0, 1000),
                DeferHours = WuJson.Int(reboot, "defer_hours", 0, 10_000),
                DeadlineHoursAfterInstall = WuJson.Int(reboot, "deadline_hours_after_install", 0, 10_000),
                WarnMinutes = WuJson.Int(reboot, "warn_minutes", 0, 10_000),
            },
        };
    }
}

/// <summary>A daily window in the policy's zone: the days it opens on (none listed: every day) and its times.</summary>
public sealed class WuEnvelopeWindow
{
    private static readonly string[] DayNames = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];

    public IReadOnlySet<DayOfWeek> Days { get; init; } = new HashSet<DayOfWeek>();
    public TimeOnly Start { get; init; }
    /// <summary>An end at or before the start closes on the next day.</summary>
    public TimeOnly End { get; init; }

    public bool OpensOn(DayOfWeek day) => Days.Count == 0 || Days.Contains(day);

    /// <summary>Null when the window has no readable "HH:mm" start and end.</summary>
    internal static WuEnvelopeWindow? Read(JsonElement? window)
    {
        if (!TimeOnly.TryParseExact(WuJson.String(window, "start"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
            || !TimeOnly.TryParseExact(WuJson.String(window, "end"), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)) return null;
        var days = WuJson.Strings(window, "days", 7)
            .Select(d => Array.IndexOf(DayNames, d.Trim().ToLowerInvariant()))
            .Where(i => i >= 0).Select(i => (DayOfWeek)i).ToHashSet();
        return new WuEnvelopeWindow { Days = days, Start = start, End = end };
    }
}

/// <summary>An absolute span (an extra window or a blackout) for the kinds it names; none named: every kind.</summary>
public sealed class WuEnvelopeSpan
{
    public DateTimeOffset From { get; init; }
    public DateTimeOffset To { get; init; }
    public IReadOnlyList<string> Kinds { get; init; } = [];

    /// <summary>True when the span is about <paramref name="kind"/> (install, reboot).</summary>
    public bool Applies(string kind) => Kinds.Count == 0 || Kinds.Contains(kind, StringComparer.Ordinal);
}

/// <summary>One host's maintenance slot.</summary>
public sealed class WuEnvelopeSlot
{
    public string? Hostname { get; init; }
    public DateTimeOffset From { get; init; }
    public DateTimeOffset To { get; init; }
}

/// <summary>An operator's signed action on one host (a one-time restart or a host action).</summary>
public sealed class WuEnvelopeAction
{
    public string? ActionUid { get; init; }
    public string? Hostname { get; init; }
    public string? Action { get; init; }
    public DateTimeOffset NotAfterUtc { get; init; }
    public string? IssuedBy { get; init; }
}

/// <summary>A host's retry generation for one release: raising it lets a failed release be tried again.</summary>
public sealed class WuEnvelopeHostOverride
{
    public string? Hostname { get; init; }
    public long ReleaseId { get; init; }
    public int RetryGeneration { get; init; }
}

/// <summary>A signed rollback of a release for one host or one ring.</summary>
public sealed class WuEnvelopeRollback
{
    public string? ActionUid { get; init; }
    public string? Scope { get; init; }
    public string? Ring { get; init; }
    public string? Hostname { get; init; }
    public long ReleaseId { get; init; }
    public string? Kb { get; init; }
    public string? Line { get; init; }
    public int TargetUbr { get; init; }
    public string? IssuedBy { get; init; }
    public DateTimeOffset NotAfterUtc { get; init; }
}

/// <summary>Hosts a pattern matches are exempt: from everything (all), one release, or one KB, until it expires.</summary>
public sealed class WuEnvelopeExemption
{
    public string? HostnamePattern { get; init; }
    public string? Scope { get; init; }
    public long? ReleaseId { get; init; }
    public string? Kb { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
