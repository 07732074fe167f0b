using System.Collections.Generic;

namespace Guardian.Helpers;

/// <summary>What to do with a network error the tray noticed.</summary>
public enum ErrorDialogAction
{
    /// <summary>Show the dialog now.</summary>
    ShowDialog,

    /// <summary>The dialog is on screen already; count the repeat, do not stack another one.</summary>
    Suppress,

    /// <summary>The process is already exiting; do nothing.</summary>
    Exiting,

    /// <summary>A burst of repeated errors: show one final message, then exit.</summary>
    ShowFinalDialogAndExit
}

/// <summary>
/// The tray's network error dialog discipline. The caller asks before every dialog:
/// <list type="bullet">
/// <item>while a dialog is on screen, repeats are counted, never stacked;</item>
/// <item>an error while a dialog is open or within <see cref="RepeatGrace"/> after it closed
/// belongs to the same outage; any later error starts a new outage;</item>
/// <item>more than <see cref="BurstLimit"/> errors of one outage inside
/// <see cref="BurstWindow"/> make the tray exit, after a final message or once the open
/// dialog closes.</item>
/// </list>
/// </summary>
public sealed class ErrorDialogGate
{
    /// <summary>More than this many errors of one outage inside <see cref="BurstWindow"/> end the process.</summary>
    public const int BurstLimit = 3;

    /// <summary>The burst window: the repeated errors must land this close together.</summary>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromSeconds(10);

    /// <summary>Errors within this time after a dialog closes count as the same outage.</summary>
    public static readonly TimeSpan RepeatGrace = TimeSpan.FromSeconds(1);

    private readonly Queue<DateTimeOffset> _recent = [];

    private bool _dialogOpen;
    private bool _exitPending;
    private bool _exiting;
    private DateTimeOffset? _closedAt;

    /// <summary>How many errors arrived while a dialog was already on screen.</summary>
    public int SuppressedWhileOpen { get; private set; }

    /// <summary>
    /// Errors with countsTowardsBurst false never count toward a burst, but they still show a
    /// dialog or are suppressed.
    /// </summary>
    public ErrorDialogAction OnError(DateTimeOffset now, bool countsTowardsBurst)
    {
        if (_exiting)
            return ErrorDialogAction.Exiting;

        var burst = false;
        // The same outage: a dialog is open, or the last one closed within the grace.
        var sameOutageRepeat = _dialogOpen || (_closedAt is { } closed && now - closed <= RepeatGrace);

        // The first error of a new outage is not queued. Only repeats are counted, so the first
        // error plus four repeats inside the window exceed BurstLimit.
        if (countsTowardsBurst && !sameOutageRepeat)
            _recent.Clear(); // a new outage: the count starts over
        else if (countsTowardsBurst)
        {
            _recent.Enqueue(now);
            // Drops stamps more than BurstWindow older than now. Only repeats within the last ten
            // seconds count.
            while (_recent.Count > 0 && now - _recent.Peek() > BurstWindow)
                _recent.Dequeue();
            burst = _recent.Count > BurstLimit;
        }

        // While a dialog is open, a burst only arms the exit. The process leaves once DialogClosed
        // reports it.
        if (_dialogOpen)
        {
            if (burst)
                _exitPending = true;
            SuppressedWhileOpen++;
            return ErrorDialogAction.Suppress;
        }

        if (burst)
        {
            // From here on every call returns Exiting.
            _exiting = true;
            return ErrorDialogAction.ShowFinalDialogAndExit;
        }

        // Marked open before the caller shows the dialog, so errors raised while it is showing are
        // suppressed.
        _dialogOpen = true;
        return ErrorDialogAction.ShowDialog;
    }

    /// <summary>
    /// The open dialog has closed. Returns true when an exit was armed while it was open.
    /// </summary>
    public bool DialogClosed(DateTimeOffset now, out int suppressed)
    {
        _dialogOpen = false;
        _closedAt = now; // the grace window opens only once the user has answered
        suppressed = SuppressedWhileOpen;
        // The count is per dialog and starts over for the next one.
        SuppressedWhileOpen = 0;
        if (!_exitPending)
            return false;
        _exiting = true;
        return true; // exit now
    }
}
