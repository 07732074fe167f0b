using Microsoft.Extensions.Logging;

namespace Patch.Management.Core.Helpers.Logging;

/// <summary>
/// A check that keeps failing logs its cause once, then only at Debug until it succeeds again or the
/// cause changes; a failure that lasts is raised again every <see cref="RepeatWarningEvery"/>.
/// </summary>
public sealed class RepeatedFailureLog
{
    /// <summary>How often an unchanged failure at Warning or above is raised again.</summary>
    public static readonly TimeSpan RepeatWarningEvery = TimeSpan.FromHours(1);

    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private int _failures;
    private string? _lastCause;
    private DateTimeOffset _lastLoud;

    public RepeatedFailureLog(ILogger logger, TimeProvider? time = null)
    {
        _logger = logger;
        _time = time ?? TimeProvider.System;
    }

    public bool IsFailing { get { lock (_lock) return _failures > 0; } }

    /// <summary>Records a failure at Warning; returns the level it was written at.</summary>
    public LogLevel Failure(string cause, string messageTemplate, params object?[] args)
        => Failure(LogLevel.Warning, cause, messageTemplate, args);

    /// <summary>
    /// Records a failure: the first, one with a changed cause, and (at Warning or above) a repeat
    /// after <see cref="RepeatWarningEvery"/> are written at <paramref name="firstLevel"/>; every
    /// other repeat at Debug. Returns the level it was written at.
    /// </summary>
    public LogLevel Failure(LogLevel firstLevel, string cause, string messageTemplate, params object?[] args)
    {
        int failed;
        bool raise;
        var now = _time.GetUtcNow();
        lock (_lock)
        {
            // The count goes on across cause changes; only Success sets it back to zero.
            failed = ++_failures;
            raise = _lastCause != cause
                || (firstLevel >= LogLevel.Warning && now - _lastLoud >= RepeatWarningEvery);
            _lastCause = cause;
            if (raise) _lastLoud = now;
        }

        if (raise)
        {
            var suffix = failed == 1
                ? " Retrying; until it works, further failures are logged at Debug."
                : " (failed attempt {FailedAttempts}; still retrying)";
            _logger.Log(firstLevel, messageTemplate + suffix, failed == 1 ? args : Append(args, failed));
            return firstLevel;
        }
        _logger.LogDebug(messageTemplate + " (failed attempt {FailedAttempts})", Append(args, failed));
        return LogLevel.Debug;
    }

    /// <summary>
    /// Records a success. Writes the recovery at Information and returns true only when failures
    /// preceded it.
    /// </summary>
    public bool Success(string recoveredTemplate, params object?[] args)
    {
        int failed;
        lock (_lock)
        {
            failed = _failures;
            _failures = 0;
            // The next failure counts as a changed cause, so it is raised whatever the time.
            _lastCause = null;
        }
        if (failed == 0) return false;
        _logger.LogInformation(recoveredTemplate + " (after {FailedAttempts} failed attempt(s))", Append(args, failed));
        return true;
    }

    private static object?[] Append(object?[]? args, int count)
    {
        var withCount = new object?[(args?.Length ?? 0) + 1];
        args?.CopyTo(withCount, 0);
        withCount[^1] = count;
        return withCount;
    }
}
