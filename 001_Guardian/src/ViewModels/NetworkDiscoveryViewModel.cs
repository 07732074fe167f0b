using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.NetworkScan;
using Guardian.Clients.GuardianServerService.NetworkScan;
using Guardian.Helpers;
using Guardian.Models.NetworkDiscovery;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.ViewModels;

/// <summary>
/// Network Discovery: the devices one network scan found, on three tabs.
///
/// The server does the work. A scan is asked for, queued, and finished by the
/// server; the console asks how it is going and draws the page. No device is pinged here.
/// </summary>
public sealed partial class NetworkDiscoveryViewModel : PageViewModel
{
    private const int UnknownTab = 0, TrustedTab = 1, SuppressedTab = 2;

    /// <summary>How often the page asks what a running scan has done so far.</summary>
    private static readonly TimeSpan ScanPollInterval = TimeSpan.FromSeconds(2);

    private readonly INetworkDiscoveryService _discovery;
    private readonly ISnapshotStore _snapshots;
    private readonly INotificationService _toast;
    private readonly IConsoleSettingsStore _settings;

    private DateTime? _lastScanUtc;
    private bool _trackingScan;
    private bool _reloadWhenEditEnds;

    public NetworkDiscoveryViewModel(
        INetworkDiscoveryService discovery,
        ISnapshotStore snapshots,
        INotificationService toast,
        IConsoleSettingsStore settings,
        IPageNavigator navigator)
    {
        _discovery = discovery;
        _snapshots = snapshots;
        _toast = toast;
        _settings = settings;
        Navigator = navigator;

        _snapshots.Changed += OnSnapshotChanged;
        _settings.PropertyChanged += OnSettingChanged;
        // No answer has come yet, so this sets the blank text.
        UpdateLastScanText();
    }

    public IPageNavigator Navigator { get; }

    // --- State ----------------------------------------------------------------

    /// <summary>0 Unknown, 1 Trusted, 2 Suppressed.</summary>
    [ObservableProperty]
    public partial int TabIndex { get; set; }

    public string UnknownTabText => $"Unknown ({UnknownCount})";
    public string TrustedTabText => $"Trusted ({TrustedCount})";
    public string SuppressedTabText => $"Suppressed ({SuppressedCount})";

    /// <summary>The rows of the selected tab, ready to draw. Stored, so the binding never rebuilds it.</summary>
    [ObservableProperty] public partial IReadOnlyList<NetworkDevice> Rows { get; set; } = [];

    [ObservableProperty] public partial int UnknownCount { get; set; }
    [ObservableProperty] public partial int TrustedCount { get; set; }
    [ObservableProperty] public partial int SuppressedCount { get; set; }

    /// <summary>True once the server has answered at least once.</summary>
    [ObservableProperty] public partial bool HasLoaded { get; set; }
    [ObservableProperty] public partial bool LoadFailed { get; set; }

    /// <summary>When the last scan was, in the chosen time display; blank before the first answer.</summary>
    [ObservableProperty] public partial string LastScanText { get; set; } = string.Empty;

    [NotifyCanExecuteChangedFor(nameof(ScanNetworkCommand))]
    [ObservableProperty] public partial bool IsScanning { get; set; }

    /// <summary>How much of the scan the server has checked, 0 to 100.</summary>
    [ObservableProperty] public partial double ScanPercent { get; set; }

    [NotifyPropertyChangedFor(nameof(ScanPercentUnknown))]
    [ObservableProperty] public partial bool ScanPercentKnown { get; set; }

    /// <summary>
    /// One flag disables every change command at once. CanChange ignores the device, so no two
    /// saves overlap on any rows.
    /// </summary>
    [NotifyCanExecuteChangedFor(
        nameof(TrustCommand), nameof(SaveCommand), nameof(SubmitEditCommand),
        nameof(RemoveTrustCommand), nameof(SuppressCommand), nameof(UnsuppressCommand))]
    [ObservableProperty] public partial bool IsSaving { get; set; }

    public bool ScanPercentUnknown => !ScanPercentKnown;

    // --- Rows and their edit forms --------------------------------------------

    // The devices of the last answer.
    private List<ClientInfo> _devices = [];

    // The row whose form is open; null when no row has one.
    private NetworkDevice? _editing;

    public string EmptyText => !HasLoaded
        ? (LoadFailed ? "The device list is not available." : "Loading devices…")
        : TabIndex switch
        {
            UnknownTab => "No unknown devices.",
            TrustedTab => "No trusted devices.",
            _ => "No suppressed devices.",
        };

