using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using Guardian.Core.Helpers;
using Serilog;
using Serilog.Events;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// Whether the server is reachable, for the logging. It keeps two things from happening at once:
/// the transitions are logged once each, and while the server is down each kind of request is
/// tried the way it always was and the failure is noted at the quiet level, so the server is
/// retried in full when it returns.
/// </summary>
public sealed class ServerLink
{
    /// <summary>
    /// How often a continuing outage is reported again; never per failure.
    /// </summary>
    public static readonly TimeSpan ReminderInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Silence after which a link treats the endpoint as moved: the pin is forgotten and the
    /// server re-discovered.
    /// </summary>
    public static readonly TimeSpan ForgetPinAfter = TimeSpan.FromMinutes(10);

    /// <summary>Spacing between scheduled discovery probes while the server is down.</summary>
    public static readonly TimeSpan ProbeAfter = TimeSpan.FromMinutes(2);

    /// <summary>
    /// One process-wide instance; IsUnreachable and IsOwnCancellation read its stopping state.
    /// </summary>
    public static ServerLink Shared { get; } = new();

    private readonly object _lock = new();
    private DateTimeOffset? _downSince;
    private DateTimeOffset _lastReport = DateTimeOffset.MinValue;
    private int _failedCalls;

    // Set on system shutdown. Read together with the process-wide shutdown flag, so even an
    // instance that never heard the local signal stops.
    private int _stopping;

    private DateTimeOffset _lastBack = DateTimeOffset.MinValue;
    private DateTimeOffset _lastProbe = DateTimeOffset.MinValue;

    /// <summary>True once the OS has started shutting down; nothing nears the server after.</summary>
    public bool IsStopping => Volatile.Read(ref _stopping) == 1 || SystemShutdown.HasStarted;

    public void MarkStopping() => Volatile.Write(ref _stopping, 1);

    /// <summary>Whether the server has been reported unreachable since the last time it was reached.</summary>
    public bool IsDown
    {
        get
        {
            lock (_lock)
            {
                return _downSince is not null;
            }
        }
    }

    /// <summary>
    /// The ceiling on noise for a failure while the server is down: transitions and the ceiling
    /// still surface, individual retries do not.
    /// </summary>
    public LogEventLevel Quiet(LogEventLevel whenUp) => IsDown ? LogEventLevel.Debug : whenUp;

    /// <summary>
    /// How long the link has been down, for deciding whether to keep trying at all.
    /// Null while the server is reachable.
    /// </summary>
    public TimeSpan? DownFor(DateTimeOffset now)
    {
        lock (_lock)
        {
            return _downSince is { } since ? now - since : null;
        }
    }

