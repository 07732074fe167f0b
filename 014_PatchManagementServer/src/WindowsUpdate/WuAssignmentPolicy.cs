using System.Text.Json;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// The policy's per-host settings and operator actions that decide a host's assignment, from the
/// policy object: <c>defaults</c> and <c>host_groups</c>, <c>exemptions</c>, <c>host_overrides</c>,
/// <c>host_actions</c>, <c>one_time_reboots</c>, <c>rollbacks</c> and <c>maintenance_slots</c> (the
/// names the signed envelope uses). An entry that lacks what names it is left out and reported.
/// </summary>
public sealed class WuAssignmentPolicy
{
    private const int MaxEntries = 200;

    public static WuAssignmentPolicy Empty { get; } = new();

    /// <summary>The settings of a host that no group names.</summary>
    public WuHostGroup Defaults { get; init; } = new();
    public IReadOnlyList<WuHostGroup> HostGroups { get; init; } = [];
    public IReadOnlyList<WuPolicyExemption> Exemptions { get; init; } = [];
    public IReadOnlyList<WuPolicyHostOverride> HostOverrides { get; init; } = [];
    public IReadOnlyList<WuPolicyHostAction> HostActions { get; init; } = [];
    public IReadOnlyList<WuPolicyOneTimeReboot> OneTimeReboots { get; init; } = [];
    public IReadOnlyList<WuPolicyRollback> Rollbacks { get; init; } = [];
    public IReadOnlyList<WuPolicyMaintenanceSlot> MaintenanceSlots { get; init; } = [];

    public static WuAssignmentPolicy Parse(JsonElement root, JsonElement? policy, JsonElement? phases, List<string> problems)
    {
        if (policy is not { } p) return Empty;
        return new WuAssignmentPolicy
        {
            Defaults = Json.Property(p, "defaults", JsonValueKind.Object) is { } d ? Group(d) : new(),
            HostGroups = Read(p, "host_groups", problems, g => Group(g) is { Patterns.Count: > 0 } group ? group : null),
            Exemptions = Read(p, "exemptions", problems, e => Json.String(e, "hostname_pattern") is { } pattern
                ? new WuPolicyExemption
                {
                    HostnamePattern = pattern,
                    Scope = Json.String(e, "scope"),
                    ReleaseId = Json.Long(e, "release_id"),
                    Kb = Json.String(e, "kb"),
                    ExpiresAt = Json.Time(e, "expires_at") ?? DateTimeOffset.MaxValue,
                } : null),
            HostOverrides = Read(p, "host_overrides", problems, o => Host(o) is { } host && Json.Long(o, "release_id") is > 0 and var id
                ? new WuPolicyHostOverride
                {
                    Hostname = host,
                    ReleaseId = id,
                    RetryGeneration = Json.Long(o, "retry_generation") is >= 0 and <= int.MaxValue and var g ? (int)g : 0,
                } : null),
            HostActions = Read(p, "host_actions", problems, a => Action(a) is { } x && Json.String(a, "action") is { } action
                ? new WuPolicyHostAction { ActionUid = x.Uid, Hostname = x.Host, Action = action, NotAfterUtc = x.NotAfter, IssuedBy = x.By }
                : null),
            OneTimeReboots = Read(p, "one_time_reboots", problems, a => Action(a) is { } x
                ? new WuPolicyOneTimeReboot { ActionUid = x.Uid, Hostname = x.Host, NotAfterUtc = x.NotAfter, IssuedBy = x.By }
                : null),
            Rollbacks = Read(p, "rollbacks", problems, r => Json.String(r, "action_uid") is { } uid && Json.String(r, "scope") is "host" or "ring"
                && Json.Long(r, "release_id") is > 0 && Json.Long(r, "target_ubr") is > 0 and <= int.MaxValue && Json.String(r, "line") is not null
                && Json.Time(r, "not_after_utc") is { } end
                ? new WuPolicyRollback
                {
                    ActionUid = uid,
                    Scope = Json.String(r, "scope"),
                    Ring = Json.String(r, "ring"),
                    Hostname = Host(r),
                    ReleaseId = Json.Long(r, "release_id")!.Value,
                    Kb = Json.String(r, "kb"),
                    Line = Json.String(r, "line"),
                    TargetUbr = (int)Json.Long(r, "target_ubr")!.Value,
                    IssuedBy = Json.String(r, "issued_by"),
                    NotAfterUtc = end,
                } : null),
            MaintenanceSlots = Read(p, "maintenance_slots", problems, s => Host(s) is { } host && Json.Time(s, "from") is { } from
                && Json.Time(s, "to") is { } to
                ? new WuPolicyMaintenanceSlot { Hostname = host, From = from, To = to } : null),
        };
    }

    /// <summary>The entries of a list the reader makes something of; each other entry is reported once by the list's name.</summary>
    private static IReadOnlyList<T> Read<T>(JsonElement policy, string name, List<string> problems, Func<JsonElement, T?> read) where T : class
    {
        var items = new List<T>();
        foreach (var entry in Json.Property(policy, name, JsonValueKind.Array)?.EnumerateArray().Take(MaxEntries) ?? Enumerable.Empty<JsonElement>())
        {
            if (entry.ValueKind == JsonValueKind.Object && read(entry) is { } item) items.Add(item);
            else problems.Add(name + "[]");
        }
        return items;
    }

    private static string? Host(JsonElement entry) => WuHostname.Normalize(Json.String(entry, "hostname"));

    private static (string Uid, string Host, DateTimeOffset NotAfter, string? By)? Action(JsonElement a) =>
        Json.String(a, "action_uid") is { } uid && Host(a) is { } host && Json.Time(a, "not_after_utc") is { } end
            ? (uid, host, end, Json.String(a, "issued_by")) : null;

    private static WuHostGroup Group(JsonElement g)
    {
        var reboot = Json.Property(g, "reboot", JsonValueKind.Object);
        return new WuHostGroup
        {
            Name = Json.String(g, "name"),
            Patterns = [.. (Json.Property(g, "patterns", JsonValueKind.Array)?.EnumerateArray() ?? Enumerable.Empty<JsonElement>())
                .Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).Take(64)],
            WuMode = Json.String(g, "wu_mode"),
            InstallMode = Json.String(g, "install_mode"),
            Ring = Json.String(g, "ring"),
            InteractiveCommands = Json.Bool(g, "interactive_commands"),
            AllowUserReboot = Json.Bool(g, "allow_user_reboot"),
            UnattendedRebootOk = Json.Bool(g, "unattended_reboot_ok"),
            Exclusive = Json.Bool(g, "exclusive"),
            LanCapMbps = Json.Long(g, "lan_cap_mbps") is > 0 and <= 100_000 and var cap ? (int)cap : null,
            Reboot = reboot is not { } r ? null : new WuRebootFields
            {
                Mode = Json.String(r, "mode"),
                MaxDeferrals = Small(r, "max_deferrals"),
                DeferHours = Small(r, "defer_hours"),
                DeadlineHoursAfterInstall = Small(r, "deadline_hours_after_install"),
                WarnMinutes = Small(r, "warn_minutes"),
            },
        };
    }

    private static int? Small(JsonElement e, string name) => Json.Long(e, name) is >= 0 and <= 10_000 and var v ? (int)v : null;
}
