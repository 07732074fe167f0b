using System;
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Client.Service.Caching;

/// <summary>
/// Holds the machine-wide facts of the last full scan until the sender has taken them.
/// The scan and the sender can run on different threads; every access holds _gate.
/// </summary>
public class ClientFactsCache : IClientFactsCache
{
    private readonly object _gate = new();
    private ComputerFacts? _latest;
    private bool _delivered;

    // The installed engine version as the last product check saw it. Null until the first one
    // completes, so the first observation reports nothing.
    private string? _engineVersion;

    /// <summary>
    /// Invoked when <see cref="NoteEngineVersion"/> sees a different engine version, on the thread
    /// that observed the change.
    /// </summary>
    public Action? EngineChanged { get; set; }

    /// <summary>The newest scan, until it has been delivered. Null once the sender has taken it.</summary>
    public ComputerFacts? PendingDelivery
    {
        get
        {
            lock (_gate)
            {
                // A delivered scan stays in _latest but is hidden until Store replaces it.
                return _delivered ? null : _latest;
            }
        }
    }

    /// <summary>Replaces whatever is held; the new scan waits for delivery.</summary>
    public void Store(ComputerFacts facts)
    {
        lock (_gate)
        {
            _latest = facts;
            _delivered = false;
        }
    }

    /// <summary>
    /// Records the engine version and reports whether it differs from the last one seen. A blank
    /// version is ignored and the first observation reports nothing.
    /// </summary>
    public bool NoteEngineVersion(string engineVersion)
    {
        if (string.IsNullOrWhiteSpace(engineVersion))
        {
            return false;
        }

        bool changed;

        lock (_gate)
        {
            // The first non-blank version only sets the baseline; a later different value counts
            // as a change.
            changed = _engineVersion is not null && _engineVersion != engineVersion;
            _engineVersion = engineVersion;
        }

        if (changed)
        {
            // Invoked outside the lock, so a handler can call back into the cache without
            // deadlocking.
            EngineChanged?.Invoke();
        }

        return changed;
    }

    /// <summary>
    /// Clears the hold on a scan the sender has taken. A no op if a newer scan replaced it
    /// meanwhile, in which case that one is the one waiting.
    /// </summary>
    public void MarkDelivered(ComputerFacts facts)
    {
        lock (_gate)
        {
            // Reference identity is checked, so delivery of an older scan cannot hide a newer one
            // stored in the meantime.
            if (ReferenceEquals(facts, _latest))
            {
                _delivered = true;
            }
        }
    }
}
