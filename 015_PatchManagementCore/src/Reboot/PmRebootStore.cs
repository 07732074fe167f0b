using System.Text.Json;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Core.Reboot;

/// <summary>
/// The operator restart document delivered to this host, kept in one JSON file. Each read takes the
/// file as it is now; a missing or unreadable file is no document.
/// </summary>
public sealed class PmRebootStore
{
    public PmRebootStore(string filePath) => FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));

    public string FilePath { get; }

    /// <summary>The delivered document, or null.</summary>
    public PmRebootDocument? Current
    {
        get
        {
            var read = AtomicFile.Read(FilePath, PmRebootDocument.Parse);
            return read.Status == AtomicReadStatus.Ok ? read.Value : null;
        }
    }
}

/// <summary>
/// The operator restart requests of a site: <c>seq</c> (rises with every new document),
/// <c>expires_at</c>, <c>remote_reboot_enabled</c> and <c>requests</c>, one entry per host request.
/// </summary>
public sealed class PmRebootDocument
{
    private const int MaxRequests = 1000;

    public long Seq { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public bool RemoteRebootEnabled { get; init; }
    public IReadOnlyList<PmRebootEntry> Requests { get; init; } = [];

    /// <summary>The requests for one host (a normalized name).</summary>
    public IEnumerable<PmRebootEntry> For(string? host) =>
        host is null ? [] : Requests.Where(r => string.Equals(r.Hostname, host, StringComparison.Ordinal));

    /// <summary>True while the document still holds the request.</summary>
    public bool Lists(string? actionUid) =>
        actionUid is not null && Requests.Any(r => string.Equals(r.ActionUid, actionUid, StringComparison.Ordinal));

    /// <summary>
    /// The document in <paramref name="json"/>; null without a sequence number and expiry. Entries
    /// that break the protocol's bounds stay in with <see cref="PmRebootEntry.Invalid"/> naming the
    /// first member at fault, so they are refused once and reported.
    /// </summary>
    public static PmRebootDocument? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || WuJson.Long(root, "seq") is not (>= 0 and var seq)
                || WuJson.Time(root, "expires_at") is not { } expires) return null;
            return new PmRebootDocument
            {
                Seq = seq,
                ExpiresAt = expires,
                RemoteRebootEnabled = WuJson.Bool(root, "remote_reboot_enabled") == true,
                Requests = [.. WuJson.Objects(root, "requests", MaxRequests).Select(PmRebootEntry.Read)],
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>One operator restart request for one host.</summary>
public sealed class PmRebootEntry
{
    public string? ActionUid { get; init; }
    public string? Hostname { get; init; }
    /// <summary>graceful (the user may postpone) or forced.</summary>
    public string? Mode { get; init; }
    public int TimerMinutes { get; init; }
    public int MaxPostpones { get; init; }
    public int MaxPostponeMinutes { get; init; }
    /// <summary>The class the server holds for the host (office, crew, server, ot_nav, unclassified).</summary>
    public string? HostClass { get; init; }
    /// <summary>The operator confirmed that a server may be restarted.</summary>
    public bool ServerAck { get; init; }
    public DateTimeOffset NotAfterUtc { get; init; }
    /// <summary>The first member that breaks the protocol, or null.</summary>
    public string? Invalid { get; init; }

    internal static PmRebootEntry Read(JsonElement entry)
    {
        var mode = WuJson.String(entry, "mode");
        var timer = WuJson.Int(entry, "timer_minutes", 0, PmRebootProtocol.MaxTimerMinutes);
        var notAfter = WuJson.Time(entry, "not_after_utc");
        var hostname = WuHostname.Normalize(WuJson.String(entry, "hostname"));
        // The postpone limits may be left out (none allowed); present, they must be in bounds.
        var postpones = Optional(entry, "max_postpones", PmRebootProtocol.MaxPostpones);
        var postponeMinutes = Optional(entry, "max_postpone_minutes", PmRebootProtocol.MaxPostponeMinutes);
        return new PmRebootEntry
        {
            ActionUid = WuJson.String(entry, "action_uid") is { Length: > 0 and <= 64 } uid ? uid : null,
            Hostname = hostname,
            Mode = mode,
            TimerMinutes = timer ?? 0,
            MaxPostpones = postpones ?? 0,
            MaxPostponeMinutes = postponeMinutes ?? 0,
            HostClass = WuJson.String(entry, "host_class"),
            ServerAck = WuJson.Bool(entry, "server_ack") == true,
            NotAfterUtc = notAfter ?? DateTimeOffset.MinValue,
            Invalid = hostname is null ? "hostname"
                : mode is not ("graceful" or "forced") ? "mode"
                : timer is null ? "timer_minutes"
                : postpones is null ? "max_postpones"
                : postponeMinutes is null ? "max_postpone_minutes"
                : notAfter is null ? "not_after_utc"
                : null,
        };
    }

    /// <summary>0 when the member is absent, null when it is present but not a number within 0 to <paramref name="max"/>.</summary>
    private static int? Optional(JsonElement entry, string name, int max) =>
        entry.TryGetProperty(name, out _) ? WuJson.Int(entry, name, 0, max) : 0;
}
