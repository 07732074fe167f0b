using System.Net;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The host's WU events waiting for the PM server (<c>json\wu\wu-events.json</c>), oldest first. A held
/// event (a restart whose call has not returned) is not sendable until it is released, and is withdrawn
/// when its action did not happen. Beyond <see cref="MaxEvents"/> the oldest drop and are counted.
/// </summary>
public sealed class WuEventOutbox
{
    public const int MaxEvents = 500;

    private readonly Store _store;

    public WuEventOutbox(IAssemblyPathHelper assemblyPath, ILogger<WuEventOutbox> logger)
        => _store = new Store(Path.Combine(assemblyPath.GetAssemblyDirectoryPath(), "json", "wu"), logger);

    /// <summary>Events waiting, held ones included.</summary>
    public int Count => _store.Load().Events.Count;

    /// <summary>Events dropped unsent since the outbox began.</summary>
    public int Dropped => _store.Load().Dropped;

    public void Add(WuHostEvent entry, bool held = false) => Change(file =>
    {
        file.Events.Add(new Entry { Held = held, Event = entry });
        if (file.Events.Count <= MaxEvents) return;
        file.Dropped += file.Events.Count - MaxEvents;
        file.Events.RemoveRange(0, file.Events.Count - MaxEvents);
    });

    /// <summary>An event of this host, its values kept to the event rules: a KB or empty, an etag or empty, a reason code.</summary>
    public static WuHostEvent Event(DateTimeOffset at, string type, string result, string actor, long releaseId, string? kb,
        string? policyEtag, bool interactiveUser, string? reason) => new()
    {
        EventUid = Guid.NewGuid().ToString("D"),
        Hostname = WuHostname.Normalize(Dns.GetHostName()) ?? "UNKNOWN",
        LoggedAt = at,
        EventType = type,
        ReleaseId = Math.Max(0, releaseId),
        Kb = WuEventRules.IsKb(kb) ? kb! : string.Empty,
        Result = result,
        ActorKind = actor,
        InteractiveUser = interactiveUser,
        ApprovedBy = string.Empty,
        PolicyEtag = WuEventRules.EtagOrEmpty(policyEtag),
        Reason = reason is null ? string.Empty : WuEventRules.MaskReason(reason),
    };

    /// <summary>Makes a held event sendable.</summary>
    public void Release(string eventUid) => Change(file =>
    {
        foreach (var entry in file.Events.Where(e => e.Event?.EventUid == eventUid)) entry.Held = false;
    });

    /// <summary>Withdraws events, held or not.</summary>
    public void Remove(IEnumerable<string> eventUids)
    {
        var drop = eventUids.ToHashSet(StringComparer.Ordinal);
        Change(file => file.Events.RemoveAll(e => e.Event is not null && drop.Contains(e.Event.EventUid)));
    }

    private void Change(Action<Queue> change)
    {
        _store.Lock.Wait();
        try
        {
            var file = _store.Load();
            change(file);
            _store.Save(file);
        }
        finally
        {
            _store.Lock.Release();
        }
    }

    private sealed class Store(string directory, ILogger logger) : WuJsonStore<Queue>(directory, "wu-events.json", logger);

    private sealed class Queue
    {
        public List<Entry> Events { get; set; } = [];
        public int Dropped { get; set; }
    }

    private sealed class Entry
    {
        public bool Held { get; set; }
        public WuHostEvent? Event { get; set; }
    }
}
