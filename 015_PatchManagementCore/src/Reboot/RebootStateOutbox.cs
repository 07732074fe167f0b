namespace Patch.Management.Core.Reboot;

/// <summary>
/// The PM server's queue of reboot state reports for the platform, oldest first. A report leaves it
/// only when the platform has answered for it.
/// </summary>
public sealed class RebootStateOutbox
{
    /// <summary>Reports kept at most; beyond this the oldest drop.</summary>
    public const int MaxReports = 10_000;

    private readonly object _gate = new();
    private readonly List<PmRebootStateReport> _reports = [];

    public int Count { get { lock (_gate) return _reports.Count; } }

    /// <summary>Queues reports; one already queued under the same key is not queued twice.</summary>
    public void Add(IEnumerable<PmRebootStateReport> reports)
    {
        lock (_gate)
        {
            var queued = _reports.Select(PmRebootReportRules.Key).ToHashSet(StringComparer.Ordinal);
            _reports.AddRange(reports.Where(r => r is not null && queued.Add(PmRebootReportRules.Key(r))));
            if (_reports.Count > MaxReports) _reports.RemoveRange(0, _reports.Count - MaxReports);
        }
    }

    /// <summary>The oldest reports, at most <paramref name="max"/>, left in the queue.</summary>
    public IReadOnlyList<PmRebootStateReport> Peek(int max)
    {
        lock (_gate) return [.. _reports.Take(Math.Max(0, max))];
    }

    /// <summary>Drops the reports of the given keys (<see cref="PmRebootReportRules.Key"/>).</summary>
    public void Remove(IEnumerable<string> keys)
    {
        var drop = new HashSet<string>(keys, StringComparer.Ordinal);
        lock (_gate) _reports.RemoveAll(r => drop.Contains(PmRebootReportRules.Key(r)));
    }
}