    public bool IsEmpty => Rows.Count == 0;

    /// <summary>The scan button's caption, with the progress while a scan is running.</summary>
    public string ScanButtonText => IsScanning
        ? (ScanPercentKnown ? $"Scanning {ScanPercent:0}%" : "Scanning…")
        : "Scan network";

    public string ScanNoteText => !ScanPercentKnown
        ? "Scanning the network: looking for devices."
        : $"Scanning the network: {ScanPercent:0}% of the found addresses checked.";

    /// <summary>
    /// The note beside the page's actions: the last-scan line, or the progress line while a scan is running.
    /// </summary>
    public string ActionNoteText => IsScanning ? ScanNoteText : LastScanText;

    protected override async Task LoadAsync(CancellationToken ct)
    {
        try
        {
            Apply(await _discovery.GetNetworkScanViewAsync(ct));
        }
        catch (Exception ex) when (!HasLoaded && IsServerError(ex))
        {
            LoadFailed = true;
            // LoadFailed has no change hook, so EmptyText is raised here by hand.
            OnPropertyChanged(nameof(EmptyText));
            // The rethrow lets the caller of LoadAsync see the failure too.
            throw;
        }

        // TrackScanAsync calls RefreshAsync before its finally clears _trackingScan, so the load
        // it triggers after a scan stops here and cannot start a second watch.
        if (_trackingScan) return;

        // A scan that is already running is watched as well.
        NetworkScanStateResponse state;
        try
        {
            state = await _discovery.GetNetworkScanStateAsync(ct);
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            return;
        }

        if (state.NetworkScanStarted == true)
        {
            ApplyScanState(state);
            // This call is not awaited, so the load completes while the watch polls. The watch
            // handles its own server and cancel failures.
            TrackScanAsync();
        }
    }

    private void Apply(NetworkScanViewModelResponse view)
    {
        // A missing device list is treated as an empty one.
        _devices = view.NetworkScanClients ?? new List<ClientInfo>();
        _lastScanUtc = view.NetworkScanFinished?.UtcDateTime;
        UnknownCount = _devices.Count(IsUnknown);
        TrustedCount = _devices.Count(d => d.Type == NodeType.Trusted);
        SuppressedCount = _devices.Count(IsSuppressed);
        HasLoaded = true;
        LoadFailed = false;
        UpdateLastScanText();

        // The rows are rebuilt as new NetworkDevice objects, so a form on an old row can no longer
        // be reached. This answer is also the fresh list a pending reload would have fetched.
        _editing = null;
        _reloadWhenEditEnds = false;
        BuildRows();
    }

    /// <summary>
    /// Trusted type alone decides the Trusted tab. Rogue devices split on Suppressed, and a device
    /// of any other type is counted on no tab.
    /// </summary>
    private static bool IsUnknown(ClientInfo d) => d.Type == NodeType.Rogue && !d.Suppressed;
    private static bool IsSuppressed(ClientInfo d) => d.Type == NodeType.Rogue && d.Suppressed;

    private void BuildRows()
    {
        var rows = (TabIndex switch
        {
            UnknownTab => _devices.Where(IsUnknown).OrderByDescending(d => d.FirstSeenDate ?? DateTime.MinValue),
            SuppressedTab => _devices.Where(IsSuppressed).OrderByDescending(d => d.FirstSeenDate ?? DateTime.MinValue),
            _ => _devices.Where(d => d.Type == NodeType.Trusted),
        }).Select(d => new NetworkDevice(d));

        // Trusted devices are worked alphabetically, and a device with no name sinks to the bottom rather than
        // drowning the named ones.
        if (TabIndex == TrustedTab)
            rows = rows.OrderBy(r => r.HasName ? 0 : 1).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase);

