/*
 * Builds the About page from four sources: startup header data, the version, the snapshot store
 * and the computers service. LoadAsync starts these requests together and then applies them in
 * order: it fills the installation lines, then the sorted computer rows, then the selection.
 * Setting Selected starts a facts load for that computer and stores the task in _factsLoad, which
 * LoadAsync awaits. Facts loads share _factsCts, and each new load cancels the one before it.
 * Snapshot changes and time display changes refresh the page without fetching again, and Dispose
 * unhooks both handlers and cancels a pending facts load.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Helpers;
using Guardian.Models.About;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

/// <summary>About: the product, where its support comes from and who reports to the server.</summary>
public sealed partial class AboutViewModel : PageViewModel
{
    private readonly IComputersService _computersService;
    private readonly ISnapshotStore _snapshots;
    private readonly IStartupService _startup;
    private readonly INotificationService _toast;
    private readonly IConsoleSettingsStore _settings;

    /// <summary>
    /// Token source of the facts load in flight, or null when none runs; it is swapped out before
    /// cancelling so that a finishing older load can tell it was superseded.
    /// </summary>
    private CancellationTokenSource? _factsCts;
    /// <summary>
    /// Latest facts load, kept so LoadAsync can await it; it starts completed so that awaiting it
    /// before any selection returns at once.
    /// </summary>
    private Task _factsLoad = Task.CompletedTask;
    /// <summary>
    /// Last fetched facts, kept so a time display change can rebuild the sections without a new
    /// request.
    /// </summary>
    private GuiComputerFacts? _facts;
    /// <summary>
    /// Id of the computer whose facts are on screen, compared on reselection to decide whether
    /// those facts stay visible during a reload.
    /// </summary>
    private string? _shownId;

    /// <summary>
    /// Read only by UpdateInstallation: a null version, vessel or name shows as Unknown, while a
    /// null address is simply left out.
    /// </summary>
    private string? _serverVersion;
    private string? _vesselName;
    private string? _serverName;
    private string? _serverAddress;

    public AboutViewModel(
        IComputersService computers,
        ISnapshotStore snapshots,
        IStartupService startup,
        INotificationService toast,
        IConsoleSettingsStore settings)
    {
        _computersService = computers;
        _snapshots = snapshots;
        _startup = startup;
        _toast = toast;
        _settings = settings;

        // Installation is filled at once from the current snapshot; version, names and address
        // stay Unknown until LoadAsync and ShowFacts supply them.
        Contacts = SupportContacts();
        UpdateInstallation();

        // Both handlers are removed in Dispose, since the stores would otherwise keep this view
        // model reachable.
        _snapshots.Changed += OnSnapshotChanged;
        _settings.PropertyChanged += OnSettingChanged;
    }

    /// <summary>Regional support numbers. Static content.</summary>
    public IReadOnlyList<AboutContact> Contacts { get; }

    [ObservableProperty]
    private IReadOnlyList<AboutInfoLine> _installation = [];

    [ObservableProperty]
    private IReadOnlyList<AboutComputerRow> _computers = [];

    /// <summary>
    /// A change of selection starts a facts load through OnSelectedChanged and re-evaluates both
    /// the caption and the copy command.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CopyText))]
    [NotifyCanExecuteChangedFor(nameof(CopyDetailsCommand))]
    private AboutComputerRow? _selected;

    /// <summary>
    /// Copying needs sections, so a change here also re-evaluates CanCopyDetails.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyDetailsCommand))]
    private IReadOnlyList<AboutFactSection> _factSections = [];

    [ObservableProperty]
    private bool _isFactsLoading;

    [ObservableProperty]
    private string? _factsNote;

    /// <summary>True once the computers have been loaded.</summary>
    [ObservableProperty]
    private bool _computersLoaded;

    /// <summary>Caption of the copy button, naming the selected computer.</summary>
    public string CopyText => Selected != null ? $"Copy details of {Selected.Name}" : "Copy details";

    /// <summary>
    /// Empty until loaded, so no count shows while loading or after a failure; with three rows the
    /// text reads "3 report to this server".
    /// </summary>
    public string ComputersCountText =>
        ComputersLoaded
            ? (Computers.Count == 1 ? "1 reports to this server" : $"{Computers.Count} report to this server")
            : string.Empty;

    /// <summary>Why the computers list is empty.</summary>
    public string ComputersEmptyText =>
        ComputersLoaded
            ? "No computers report to this server yet."
            : ErrorText != null ? "The computers could not be loaded." : "Loading the computers…";

    /// <summary>
    /// True while loading as well, so that ComputersEmptyText explains the empty list in every
    /// state.
    /// </summary>
    public bool ShowComputersEmpty => Computers.Count == 0;

    public bool HasFacts => FactSections.Count > 0;

    /// <summary>
    /// Even sections in the left column, odd in the right, each in its parent's order.
    /// </summary>
    public IReadOnlyList<AboutFactSection> LeftSections => [.. FactSections.Where((_, i) => i % 2 == 0)];
    public IReadOnlyList<AboutFactSection> RightSections => [.. FactSections.Where((_, i) => i % 2 == 1)];

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // A failed load changes the sentence shown for an empty computers list.
        if (e.PropertyName == nameof(ErrorText))
            OnPropertyChanged(nameof(ComputersEmptyText));
    }

    /// <summary>
    /// The count text, empty text and empty flag all derive from Computers and ComputersLoaded, so
    /// both change hooks raise all three.
    /// </summary>
    private void OnListStateChanged()
    {
        OnPropertyChanged(nameof(ComputersCountText));
        OnPropertyChanged(nameof(ComputersEmptyText));
        OnPropertyChanged(nameof(ShowComputersEmpty));
    }

    partial void OnComputersChanged(IReadOnlyList<AboutComputerRow> value) => OnListStateChanged();

    partial void OnComputersLoadedChanged(bool value) => OnListStateChanged();

    partial void OnFactSectionsChanged(IReadOnlyList<AboutFactSection> value)
    {
        OnPropertyChanged(nameof(HasFacts));
        OnPropertyChanged(nameof(LeftSections));
        OnPropertyChanged(nameof(RightSections));
    }

    partial void OnSelectedChanged(AboutComputerRow? value)
    {
        // A null selection starts no load; when the list comes back empty, ApplyComputers clears
        // the facts itself.
        if (value == null)
            return;

        // keepShown holds only when the same non-null Id is selected again while its facts are
        // showing, as when ApplyComputers reselects it in a fresh list; the old sections then stay
        // visible instead of a loading state.
        var keepShown = value.Id != null && value.Id == _shownId && HasFacts;
        // The task is stored rather than awaited, so that LoadAsync can await it after
        // ApplyComputers has set the selection.
        _factsLoad = LoadFactsAsync(value, keepShown, IsUserRefresh);
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        var header = _startup.GetHeaderData();
        var version = _startup.GetVersion();
        // All four requests are started before the first await, so they run concurrently.
        var snapshot = _snapshots.RefreshAsync(ct);
        var computers = _computersService.GetComputersAsync(IsUserRefresh, ct);

        var headerData = await header;
        // A null header leaves both names null, and they then show as Unknown.
        _vesselName = headerData?.VesselName;
        _serverName = headerData?.ComputerName;
        _serverVersion = await version;

        // UpdateInstallation runs only after the snapshot refresh finishes, so it reads Current
        // after that refresh.
        await snapshot;
        UpdateInstallation();

        ApplyComputers(await computers);
        // Awaits the facts load that setting Selected in ApplyComputers may have started, so the
        // page load also covers the first facts.
        await _factsLoad;
    }

    private void ApplyComputers(IReadOnlyList<GuiComputer> list)
    {
        // Every row is built with the same instant.
        var now = DateTime.UtcNow;
        // Rows that count as this computer come first, server rows come first within each group,
        // and names are sorted ignoring case; a row flagged both ways comes before one that is
        // only this computer.
        var rows = list
            .Select(c => new AboutComputerRow(c, IsThisComputer(c), now))
            .OrderByDescending(r => r.IsThisComputer)
            .ThenByDescending(r => r.IsServer)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The selected Id is read before the list is replaced so the same computer can be found
        // again; if there is no match or the Id is null, the first row is taken.
        var keepId = Selected?.Id;
        Computers = rows;
        ComputersLoaded = true;

        var row = rows.FirstOrDefault(r => keepId != null && r.Id == keepId) ?? rows.FirstOrDefault();
        // With no rows there is no selection to trigger a reset, so the pending load is cancelled
        // and every facts field is cleared here.
        if (row == null)
        {
            Selected = null;
            CancelFacts();
            _facts = null;
            _shownId = null;
            FactSections = [];
            FactsNote = null;
            return;
        }

        Selected = row;
    }

    private static bool IsThisComputer(GuiComputer computer)
    {
        // The server row counts as this computer too, so showing its facts also sets the server
        // address.
        if (AboutFactsBuilder.IsServer(computer))
            return true;

        // The payload names the computer as Hostname, which can carry surrounding spaces.
        return string.Equals(computer.Hostname?.Trim(), Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    private async Task LoadFactsAsync(AboutComputerRow row, bool keepShown, bool refresh)
    {
        // Each call cancels the previous load and installs its own token source, so a slow earlier
        // response never overwrites a later selection.
        CancelFacts();

        var cts = new CancellationTokenSource();
        _factsCts = cts;
        var ct = cts.Token;

        try
        {
            // A re-selected row keeps its facts on screen while the refresh runs behind it.
            IsFactsLoading = !keepShown;
            FactsNote = null;

            var facts = await _computersService.GetFactsAsync(row.Id, refresh, ct);
            // GetFactsAsync may return normally after cancellation; this check keeps those stale
            // facts off the screen.
            if (ct.IsCancellationRequested)
                return;

            ShowFacts(row, facts, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A later selection or an exit won. The next load owns the loading state.
        }
        finally
        {
            // Only the current load resets the flag and the field; a superseded load finds another
            // source or null here and leaves the newer load's state alone.
            if (ReferenceEquals(_factsCts, cts))
            {
                IsFactsLoading = false;
                _factsCts = null;
            }

            cts.Dispose();
        }
    }

    /// <summary>
    /// Records which computer is shown and builds its sections with the current time display.
    /// </summary>
    private void ShowFacts(AboutComputerRow row, GuiComputerFacts? facts, string? note)
    {
        _facts = facts;
        _shownId = row.Id;
        FactSections = AboutFactsBuilder.Build(row.Computer, facts, _settings.TimeDisplay);
        FactsNote = note;

        // When several rows count as this computer, the one shown last sets the address; blank
        // Ipv4 entries are skipped.
        if (row.IsThisComputer)
        {
            // The first reported IPv4 address is shown beside the server's name.
            _serverAddress = facts?.Ipv4?.FirstOrDefault(ip => !string.IsNullOrWhiteSpace(ip));
            UpdateInstallation();
        }
    }

    private void CancelFacts()
    {
        // The field is cleared before cancelling, so the cancelled load's finally no longer sees
        // its own source as current.
        var cts = _factsCts;
        _factsCts = null;
        if (cts == null)
            return;

        cts.Cancel();
        cts.Dispose();
    }

    private void OnSnapshotChanged(object? sender, EventArgs e) => UpdateInstallation();

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only rebuilds while facts are showing, and it reuses the cached facts.
        if (e.PropertyName != nameof(IConsoleSettingsStore.TimeDisplay) || Selected == null || !HasFacts)
            return;

        FactSections = AboutFactsBuilder.Build(Selected.Computer, _facts, _settings.TimeDisplay);
    }

    private void UpdateInstallation()
    {
        var snapshot = _snapshots.Current;

        // A name of " HOST " gives "HOST", or "HOST, " followed by the address once one is known;
        // a blank name gives Unknown even when an address is known.
        var host = string.IsNullOrWhiteSpace(_serverName) ? null : _serverName.Trim();
        var service = host == null
            ? "Unknown"
            : _serverAddress == null ? host : $"{host}, {_serverAddress}";

        var lines = new List<AboutInfoLine>
        {
            new("Product", ProductNaming.ProductName()),
            new("Version", Or(_serverVersion)),
            new("Detection engine", Or(snapshot?.Engine?.Installed))
        };

        lines.Add(new AboutInfoLine("Vessel", Or(_vesselName)));
        lines.Add(new AboutInfoLine("Server service", service));
        lines.Add(new AboutInfoLine("License", AboutFactsBuilder.License(snapshot?.License)));

        Installation = lines;

        // Null or blank values become Unknown; any other value is trimmed.
        static string Or(string? value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
    }

    private bool CanCopyDetails() => Selected != null && FactSections.Count > 0;

    [RelayCommand(CanExecute = nameof(CanCopyDetails))]
    private void CopyDetails()
    {
        if (Selected == null)
            return;

        // The copied text combines the selected name, the installation lines and the fact
        // sections.
        var text = AboutFactsBuilder.ToClipboardText(Selected.Name, Installation, FactSections);

        // Clipboard.SetText already retries while another program holds the clipboard open.
        try
        {
            System.Windows.Clipboard.SetText(text);
            _toast.Show($"Details of {Selected.Name} copied. Paste them into your support mail.");
        }
        catch (ExternalException)
        {
            // SetText throws ExternalException once its retries run out, and this is reported as a
            // toast.
            _toast.Show("The clipboard is in use by another program. Try again.");
        }
    }

    [RelayCommand]
    private void OpenMail(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return;

        try
        {
            // The shell opens the default handler for the mailto link; the Process handle is
            // disposed at once and the mail program runs on its own.
            using var process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo($"mailto:{address}") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No default mail program. The address is in the row to copy by hand.
            _toast.Show($"No mail program is set up on this computer. Write to {address}.");
        }
    }

    /// <summary>
    /// Shown as Contacts; only the e-mail entry sets IsAction.
    /// </summary>
    private static IReadOnlyList<AboutContact> SupportContacts() =>
    [
        new("UK", "+44 20 7946 0100"),
        new("USA", "+1 555 010 0199"),
        new("Norway", "+47 0000 0101"),
        new("Singapore", "+65 0000 0102"),
        new("From an Brasavio device", "Dial #33 (toll free)"),
        new("E-mail", "support@vendor.example", IsAction: true)
    ];

    /// <summary>
    /// Cancelling here makes a pending facts load's finally find _factsCts changed, so it leaves
    /// the loading flags alone.
    /// </summary>
    public override void Dispose()
    {
        _snapshots.Changed -= OnSnapshotChanged;
        _settings.PropertyChanged -= OnSettingChanged;
        CancelFacts();
        base.Dispose();
    }
}