    /// <summary>
    /// True when an exception says the server is unreachable, rather than that the work failed:
    /// a 503 anywhere in the chain, or whatever PortalLink treats as a link failure.
    /// </summary>
    public static bool IsUnreachable(Exception exception, CancellationToken ct = default)
    {
        // A cancellation while we are stopping is not an outage. Any other cancellation, such as
        // an HTTP timeout, still goes on to the checks below.
        if (IsCancellation(exception))
        {
            // A cancellation from our own shutdown says nothing about the server.
            if (ct.IsCancellationRequested || Shared.IsStopping)
            {
                return false;
            }
        }

        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException { StatusCode: HttpStatusCode.ServiceUnavailable })
            {
                return true;
            }
        }

        return PortalLink.IsLinkFailure(exception);
    }

    /// <summary>
    /// True when a cancellation came from our own shutdown. A stop is not a reason to rediscover,
    /// repin, or call the server down.
    /// </summary>
    public static bool IsOwnCancellation(Exception exception, CancellationToken ct = default)
        => IsCancellation(exception) && (ct.IsCancellationRequested || Shared.IsStopping);

    private static bool IsCancellation(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is OperationCanceledException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True once per <see cref="ProbeAfter"/> if the server has been down that long, and only then.
    /// </summary>
    public bool TakeProbeTurn(DateTimeOffset now)
    {
        lock (_lock)
        {
            // All three must hold: the link is down, it has been down at least ProbeAfter, and the
            // last probe was at least ProbeAfter ago. For example, down at 10:00 gives the first
            // turn at 10:02 and the next at 10:04.
            if (_downSince is null || (now - _downSince.Value) < ProbeAfter || (now - _lastProbe) < ProbeAfter)
            {
                return false;
            }

            _lastProbe = now;
            return true;
        }
    }

    /// <summary>
    /// A call failed. Only an outage reports it, once per reminder window while the link stays down,
    /// so the server is reported as still unreachable rather than going quiet.
    /// </summary>
    public void Failed(ILogger logger, string what, string server, Exception? exception)
        => Failed(logger, what, server, exception?.GetBaseException().Message, DateTimeOffset.UtcNow);

    /// <summary>
    /// Like Failed, but a call that started before the server was last back is only noted at the
    /// debug level: the outage it describes no longer exists.
    /// </summary>
    public void FailedCall(ILogger logger, string what, string server, Exception? exception, DateTimeOffset started)
    {
        lock (_lock)
        {
            // _lastBack is MinValue until the first recovery, so before then every failure goes
            // through.
            if (started < _lastBack)
            {
                logger.Debug(
                    "Guardian server: {What} failed after the server was back, on a call from before ({Reason})",
                    what, exception?.GetBaseException().Message);
                return;
            }
        }

        Failed(logger, what, server, exception);
    }

    /// <summary>The outage-state mechanism. Time is a parameter so its tests can pace it.</summary>
    public void Failed(ILogger logger, string what, string server, string? reason, DateTimeOffset now)
    {
        bool opened;
        bool report;
        DateTimeOffset since;
        int calls;

        lock (_lock)
        {
            _failedCalls++;

            opened = _downSince is null;
            if (opened)
            {
                _downSince = now;
            }

            // The opening failure is already logged as a warning, so a reminder needs a full
            // ReminderInterval since the last warning. For example, down at 10:00 gives reminders
            // at or after 11:00 and 12:00.
            report = !opened && (now - _lastReport) >= ReminderInterval;
            if (opened || report)
            {
                _lastReport = now;
            }

            // Never null here, because the branch above sets it when it was null.
            since = _downSince!.Value;
            calls = _failedCalls;
        }

        // The logging runs outside the lock so slow sinks do not hold up other callers.
        server = string.IsNullOrEmpty(server) ? "the pinned address" : server;

        if (opened)
        {
            logger.Warning(
                "The Guardian server at {Server} cannot be reached: {What} failed ({Reason}). The client keeps trying on its own schedule; this is reported again when the server is back",
                server, what, reason);
        }
        else if (report)
        {
            logger.Warning(
                "The Guardian server at {Server} still cannot be reached, since {Since:u}; {Calls} calls failed. Last: {What} ({Reason})",
                server, since, calls, what, reason);
        }
        else
        {
            logger.Debug("Guardian server at {Server} unreachable: {What} failed ({Reason})", server, what, reason);
        }
    }

    /// <summary>
    /// A request was answered, so the link is no longer evidence of an outage. The one exception
    /// is a 503, which is the server announcing it is not up.
    /// </summary>
    public bool Answered(ILogger logger, string what, string server, HttpResponseMessage response)
    {
        // A 503 counts as a failure even though the server answered, so it opens or extends an
        // outage.
        if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            Failed(logger, what, server, "503, the server is starting", DateTimeOffset.UtcNow);
            return false;
        }

        Succeeded(logger);
        return true;
    }

    public void Succeeded(ILogger logger) => Succeeded(logger, DateTimeOffset.UtcNow);

    public void Succeeded(ILogger logger, DateTimeOffset now)
    {
        DateTimeOffset since;
        int calls;

        lock (_lock)
        {
            // When the link is already up nothing is logged, so only the recovery transition
            // reports.
            if (_downSince is null)
            {
                return;
            }

            since = _downSince.Value;
            calls = _failedCalls;

            _downSince = null;
            _failedCalls = 0;

            // What FailedCall compares a call's start with.
            _lastBack = now;
        }

        TimeSpan down = now - since;
        logger.Information(
            "The Guardian server is back after {Duration:l}; {Calls} calls failed while it was unreachable",
            $"{(int)down.TotalMinutes}:{down.Seconds:00}",
            calls);
    }

    /// <summary>
    /// Back to the start. For tests.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _downSince = null;
            _failedCalls = 0;
            _lastBack = DateTimeOffset.MinValue;
            _lastProbe = DateTimeOffset.MinValue;
        }

        // The stopping flag is reset outside the lock, since it is not guarded by _lock.
        Volatile.Write(ref _stopping, 0);
    }
}
