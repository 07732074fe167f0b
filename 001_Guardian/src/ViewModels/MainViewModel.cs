/*
 * Hosts the application shell. It exposes the current page from the navigation store along with
 * the sidebar, header, dialog and navigator, and it drives tray balloons and periodic server
 * checks. A 15-second dispatcher timer refetches balloon data only when a new snapshot, an unmute
 * or the five-minute safety interval makes it due, and it shows at most one queued balloon per
 * tick. A 15-minute timer and snapshot changes trigger the news refresh and the multiple-server
 * check, which are gated by snapshot version and reachability. Balloon fetches and the
 * multiple-server check share one message queue. Mute and license-type changes clear that queue.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Helpers;
using Guardian.Modals.EmailUpdates.ViewModel;
using Guardian.Modals.Error.ViewModel;
using Guardian.Services;
using Guardian.Services.Interfaces;
using Guardian.Stores;
using Guardian.Stores.Interfaces;
using Guardian.SystemTray;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;

namespace Guardian.ViewModels;

public class MainViewModel : ViewModelBase {
    private readonly NavigationStore _navigationstore;
    private readonly IStartupService _startupService;
    private readonly IConsoleSettingsStore _settings;
    private readonly INotificationMuteStore _mute;
    private readonly ISnapshotStore _snapshots;
    private readonly IEmailUpdateService _emailUpdates;
    /// <summary>
    /// With the 10-second interval, the first attempt runs at once and up to 29 more follow, so
    /// retries stop after about 290 seconds of waiting.
    /// </summary>
    private const int FirstStartAttempts = 30;
    private static readonly TimeSpan FirstStartRetryInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BalloonSafetyInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The same snapshot version re-runs server checks only after this interval, so with an
    /// unchanged snapshot the 15-minute tick acts roughly every fourth time.
    /// </summary>
    private static readonly TimeSpan ServerChecksSafetyInterval = TimeSpan.FromMinutes(60);
    private static readonly TimeSpan ServerChecksTick = TimeSpan.FromMinutes(15);
    /// <summary>
    /// This is tracked separately from _serverChecksVersion, so balloons and server checks each
    /// decide on their own when a version is new.
    /// </summary>
    private string? _balloonSnapshotVersion;

    public ViewModelBase? CurrentViewModel => _navigationstore.CurrentViewModel;
    public SidebarViewModel Sidebar { get; }
    public HeaderViewModel Header { get; }
    public IDialogService Dialog { get; }
    public IPageNavigator Navigator { get; }
    private readonly IBalloonService _balloonService;
    /// <summary>
    /// Keyed by message text, so TryAdd keeps only the first entry when the same text is queued
    /// twice.
    /// </summary>
    private readonly Dictionary<string, BalloonMessage> _balloonMessagesList;
    private readonly DispatcherTimer _balloonTimer;
    private readonly DispatcherTimer _serverChecksTimer;
    private string? _serverChecksVersion;
    /// <summary>
    /// These are per-message cooldown stamps; null means never shown and is compared as
    /// DateTime.MinValue.
    /// </summary>
    private DateTime? _lastTimeRmmMessageShown;
    private DateTime? _lastTimeEsetInstalledMessageShown;
    private DateTime? _lastTimeOutOfDateMessageShown;
    private DateTime? _lastTimeNoLicenseMessageShown;
    private DateTime? _lastTimeRogueMessageShown;
    private DateTime? _lastTimeUpdateMessageShown;
    private DateTime? _lastTimeMultipleServerWarningShown;
    public INotificationService NotificationService { get; }
    public ErrorModalViewModel ErrorModal { get; }

    // The balloons refetch when a fresh snapshot arrives. The safety
    // interval covers the first fetch after startup and any missed change.
    private bool _balloonFetchDue = true;
    /// <summary>
    /// MinValue makes the safety interval count as already elapsed on the first check.
    /// </summary>
    private DateTime _lastBalloonFetchUtc = DateTime.MinValue;
    private DateTime _lastServerChecksUtc = DateTime.MinValue;
    public MainViewModel(NavigationStore navigationStore, IBalloonService balloonService, IStartupService startupService, INotificationService notificationService, ErrorModalViewModel errorModalViewModel, SidebarViewModel sidebar, HeaderViewModel header, IDialogService dialog, IPageNavigator navigator, IConsoleSettingsStore settings, INotificationMuteStore mute, ISnapshotStore snapshots, IEmailUpdateService emailUpdates) {
        _emailUpdates = emailUpdates;
        _snapshots = snapshots;
        // Both event subscriptions here are removed again in Dispose.
        _snapshots.Changed += OnSnapshotChanged;
        _navigationstore = navigationStore;
        Sidebar = sidebar;
        Header = header;
        Dialog = dialog;
        Navigator = navigator;
        _settings = settings;
        _mute = mute;
        _mute.PropertyChanged += OnMuteChanged;
        _startupService = startupService;
        _balloonService = balloonService;
        _navigationstore.CurrentViewModelChanged += OnCurrentViewModelChanged;
        _balloonMessagesList = new Dictionary<string, BalloonMessage>();
        NotificationService = notificationService;
        ErrorModal = errorModalViewModel;

        // A 15-second tick shows queued balloons one at a time; the data
        // itself is only refetched when a new snapshot makes it due.
        _balloonTimer = StartTimer(TimeSpan.FromSeconds(15), () => LoadBalloonMessages());
        _balloonTimer.Start();
        LoadBalloonMessages();

        // Server checks do not run here; they wait for a snapshot change or the first 15-minute
        // tick.
        _serverChecksTimer = StartTimer(ServerChecksTick, RunServerChecksIfDue);
        _serverChecksTimer.Start();

        LicenseTypeService.Instance.PropertyChanged += LicenseService_PropertyChanged;

        ProductNaming.PublishProductName();
    }

    /// <summary>
    /// Offers the e-mail updates setup until an update method is configured,
    /// retrying while the server is not yet reachable.
    /// </summary>
    public async Task RunFirstStartChecksAsync() {
        for (int attempt = 1; attempt <= FirstStartAttempts; attempt++) {
            if (attempt > 1) await Task.Delay(FirstStartRetryInterval);
            // Suppression gate: don't pop up while another modal is already open.
            if (Dialog.IsOpen) continue;
            try {
                if (await _emailUpdates.IsUpdateMethodConfigured()) break;
            } catch (Exception ex) when (ex is ServerUnreachableException or HttpRequestException or JsonException or TaskCanceledException) {
                continue;
            }
            // Re-check after the round trip: a modal may have opened meanwhile.
            if (Dialog.IsOpen) continue;
            // The view model is disposed when ShowAsync completes, that is, after the modal
            // closes.
            using var viewModel = new EmailUpdatesModalViewModel(_emailUpdates);
            await Dialog.ShowAsync(new Modals.EmailUpdates.EmailUpdatesModal { DataContext = viewModel });
            // The modal is offered at most once per run, whatever the user chooses in it.
            break;
        }
    }

    private void LicenseService_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName != nameof(LicenseTypeService.LicenseType))
            return;
        // Marshals to the dispatcher thread, where the timers also touch the queue.
        System.Windows.Application.Current.Dispatcher.Invoke(() => {
            ProductNaming.PublishProductName();
            // Drops balloons worded with the previous product name; LoadBalloonMessages queues
            // fresh ones only if a fetch is already due.
            _balloonMessagesList.Clear();
            LoadBalloonMessages();
        });
    }

    private void OnSnapshotChanged(object? sender, EventArgs e) {
        var version = _snapshots.Current?.Version;
        if (version == null) return;
        // An unchanged version leaves the balloon flag alone but still passes to
        // RunServerChecksIfDue, which applies its own version and interval gate.
        if (version != _balloonSnapshotVersion) {
            _balloonSnapshotVersion = version;
            _balloonFetchDue = true;
        }
        RunServerChecksIfDue();
    }

    private void OnMuteChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName != nameof(INotificationMuteStore.IsMuted)) return;
        // Muting drops the pending balloons; unmuting re-runs both batches
        // for the current snapshot.
        _balloonMessagesList.Clear();
        if (_mute.IsMuted) return;
        _balloonFetchDue = true;
        // Nulling the version lets the next snapshot change or tick pass the version gate at once;
        // nothing runs here directly.
        _serverChecksVersion = null;
    }

    // Balloons are a convenience; notifications off or muted in the
    // console means the operator wants silence.
    private bool BalloonsSuppressed => !_settings.Notifications || _mute.IsMuted;

    private void RunServerChecksIfDue() {
        // A newer snapshot refires; the same version only after the safety
        // interval. An unreachable server keeps the last snapshot visible,
        // so it must not count as reached.
        var version = _snapshots.Current?.Version;
        if (version == null || !_snapshots.IsReachable) return;
        // Example: with checks last run at 10:00 for version "A", a tick at 10:45 with "A"
        // returns, while a tick at 11:00 or a change to "B" runs them.
        if (version == _serverChecksVersion && DateTime.UtcNow - _lastServerChecksUtc < ServerChecksSafetyInterval) return;
        _serverChecksVersion = version;
        _lastServerChecksUtc = DateTime.UtcNow;
        // Both tasks are not awaited; each catches its own exceptions.
        _ = CheckCyberNews();
        _ = CheckMultipleServerInstalled();
    }

    private static DispatcherTimer StartTimer(TimeSpan interval, Action tick) {
        var timer = new DispatcherTimer { Interval = interval };
        timer.Tick += (_, _) => tick();
        return timer;
    }

    /// <summary>
    /// Stops both timers before unsubscribing, so no tick or handler runs against a disposed
    /// instance.
    /// </summary>
    public override void Dispose() {
        _balloonTimer.Stop();
        _serverChecksTimer.Stop();
        _snapshots.Changed -= OnSnapshotChanged;
        _mute.PropertyChanged -= OnMuteChanged;
        base.Dispose();
    }

    /// <summary>
    /// Forwards the store's change as a property change so bindings on CurrentViewModel refresh.
    /// </summary>
    private void OnCurrentViewModelChanged() {
        OnPropertyChanged(nameof(CurrentViewModel));
    }

    private async Task LoadBalloonMessages() {
        try {
            if (BalloonsSuppressed) {
                // Drop the backlog so the balloons don't pour out the
                // moment notifications are switched back on.
                _balloonMessagesList.Clear();
                return;
            }
            // For example, a fetch at 10:00 with no new snapshot makes safetyDue true from 10:05
            // onward.
            var safetyDue = DateTime.UtcNow - _lastBalloonFetchUtc >= BalloonSafetyInterval;
            // Fetching only when the queue is empty lets an existing backlog drain before new data
            // is added.
            if (_balloonMessagesList.Count == 0 && (_balloonFetchDue || safetyDue)) {
                // Clearing the flag and stamping the time before the await makes a tick that fires
                // during the fetch skip fetching again.
                _balloonFetchDue = false;
                _lastBalloonFetchUtc = DateTime.UtcNow;
                var messageBalloonData = await _startupService.GetMessageBalloonData();
                // Notifications may have been muted while the fetch was
                // in flight; don't queue balloons that slipped past the
                // check above.
                if (messageBalloonData == null || BalloonsSuppressed) return;

                // Only an explicit true counts as installed; false or null falls through to the
                // not-installed message.
                if (messageBalloonData.IsEsetInstalled == true) {
                    // One-minute cooldown: a message shown at 10:00:00 can be queued again only
                    // after 10:01:00.
                    if (messageBalloonData.RmmDisabled == true && DateTime.UtcNow > (_lastTimeRmmMessageShown ?? DateTime.MinValue).AddMinutes(1))
                    {
                        _balloonMessagesList.TryAdd($"The endpoint protection does not allow {ProductNaming.ProductName()} to manage it (RMM is off or not set up).",
                                                    new BalloonMessage(5000, MessageType.Error, PageKey.Tools, "Open Tools"));
                        _lastTimeRmmMessageShown = DateTime.UtcNow;
                    }
                } else if (DateTime.UtcNow > (_lastTimeEsetInstalledMessageShown ?? DateTime.MinValue).AddMinutes(1)) {
                    _balloonMessagesList.TryAdd($"Endpoint protection is not installed.",
                                                new BalloonMessage(5000, MessageType.Error, PageKey.About, "Support contacts"));
                    _lastTimeEsetInstalledMessageShown = DateTime.UtcNow;
                }

                if (messageBalloonData.ShowNoLicenseMessage == true) {
                    if (DateTime.UtcNow > (_lastTimeNoLicenseMessageShown ?? DateTime.MinValue).AddMinutes(3)) {
                        _balloonMessagesList.TryAdd($"Contact activations@vendor.example to get a valid license file for the endpoint protection.",
                                                    new BalloonMessage(5000, MessageType.Error, PageKey.About, "Support contacts"));
                        _lastTimeNoLicenseMessageShown = DateTime.UtcNow;
                    }
                }

                if (messageBalloonData.NodeOutOfDate == true) {
                    if (DateTime.UtcNow > (_lastTimeOutOfDateMessageShown ?? DateTime.MinValue).AddMinutes(5)) {
                        _balloonMessagesList.TryAdd($"One or more computers on board have an old detection engine.",
                                                    new BalloonMessage(5000, MessageType.Error, PageKey.Computers, "Open Computers on board"));
                        _lastTimeOutOfDateMessageShown = DateTime.UtcNow;
                    }
                }

                if (messageBalloonData.RogueNodesPresent == true) {
                    // Besides the five-minute cooldown, this message needs the license to be known
                    // as full.
                    if (DateTime.UtcNow > (_lastTimeRogueMessageShown ?? DateTime.MinValue).AddMinutes(5) && LicenseTypeService.Instance.IsKnownFull) {
                        _balloonMessagesList.TryAdd($"Unknown devices are on the network. Trust or suppress them in Network discovery.",
                                                    new BalloonMessage(30000, MessageType.Error, PageKey.NetworkDiscovery, "Review devices"));
                        _lastTimeRogueMessageShown = DateTime.UtcNow;
                    }
                }

                if (!string.IsNullOrWhiteSpace(messageBalloonData.NewUpdates)) {
                    if (DateTime.UtcNow > (_lastTimeUpdateMessageShown ?? DateTime.MinValue).AddMinutes(1)) {
                        // The stripped text becomes the queue key, so update notes that are
                        // identical after stripping merge into one entry.
                        _balloonMessagesList.TryAdd(VendorText.Strip(messageBalloonData.NewUpdates),
                                                    new BalloonMessage(5000, MessageType.Information, PageKey.Updates, "Open Updates"));
                        _lastTimeUpdateMessageShown = DateTime.UtcNow;
                    }
                }
            }

            // Shows one message per tick and waits while a custom balloon is open, so the queue
            // drains at most one entry every 15 seconds.
            if (!BalloonsSuppressed && !_balloonService.CustomBalloonOpen() && _balloonMessagesList.Count > 0) {
                var item = _balloonMessagesList.FirstOrDefault();
                // A blank key is not shown but is still removed below, so it cannot block the
                // queue.
                if (!string.IsNullOrWhiteSpace(item.Key)) {
                    _balloonService.AddBalloonMessage(item.Key, item.Value.TimeOut, item.Value.Type, item.Value.Page, item.Value.ActionText);
                }
                // Nothing changes the dictionary between the two FirstOrDefault calls, so this
                // removes the entry just handled.
                _balloonMessagesList.Remove(_balloonMessagesList.FirstOrDefault().Key);
            }
        }
        catch (Exception) {
        }
    }

    private async Task CheckCyberNews() {
        try {
            // Refreshes the sidebar's unread count and, if the news page is open, its list as
            // well.
            await Sidebar.LoadUnreadNews();
            if (CurrentViewModel is NewsViewModel newsViewModel) {
                await newsViewModel.RefreshNews();
            }
        }
        catch {
        }
    }

    private async Task CheckMultipleServerInstalled() {
        try {
            // Uses the balloon queue too, so it adds its warning only when the queue is empty and
            // balloons are not suppressed.
            if (_balloonMessagesList.Count == 0 && !BalloonsSuppressed) {
                var checkMultiple = await _startupService.DoesHaveMultipleServerInstalledDetails();
                if (checkMultiple is true) {
                    // A 15-minute cooldown: even when snapshot changes trigger checks more often,
                    // the warning is queued at most every 15 minutes.
                    if (DateTime.UtcNow > (_lastTimeMultipleServerWarningShown ?? DateTime.MinValue).AddMinutes(15)) {

                        _balloonMessagesList.TryAdd($"{ProductNaming.ProductName()} found more than one server IP address on the network. Contact support.",
                                                    new BalloonMessage(5000, MessageType.Error, PageKey.About, "Support contacts"));

                        _lastTimeMultipleServerWarningShown = DateTime.UtcNow;
                    }
                }
            }
        }
        catch {
        }
    }

    /// <summary>
    /// The queue value holds display timeout, severity, target page and action text, while the
    /// message text is the dictionary key.
    /// </summary>
    private readonly record struct BalloonMessage(int TimeOut, MessageType Type, PageKey Page, string ActionText);

}
