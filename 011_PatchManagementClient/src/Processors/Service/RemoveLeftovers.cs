namespace Patch.Management.Client.Processors.Service;

/// <summary>
/// Per-package memory for the completion checker's leftover rescan.
///
/// This memorizes, per package, which key and value were last reported and when: while
/// the same key and value are reported and the memory is still fresh, rescanning is
/// skipped for <see cref="Recheck"/>. A different key or value, or an unknown package,
/// is scanned immediately — the memory only ever suppresses repeats.
/// </summary>
public sealed class RemoveLeftovers(TimeProvider time)
{
    /// <summary>How long a remembered report stays fresh after it was recorded.</summary>
    public static readonly TimeSpan Recheck = TimeSpan.FromDays(1);

    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));

    /// <summary>
    /// Package ids are compared case-insensitively, so ids differing only in case share one entry.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Entry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The date until which <paramref name="packageId"/> should not be rescanned on
    /// <paramref name="key"/>'s <paramref name="value"/>, or null when a scan is due
    /// (no memory, a different key or value, or the memory has gone stale).
    /// </summary>
    public DateTime? KnownUntil(string? packageId, string key, string value)
    {
        if (packageId is null || !_entries.TryGetValue(packageId, out var entry))
        {
            return null;
        }

        // The key is matched case-insensitively but the value exactly, so a value differing only
        // in case counts as a change and triggers a scan.
        if (!string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(entry.Value, value, StringComparison.Ordinal))
        {
            return null;
        }

        var until = entry.At + Recheck;
        // Freshness lasts one Recheck from the recording time; for example, a report recorded at
        // 10:00 is suppressed until 10:00 the next day and is due from that instant.
        return _time.GetUtcNow().UtcDateTime < until ? until : null;
    }

    /// <summary>Remembers that <paramref name="packageId"/> was last scanned on
    /// <paramref name="key"/>'s <paramref name="value"/>.</summary>
    public void Record(string? packageId, string key, string value)
    {
        if (packageId is null)
        {
            return;
        }

        // Each package keeps only its latest key and value; recording a different key overwrites
        // the earlier memory.
        _entries[packageId] = new Entry(key, value, _time.GetUtcNow().UtcDateTime);
    }

    /// <summary>Forgets a package.</summary>
    public void Forget(string? packageId)
    {
        if (packageId is not null)
        {
            _entries.TryRemove(packageId, out _);
        }
    }

    private sealed record Entry(string Key, string Value, DateTime At);
}
