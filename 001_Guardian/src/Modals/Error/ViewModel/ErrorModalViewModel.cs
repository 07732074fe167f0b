using System.ServiceProcess;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Guardian.Commands;
using Guardian.Helpers;
using Guardian.Stores.Interfaces;
using Guardian.ViewModels;

namespace Guardian.Modals.Error.ViewModel;

/// <summary>
/// ViewModel to display errors
/// </summary>
public class ErrorModalViewModel : ViewModelBase
{
    private const string ServiceName = "SelroRioEndpointServer";
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan StartPoll = TimeSpan.FromSeconds(1);

    private readonly ISnapshotStore _snapshots;
    private readonly DispatcherTimer _checkTimer;

    private ServerServiceState _state = ServerServiceState.Unknown;
    private int _countNotRunning;

    // one probe of the service at a time
    private bool _checking;

    // the modal has been raised and not yet dismissed
    private bool _dialogShown;

    private bool _starting;
    private bool _startFailed;

    /// <summary>True while the modal is raised.</summary>
    public bool DialogShown
    {
        get => _dialogShown;
        private set
        {
            if (_dialogShown == value)
            {
                return;
            }

            _dialogShown = value;
            OnPropertyChanged(nameof(DialogShown));
        }
    }

    /// <summary>The message shown on the modal.</summary>
    public string ErrorMessage => ServerServiceAdvice.Message(_state, _startFailed);

    /// <summary>True when the service can be started from here.</summary>
    public bool CanStartService => ServerServiceAdvice.CanStart(_state, _starting);

    /// <summary>True when a restart is all that can help.</summary>
    public bool ShowRestartHint => ServerServiceAdvice.ShowRestartHint(_state, _startFailed);

    /// <summary>The hint shown when a restart might help.</summary>
    public string RestartHint => "If it does not start, restart the PC.";

    /// <summary>True while the service is being started.</summary>
    public bool IsStarting => _starting;

    /// <summary>Starts the service from the modal's button.</summary>
    public ICommand StartServiceCommand { get; }

    /// <summary>Ends the console, as the tray's "Close console" does; the tray icon leaves on exit.</summary>
    public ICommand QuitCommand { get; } = new ButtonCommandHandler(_ => System.Windows.Application.Current.Shutdown());

    public ErrorModalViewModel(ISnapshotStore snapshots)
    {
        _snapshots = snapshots;
        StartServiceCommand = new ButtonCommandHandler(_ => _ = StartServiceAsync());
        _checkTimer = new DispatcherTimer { Interval = CheckInterval };
        _checkTimer.Tick += (_, _) => _ = CheckServiceAsync();

        _snapshots.PropertyChanged += OnSnapshotStoreChanged;
        UpdateWatch();
    }

    private void OnSnapshotStoreChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ISnapshotStore.IsLive) or nameof(ISnapshotStore.IsReachable))
        {
            UpdateWatch();
        }
    }

    // The daemon has taken over, stop asking after the service
    private void UpdateWatch()
    {
        // A live, reachable snapshot store means the service is not needed. Polling stops, the
        // miss count resets, and any raised modal is dismissed.
        if (_snapshots.IsLive && _snapshots.IsReachable)
        {
            _checkTimer.Stop();
            _countNotRunning = 0;
            DialogShown = false;
            return;
        }

        // Checking IsEnabled first avoids restarting the timer, which would push the next tick
        // back by a full interval.
        if (!_checkTimer.IsEnabled)
        {
            _checkTimer.Start();
        }
    }

    // One probe at a time; the modal is raised after two misses in a row
    private async Task CheckServiceAsync()
    {
        // Timer ticks and the post-start check can overlap. This flag drops a probe while another
        // is awaiting, so the miss count is not bumped twice.
        if (_checking)
        {
            return;
        }

        _checking = true;

        try
        {
            // The status query runs off the UI thread. The await resumes on the dispatcher, so
            // fields and property changes stay on it.
            var state = await Task.Run(QueryServiceState);
            SetState(state);

            // A running service clears the miss count and a past start failure, so the modal
            // reopens with fresh advice.
            if (state == ServerServiceState.Running)
            {
                _countNotRunning = 0;
                _startFailed = false;
                DialogShown = false;
            }
            else if (++_countNotRunning >= 2)
            {
                DialogShown = true;
            }
        }
        finally
        {
            _checking = false;
        }
    }

    // The service by name, with the service control API
    private static ServerServiceState QueryServiceState()
    {
        // Any query failure maps to a state rather than throwing, because the caller runs from a
        // fire-and-forget timer tick.
        try
        {
            using var service = new ServiceController(ServiceName);

            return service.Status switch
            {
                ServiceControllerStatus.Running => ServerServiceState.Running,
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending
                    => ServerServiceState.Starting,
                ServiceControllerStatus.Stopped => ServerServiceState.Stopped,
                ServiceControllerStatus.StopPending => ServerServiceState.Stopping,
                _ => ServerServiceState.Unknown,
            };
        }
        catch (InvalidOperationException ex) when (ex.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 })
        {
            // ERROR_SERVICE_DOES_NOT_EXIST, the agent is not installed here
            return ServerServiceState.NotInstalled;
        }
        catch (InvalidOperationException)
        {
            // the service could not be queried
            return ServerServiceState.Unknown;
        }
    }

    // The button: start the service if stopped, then wait for it to run
    private async Task StartServiceAsync()
    {
        // This repeats the button's visibility rule, so a second click while starting does
        // nothing.
        if (!CanStartService)
        {
            return;
        }

        _starting = true;
        _startFailed = false;
        // Refresh hides the start button and clears any earlier failure text before the slow wait
        // begins.
        Refresh();

        try
        {
            _startFailed = !await Task.Run(() =>
            {
                try
                {
                    using var service = new ServiceController(ServiceName);

                    // The service is only started when it is stopped. Any other state just waits
                    // for it to reach Running.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                    }

                    // The service is polled once a second for up to 90 seconds. It succeeds on
                    // Running and fails early if it falls back to Stopped.
                    var deadline = DateTime.UtcNow + StartTimeout;

                    while (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(StartPoll);
                        service.Refresh();

                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            return true;
                        }

                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            return false;
                        }
                    }

                    // The deadline passing without Running counts as a failed start.
                    return false;
                }
                catch (Exception ex) when (ex is InvalidOperationException
                                               or System.ServiceProcess.TimeoutException
                                               or System.ComponentModel.Win32Exception)
                {
                    // not asked to start, or the service could not start
                    return false;
                }
            });
        }
        finally
        {
            // Reset in finally so the button comes back even if the wait throws something not
            // caught above.
            _starting = false;
            Refresh();
        }

        // Probe at once instead of waiting for the next tick. This either dismisses the modal or
        // shows the restart advice with the new state.
        await CheckServiceAsync();
    }

    private void SetState(ServerServiceState state)
    {
        // Skip notifications when nothing changed, since probes repeat every 15 seconds.
        if (_state == state)
        {
            return;
        }

        _state = state;
        Refresh();
    }

    private void Refresh()
    {
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(CanStartService));
        OnPropertyChanged(nameof(ShowRestartHint));
        OnPropertyChanged(nameof(IsStarting));
    }

    /// <summary>
    /// Unhook from the store, which can outlive this view model; otherwise its events would keep
    /// this instance alive and restart the timer.
    /// </summary>
    public override void Dispose()
    {
        _checkTimer.Stop();
        _snapshots.PropertyChanged -= OnSnapshotStoreChanged;
        base.Dispose();
    }
}