        Rows = rows.ToList();
    }

    private void OnScanProgressChanged()
    {
        OnPropertyChanged(nameof(ScanButtonText));
        OnPropertyChanged(nameof(ScanNoteText));
        OnPropertyChanged(nameof(ActionNoteText));
    }

    private void UpdateLastScanText()
    {
        // The line is blank before the first answer, and a note once the server has answered
        // without a finished scan.
        LastScanText = _lastScanUtc is { } lastScan
            ? "Last scan " + TimeText.DateTime(lastScan, _settings.TimeDisplay)
            : HasLoaded ? "No scan since the server service started." : string.Empty;
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IConsoleSettingsStore.TimeDisplay))
            UpdateLastScanText();
    }

    /// <summary>Reloads the list when the server counts a different number of unknown devices than the page shows.</summary>
    private void OnSnapshotChanged(object? sender, EventArgs e)
    {
        // Only the unknown count is compared. A change that leaves it equal, such as a renamed
        // trusted device, does not reload the list here.
        if (!HasLoaded || _snapshots.Current is not GuiSnapshot snapshot || snapshot.UnknownDevices == UnknownCount)
            return;

        // Apply drops the open form and rebuilds every row, so the reload waits until the form
        // closes rather than throwing away what is being typed.
        if (_editing is not null)
        {
            _reloadWhenEditEnds = true;
            return;
        }
        ReloadWhenVisible(null);
    }

    partial void OnTabIndexChanged(int value)
    {
        // The open form belongs to a row of the old tab, so it is closed first. A reload held back
        // for that form starts now.
        CloseEdit();
        BuildRows();
        OnPropertyChanged(nameof(EmptyText));
    }

    partial void OnRowsChanged(IReadOnlyList<NetworkDevice> value)
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    partial void OnUnknownCountChanged(int value) => OnPropertyChanged(nameof(UnknownTabText));
    partial void OnTrustedCountChanged(int value) => OnPropertyChanged(nameof(TrustedTabText));
    partial void OnSuppressedCountChanged(int value) => OnPropertyChanged(nameof(SuppressedTabText));
    partial void OnHasLoadedChanged(bool value) => OnPropertyChanged(nameof(EmptyText));
    partial void OnLastScanTextChanged(string value) => OnPropertyChanged(nameof(ActionNoteText));

    partial void OnIsScanningChanged(bool value)
    {
        OnPropertyChanged(nameof(ScanButtonText));
        OnPropertyChanged(nameof(ActionNoteText));
    }

    partial void OnScanPercentChanged(double value) => OnScanProgressChanged();
    partial void OnScanPercentKnownChanged(bool value) => OnScanProgressChanged();

    // --- Commands -------------------------------------------------------------

    private bool CanScanNetwork() => !IsScanning;

    [RelayCommand(CanExecute = nameof(CanScanNetwork))]
    private async Task ScanNetworkAsync()
    {
        try
        {
            await _discovery.StartNetworkScanAsync(Lifetime);
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            _toast.Show("The server did not start the scan. Try again, or run the connection test in Tools.");
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The server answers as soon as the scan is queued; the rest is watched until it is finished.
        IsScanning = true;
        ScanPercentKnown = false;
        ScanPercent = 0;
        // This call is not awaited, so the command ends and the button stays disabled through
        // IsScanning until the watch stops.
        TrackScanAsync();
    }

    /// <summary>
    /// Shows how far a scan has got: IpRowCount checked of TotalFoundIpRows found. A missing or zero total is not
    /// shown as a figure.
    /// </summary>
    private void ApplyScanState(NetworkScanStateResponse state)
    {
        // This is set here as well because LoadAsync reaches this method for a scan started
        // elsewhere, without ScanNetworkAsync.
        IsScanning = true;

        // A zero total would make the division infinite or NaN, so only a positive total is shown
        // as a figure.
        if (state.TotalFoundIpRows is { } found && found > 0
            && state.IpRowCount is { } checkedSoFar)
        {
            // Worked example: 30 checked of 120 found gives 25. The clamp holds the figure in 0 to
            // 100 if the checked count runs past the found count.
            ScanPercent = Math.Clamp(100.0 * checkedSoFar / found, 0, 100);
            ScanPercentKnown = true;
            return;
        }
        ScanPercentKnown = false;
    }

    /// <summary>
    /// Watches a started scan, then reloads the list when it finishes. A second call while one is being watched does
    /// nothing, so a Refresh during a scan cannot start a second watch.
    /// </summary>
    private async Task TrackScanAsync()
    {
        if (_trackingScan) return;
        _trackingScan = true;
        try
        {
            while (true)
            {
                NetworkScanStateResponse state = await _discovery.GetNetworkScanStateAsync(Lifetime);
                // A null or false started flag ends the watch, whether the scan finished or the
                // server forgot it.
                if (state.NetworkScanStarted != true) break;

                ApplyScanState(state);
                await Task.Delay(ScanPollInterval, Lifetime);
            }

            // This is cleared before the refresh, so the button is usable again even if the
            // refresh fails.
            IsScanning = false;
            _toast.Show("Network scan finished.");
            await RefreshAsync();
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            IsScanning = false;
            _toast.Show("Lost contact with the server during the scan. Select Refresh to see the result.");
        }
        catch (OperationCanceledException)
        {
            // The page closed during the scan; the server finishes it on its own.
        }
        finally
        {
            _trackingScan = false;
        }
    }

    [RelayCommand]
    private async Task ReportAsync()
    {
        try
        {
            bool accepted = await _discovery.SendDeviceReportAsync(Lifetime);
            _toast.Show(accepted
                ? "The device report was sent to the portal."
                : "The portal did not take the device report. Try again later.");
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            _toast.Show("The server did not send the report. Try again, or run the connection test in Tools.");
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    private void StartEdit(NetworkDevice? device)
    {
        if (device is null) return;

        CloseEdit();        // only one form is open
        device.BeginEdit();
        _editing = device;
    }

    [RelayCommand]
    private void CancelEdit(NetworkDevice? device) => CloseEdit();

    /// <summary>
    /// Closes the open form and goes back to normal. A list that changed on the server while the form was open is
    /// reloaded when the form closes.
    /// </summary>
    private void CloseEdit()
    {
        _editing?.EndEdit();
        _editing = null;

        if (_reloadWhenEditEnds)
        {
            _reloadWhenEditEnds = false;
            // This reload is not awaited, so closing the form returns at once.
            _ = RefreshAsync();
        }
    }

    private bool CanChange(NetworkDevice? device) => !IsSaving;

    /// <summary>Unknown → Trusted: the device's own name and the chosen category.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private Task TrustAsync(NetworkDevice device) => SaveFormAsync(device, "is trusted.");

    /// <summary>The edit form's Save: a trusted device is saved, any other is trusted.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private Task SubmitEditAsync(NetworkDevice device) =>
        device?.IsTrusted == true ? SaveAsync(device) : TrustAsync(device);

    /// <summary>Trusted's Save: a renamed or newly categorised device.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private Task SaveAsync(NetworkDevice device) => SaveFormAsync(device, "is saved.");

    /// <summary>
    /// Checks the form, then makes the device trusted with the chosen category and, when renamed, the new name.
    /// </summary>
    private async Task SaveFormAsync(NetworkDevice device, string doneText)
    {
        if (device is null) return;

        string name = device.EditName.Trim();
        string category = device.EditCategory;

        if (device.CanRename && name.Length == 0)
        {
            device.EditError = "Type a name for the device.";
            return;
        }

        if (string.IsNullOrWhiteSpace(category))
        {
            device.EditError = "Select what kind of device this is.";
            return;
        }

        // Only a name that differs from the device's real name counts as a rename.
        bool renamed = device.CanRename && !string.Equals(name, device.HasName ? device.Name : null, StringComparison.Ordinal);

        // The server finds devices by name, so a new name must not be another device's.
        if (renamed && _devices.Any(d => !ReferenceEquals(d, device.Info)
            && string.Equals(d.Hostname?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            device.EditError = "Another device already has this name.";
            return;
        }

        // The toast takes the new name, because Label still reflects the name before the save.
        string shownName = renamed ? name : device.Label;
        bool done = await ChangeAsync(device, record =>
        {
            record.Type = NodeType.Trusted;
            record.Trusted = true;
            // Trusting always clears suppression, so the record never stays both trusted and
            // suppressed.
            record.Suppressed = false;
            record.ReasonTrusted = category;
            if (renamed) record.Hostname = name;

        });

        if (done) _toast.Show($"{shownName} {doneText}");
    }

    /// <summary>Trusted → Unknown: the category is dropped, and the server warns again.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task RemoveTrustAsync(NetworkDevice device)
    {
        if (device is null) return;

        if (await ChangeAsync(device, static record =>
        {
            record.Type = NodeType.Rogue;
            record.Trusted = false;
            record.ReasonTrusted = string.Empty;
        }))
        {
            _toast.Show($"{device.Label} is no longer trusted. It is on the Unknown tab.");
        }
    }

    /// <summary>Unknown/Trusted → Suppressed: rogue, silenced, no category.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task SuppressAsync(NetworkDevice device)
    {
        if (device is null) return;

        if (await ChangeAsync(device, static record =>
        {
            record.Type = NodeType.Rogue;
            record.Trusted = false;
            record.Suppressed = true;
            record.ReasonTrusted = string.Empty;
        }))
        {
            _toast.Show($"{device.Label} is suppressed. The server no longer warns about it. It is on the Suppressed tab.");
        }
    }

    /// <summary>Suppressed → Unknown.</summary>
    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task UnsuppressAsync(NetworkDevice device)
    {
        if (device is null) return;

        if (await ChangeAsync(device, static record =>
        {
            record.Type = NodeType.Rogue;
            record.Trusted = false;
            record.Suppressed = false;
            record.ReasonTrusted = string.Empty;
        }))
        {
            _toast.Show($"{device.Label} is no longer suppressed. It is on the Unknown tab and the server warns about it again.");
        }
    }

    /// <summary>
    /// Reads the device's full record, lets it be changed, keeps the name decision ambiguity-safe, and sends the whole record back.
    /// </summary>
    /// <returns>false when nothing changed hands: a rejected form, a failed call, or a closed page.</returns>
    private async Task<bool> ChangeAsync(NetworkDevice device, Action<ClientInfo> change)
    {
        // This is a second guard behind CanChange, for a call that arrives while a save is still
        // running. It returns false without a message.
        if (IsSaving) return false;
        if (device.LookupKey is not { } key)
        {
            _toast.Show("This device has no name and no MAC address, so the server cannot find it.");
            return false;
        }

        IsSaving = true;
        try
        {
            // Read the current record: saving back the one the table holds would lose anything the table dropped,
            // and a device the server no longer has has nothing to save.
            var record = await _discovery.GetNetworkDeviceAsync(key, Lifetime);
            if (record is null)
            {
                _toast.Show($"{device.Label} is no longer on the server. The list is reloaded.");
                CloseEdit();
                await ReloadAsync();
                return false;
            }

            // The change is applied to the record just read, so fields the table does not hold are
            // sent back as the server has them.
            change(record);

            // Before sending it out: the name must still find this device alone.
            if (!KeepsLookupUnambiguous(record))
            {
                string message = $"Another device is also called {record.Hostname}. Give one of them another name first.";
                if (device.IsEditing) device.EditError = message;
                else _toast.Show(message);
                return false;
            }

            await _discovery.UpdateNetworkDeviceAsync(record, Lifetime);

            // The form is closed before the reload so the form is not left on a row the reload
            // replaces.
            CloseEdit();
            await ReloadAsync();
            return true;
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            const string text = "The server did not save the change. Try again.";
            if (device.IsEditing) device.EditError = text;
            else _toast.Show(text);
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            // IsSaving raises CanExecuteChanged for every change command, so they are re-enabled
            // here whatever the outcome.
            IsSaving = false;
        }
    }

    /// <summary>
    /// Keeps the name a key that finds one device. A name another device also has is dropped when it was only guessed
    /// from the address and a MAC address still finds the device; otherwise the change is refused.
    /// </summary>
    private bool KeepsLookupUnambiguous(ClientInfo record)
    {
        string? name = record.Hostname?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            // A blank name is stored as null, never as whitespace.
            record.Hostname = null;
            return true;
        }

        // The check runs against the list of the last answer, not against a fresh server list.
        // Devices are matched by Id here because record is a newly read copy, not an entry of
        // _devices.
        if (!_devices.Any(d => d.Id != record.Id
            && string.Equals(d.Hostname?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // A duplicate name is dropped only when it is not a real name for record.Ip and at least
        // one non-blank MAC address remains to find the device. For example, a guessed name shared
        // with another device, on a record with a MAC address, is saved without a hostname. A real
        // shared name, or one with no usable MAC, refuses the change.
        if (NetworkDevice.IsRealName(name, record.Ip) || record.MacAddresses is not { } macs || !macs.Any(m => !string.IsNullOrWhiteSpace(m)))
            return false;

        record.Hostname = null;
        return true;
    }

    /// <summary>After a change, the server's list is the source of truth again, so the rows are reread.</summary>
    private async Task ReloadAsync()
    {
        await RefreshAsync();
        try
        {
            await _snapshots.RefreshAsync(Lifetime);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// An OperationCanceledException counts as a server failure only while the page's own Lifetime
    /// is not cancelled, so a timed-out call shows an error. A closed page's cancel falls through
    /// to the silent OperationCanceledException catches, which is why those catches come after this
    /// filter.
    /// </summary>
    private bool IsServerError(Exception ex) =>
        ex is ServerUnreachableException or HttpRequestException or JsonException ||
        (ex is OperationCanceledException && !Lifetime.IsCancellationRequested);

    public override void Dispose()
    {
        // The store events hold a reference to this page until they are unsubscribed.
        _snapshots.Changed -= OnSnapshotChanged;
        _settings.PropertyChanged -= OnSettingChanged;
        base.Dispose();
    }
}
