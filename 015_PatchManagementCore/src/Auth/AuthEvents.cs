namespace Patch.Management.Core.Auth;

public enum AuthEventLevel
{
    Info,
    Warning,
    Error
}

/// <summary>Where sign-in and key events are recorded for the operator (the Windows event log in the service).</summary>
public interface IAuthEventSink
{
    void Write(int eventId, AuthEventLevel level, string message);
}

/// <summary>Takes events and records nothing.</summary>
public sealed class NullAuthEventSink : IAuthEventSink
{
    public static readonly NullAuthEventSink Instance = new();

    private NullAuthEventSink()
    {
    }

    public void Write(int eventId, AuthEventLevel level, string message)
    {
    }
}

/// <summary>Limits how often an event of one kind is written: at most once per interval per key.</summary>
public sealed class AuthEventThrottle
{
    private readonly Dictionary<string, DateTimeOffset> _last = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>
    /// True when no event of <paramref name="key"/> was let through within <paramref name="interval"/>
    /// before <paramref name="now"/>; the event is then counted as written.
    /// </summary>
    public bool TryAcquire(string key, TimeSpan interval, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_last.TryGetValue(key, out var last) && now - last < interval && now >= last)
                return false;
            _last[key] = now;
            return true;
        }
    }
}
