using Patch.Management.Client.Timing;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Timing;

namespace Patch.Management.Client.Processors.Service;

// A publisher that acknowledges a package without landing its contents is a data problem, not an error to retry on every poll.
public sealed class MissingSyncFiles
{
    /// <summary>
    /// Failures counts repeats after the first report, starting at 0; Next is when the file may be
    /// tried again.
    /// </summary>
    private sealed record Entry(int Failures, DateTimeOffset Next);

    /// <summary>
    /// Package ids and file names match case-insensitively, as Windows paths do.
    /// </summary>
    private sealed class KeyComparer : IEqualityComparer<(string, string)>
    {
        public static readonly KeyComparer Instance = new();

        public bool Equals((string, string) x, (string, string) y)
            => StringComparer.OrdinalIgnoreCase.Equals(x.Item1, y.Item1)
            && StringComparer.OrdinalIgnoreCase.Equals(x.Item2, y.Item2);

        public int GetHashCode((string, string) key)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(key.Item1), StringComparer.OrdinalIgnoreCase.GetHashCode(key.Item2));
    }

    private readonly TimeProvider _time;
    private readonly Backoff _backoff;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string PackageId, string File), Entry> _entries = new(KeyComparer.Instance);

    public MissingSyncFiles(TimeProvider time, Backoff? backoff = null)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _backoff = backoff ?? ClientTimings.MissingFileBackoff;
    }

    /// <summary>
    /// Returns null when the file was never reported missing or its wait has passed, meaning it may
    /// be tried now.
    /// </summary>
    public DateTimeOffset? WaitUntil(string? packageId, string? file)
    {
        if (!_entries.TryGetValue((packageId ?? "", file ?? ""), out var entry)) return null;
        return _time.GetUtcNow() < entry.Next ? entry.Next : null;
    }

    public DateTimeOffset NotFound(string? packageId, string? file, out bool first)
    {
        var key = (packageId ?? "", file ?? "");
        var now = _time.GetUtcNow();
        // The first report uses backoff step 0; each later one steps further, e.g. the third
        // report uses step 2.
        var failures = _entries.TryGetValue(key, out var previous) ? previous.Failures + 1 : 0;
        first = failures == 0;
        var next = now + _backoff.Ceiling(failures);
        _entries[key] = new Entry(failures, next);
        return next;
    }

    // The file arriving is the proof the gap is over, so the delay resets there rather than lengthening while the script keeps naming it.
    public bool Found(string? packageId, string? file) => _entries.TryRemove((packageId ?? "", file ?? ""), out _);
}
