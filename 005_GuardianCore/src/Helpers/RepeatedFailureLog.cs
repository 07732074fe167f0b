using Serilog;
using Serilog.Events;
using System;

namespace Guardian.Core.Helpers;

/// One job failing, or a health probe coming back amber, logs its full cause
/// once - and then only as Debug until something succeeds again. A job that
/// fails every ten minutes writes six identical entries an hour otherwise;
/// left alone, that repetition is what buries the entries that name a problem.
public sealed class RepeatedFailureLog
{
    /// The cause is repeated even while it does not change, after an hour at
    /// the raised level - a failure that has lasted a day is not
    /// "since a minute ago" any more, and should not be claiming it is.
    public static readonly TimeSpan RepeatWarningEvery = TimeSpan.FromHours(1);

    private readonly ILogger _fixedLogger;
    private readonly Type _sourceContext;
    private readonly Func<DateTime> _utcNow;

    private readonly object _lock = new();
    private int _failures;
    private string _lastCause;
    private DateTime _lastLoudUtc;

    public RepeatedFailureLog(ILogger logger, Func<DateTime> utcNow = null)
    {
        _fixedLogger = logger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// For a job that only has its type: each entry is bound to the job's own
    /// source context, exactly as the <b>Log.ForContext{T}()</b> call it
    /// replaces bound it - the "[source]" tag on every entry depends on that.
    public RepeatedFailureLog(Type sourceContext)
    {
        _sourceContext = sourceContext;
        _utcNow = () => DateTime.UtcNow;
    }

    /// <summary>
    /// The logger is resolved on every call, so entries follow whatever global Log is in place at
    /// that moment.
    /// </summary>
    private ILogger Logger => _fixedLogger ?? Log.ForContext(_sourceContext);

    public bool IsFailing { get { lock (_lock) return _failures > 0; } }

    /// Records a failure at Warning: the first one, one whose cause has changed,
    /// and a repeat after <see cref="RepeatWarningEvery"/> go out at that level;
    /// every other repeat only at Debug. Returns the level it wrote at: Debug means
    /// the failure is ordinary for now, which a caller that was going to record
    /// the same thing a second time can use as its cue to leave it out.
    public LogEventLevel Failure(string cause, string messageTemplate, params object[] args)
        => Failure(LogEventLevel.Warning, cause, messageTemplate, args);

    /// As above, with the level the raised entries are written at. A repeat with
    /// the same cause is raised again after <see cref="RepeatWarningEvery"/> only
    /// when that level is Warning or higher; a changed cause is always raised.
    public LogEventLevel Failure(LogEventLevel firstLevel, string cause, string messageTemplate, params object[] args)
    {
        int failed;
        bool raise;
        DateTime now = _utcNow();
        lock (_lock)
        {
            // The count keeps rising across cause changes; only Success sets it back to zero.
            failed = ++_failures;
            // A cause that differs from the last one is always raised. At levels below Warning, a
            // repeat of the same cause is never raised again.
            raise = _lastCause != cause
                || ((int)firstLevel >= (int)LogEventLevel.Warning && now - _lastLoudUtc >= RepeatWarningEvery);
            _lastCause = cause;
            if (raise)
                _lastLoudUtc = now;
        }

        if (raise)
        {
            // The first entry uses the caller's arguments unchanged. Later entries add the count
            // as a final argument, bound to {FailedAttempts} in the suffix.
            string suffix = failed == 1 ? " Retrying; until it works, further failures are logged at Debug." : " (failed attempt {FailedAttempts}; still retrying)";
            Logger.Write(firstLevel, messageTemplate + suffix, failed == 1 ? args : Append(args, failed));
            return firstLevel;
        }
        Logger.Debug(messageTemplate + " (failed attempt {FailedAttempts})", Append(args, failed));
        return LogEventLevel.Debug;
    }

    /// Records a success, which recovers from whatever failure preceded it:
    /// goes to Information, only logs anything if there was a failure to
    /// recover from, and resets the level to raise the next one at.
    public bool Success(string recoveredTemplate, params object[] args)
    {
        int failed;
        lock (_lock)
        {
            failed = _failures;
            _failures = 0;
            // Clearing the cause makes the next failure count as changed, so it is raised whatever
            // the time since _lastLoudUtc.
            _lastCause = null;
        }
        if (failed == 0)
            return false;

        Logger.Information(recoveredTemplate + " (after {FailedAttempts} failed attempt(s))", Append(args, failed));
        return true;
    }

    private static object[] Append(object[] args, int count)
    {
        // Null arguments give an array of one element holding only the count.
        object[] withCount = new object[(args?.Length ?? 0) + 1];
        args?.CopyTo(withCount, 0);
        withCount[withCount.Length - 1] = count;
        return withCount;
    }
}
