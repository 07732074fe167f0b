using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;

namespace Guardian.Core.Helpers;

/// The state of the link from the agent to the GaldaTro platform.
///
/// The agent's jobs fail together while that link is down. So the log tells
/// what failed and why, once, warns plainly that it is the platform link,
/// reminds at most every <see cref="ReminderInterval"/>, and reports when the
/// link is back.
public sealed class PortalLink
{
    /// How often a link that is still down is reported while it is down.
    public static readonly TimeSpan ReminderInterval = TimeSpan.FromHours(1);

    /// The one instance every sender reports to.
    public static PortalLink Shared { get; } = new();

    private readonly object _lock = new();
    /// <summary>
    /// Null while the link is up. Its value is the time of the first failure in the current outage.
    /// </summary>
    private DateTimeOffset? _downSince;
    /// <summary>
    /// This is the time of the last Warning, either the first report or a reminder. Reminders are
    /// measured from it, not from the start of the outage.
    /// </summary>
    private DateTimeOffset _lastReport;
    private int _failedCalls;

    /// True while the last call failed and none has succeeded since.
    public bool IsDown { get { lock (_lock) return _downSince.HasValue; } }

    /// The level a message logged at <paramref name="whenUp"/> is written at:
    /// Debug while the link is down, since the outage itself is already reported.
    public LogEventLevel Quiet(LogEventLevel whenUp) => IsDown ? LogEventLevel.Debug : whenUp;

    /// True when the failure is the link being unreachable - DNS, connection,
    /// certificate, timeout - and not the platform rejecting the call. A 500 from
    /// the portal is a server fault, not a link fault, and is reported as one.
    public static bool IsLinkFailure(Exception exception)
    {
        for (var e = exception; e != null; e = e.InnerException)
        {
            switch (e)
            {
                case HttpRequestException http:
                    // A response with a status code means the platform answered, so the loop keeps
                    // looking at the inner exceptions instead of counting this as a link failure.
                    if (http.StatusCode is not null)
                        continue;
                    return true;
                case SocketException:
                case WebException:
                case TimeoutException:
                // TaskCanceledException covers HttpClient timeouts, but it also covers a caller's
                // own cancellation, which is counted as a link failure too.
                case TaskCanceledException:
                    return true;
                case IOException io when io.InnerException is SocketException:
                    return true;
            }
        }
        return false;
    }

    public void Failed(ILogger logger, string what, Exception exception) =>
        Failed(logger, what, exception?.GetBaseException().Message, DateTimeOffset.UtcNow);

    /// An overload that takes the time, so the behaviour can be verified. The
    /// WARNING-per-reminder and the silence in between are not provable against a
    /// clock that only moves on its own schedule.
    public void Failed(ILogger logger, string what, string reason, DateTimeOffset now)
    {
        bool first, reminder;
        DateTimeOffset since;
        int calls;
        lock (_lock)
        {
            _failedCalls++;
            first = _downSince is null;
            if (first)
                _downSince = now;
            // For example, a first failure at 10:00 warns, failures at 10:30 and 10:59 go only to
            // Debug, and one at 11:00 warns again.
            reminder = !first && now - _lastReport >= ReminderInterval;
            if (first || reminder)
                _lastReport = now;
            since = _downSince!.Value;
            calls = _failedCalls;
        }
        // Logging happens outside the lock so that a slow sink cannot hold up other threads
        // reporting to the shared instance.
        if (first)
            logger.Warning("The link to the GaldaTro platform is down: {What} failed ({Reason}). The jobs keep trying on their own schedule; this is reported again when the link is back",
                what, reason);
        else if (reminder)
            logger.Warning("The link to the GaldaTro platform is still down, since {Since:u}; {Calls} calls failed. Last: {What} ({Reason})",
                since, calls, what, reason);
        else
            logger.Debug("Link to the GaldaTro platform down: {What} failed ({Reason})", what, reason);
    }

    public void Succeeded(ILogger logger) => Succeeded(logger, DateTimeOffset.UtcNow);

    public void Succeeded(ILogger logger, DateTimeOffset now)
    {
        DateTimeOffset since;
        int calls;
        lock (_lock)
        {
            // A success while the link is up does nothing, so LinkRestored is raised only on a
            // change from down to up.
            if (_downSince is null)
                return;
            since = _downSince.Value;
            calls = _failedCalls;
            _downSince = null;
            _failedCalls = 0;
        }
        logger.Information("The link to the GaldaTro platform is back after {Duration:g}; {Calls} calls failed while it was down",
            now - since, calls);

        // The link is back, and whatever failed to get through is worth speaking
        // to right away rather than on the next schedule of each job.
        try { LinkRestored?.Invoke(); }
        catch (Exception ex) { logger.Warning(ex, "A handler for the link coming back failed"); }
    }

    /// Raised once, when the link comes back after a down period. An exception
    /// from a handler is logged as a warning.
    public event Action LinkRestored;

    public void Reset()
    {
        lock (_lock)
        {
            // _lastReport is not cleared, but it does not matter, because the next failure is
            // treated as the first one and sets it again.
            _downSince = null;
            _failedCalls = 0;
        }
    }
}
