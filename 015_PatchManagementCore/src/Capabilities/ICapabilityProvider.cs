namespace Patch.Management.Core.Capabilities;

/// <summary>
/// What this program advertises, less what a failed check suppressed. A capability stays suppressed
/// while any reason for it stands.
/// </summary>
public interface ICapabilityProvider
{
    /// <summary>The advertised capabilities that are not suppressed.</summary>
    IReadOnlyCollection<string> Current { get; }

    /// <summary><see cref="Current"/> in header form.</summary>
    string HeaderValue { get; }

    /// <summary>The first reason <paramref name="capability"/> is suppressed, or null when it is not.</summary>
    string? SuppressedReason(string capability);

    void Suppress(string capability, string reason);

    /// <summary>Withdraws one reason; the capability returns once no reason is left.</summary>
    void Unsuppress(string capability, string reason);
}

/// <summary>The in-memory <see cref="ICapabilityProvider"/> over a fixed advertised set.</summary>
public sealed class CapabilityProvider : ICapabilityProvider
{
    private readonly IReadOnlyList<string> _advertised;
    private readonly Dictionary<string, List<string>> _suppressed = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public CapabilityProvider(IEnumerable<string> advertised) =>
        _advertised = PmCapabilities.Parse(PmCapabilities.Format(advertised ?? throw new ArgumentNullException(nameof(advertised))));

    public IReadOnlyCollection<string> Current
    {
        get
        {
            lock (_gate)
                return _advertised.Where(c => !_suppressed.ContainsKey(c)).ToList();
        }
    }

    public string HeaderValue => PmCapabilities.Format(Current);

    public string? SuppressedReason(string capability)
    {
        lock (_gate)
            return _suppressed.TryGetValue(Key(capability), out var reasons) ? reasons[0] : null;
    }

    public void Suppress(string capability, string reason)
    {
        lock (_gate)
        {
            var key = Key(capability);
            if (!_suppressed.TryGetValue(key, out var reasons))
                _suppressed[key] = reasons = new List<string>();
            if (!reasons.Contains(reason)) reasons.Add(reason);
        }
    }

    public void Unsuppress(string capability, string reason)
    {
        lock (_gate)
        {
            var key = Key(capability);
            if (_suppressed.TryGetValue(key, out var reasons) && reasons.Remove(reason) && reasons.Count == 0)
                _suppressed.Remove(key);
        }
    }

    private static string Key(string capability) => capability.Trim().ToLowerInvariant();
}
