using System;
using System.Windows.Threading;

namespace Guardian.Helpers;

/// <summary>
/// One shared UI-thread ticker ("5 minutes ago" style age chips) instead of one timer per view.
/// </summary>
public static class UiClock
{
    private static DispatcherTimer? _timer;
    public static event EventHandler? Tick
    {
        add
        {
            _tick += value;
            // The timer is created on the first subscription, so it ticks on the dispatcher of
            // that thread.
            if (_timer == null)
            {
                _timer = new DispatcherTimer(DispatcherPriority.Background) {Interval = TimeSpan.FromSeconds(30)};
                // _tick is read at each tick, so handlers added later are included.
                _timer.Tick += (s, e) => _tick?.Invoke(s, e);
            }

            if (!_timer.IsEnabled)
                _timer.Start();
        }
        remove
        {
            _tick -= value;
            // The timer stops when the last handler leaves, and the next add starts it again.
            if (_tick == null)
                _timer?.Stop();
        }
    }

    private static EventHandler? _tick;
}
