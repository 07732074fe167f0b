/*
 * Builds the overview page's state from the current server snapshot, console settings and several
 * server calls, for both the list and tile layouts. Apply turns the snapshot into banner texts,
 * status lines, component rows, tiles and a sorted issue list; it runs from the constructor, on
 * every snapshot change, when ErrorText changes and when the layout or time display setting
 * changes. LoadAsync runs after activation and fetches detections, news and tasks in parallel.
 * Detection loads are cancelled and replaced when a newer one starts. The last 30-day counts
 * decide whether a snapshot change needs a new detection load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Models.News;
using Guardian.Models.Overview;
using Guardian.Models.Settings;
using Guardian.Services;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

/// <summary>
/// The overview: a plain status list, or the same status as tiles. Both layouts read one view model.
/// </summary>
public sealed partial class OverviewViewModel : PageViewModel
{
    /// <summary>
    /// Row limits handed to the detections service, one per layout; LoadDetectionsAsync picks one
    /// by IsTiles.
    /// </summary>
    private const int BalancedDetectionRows = 4;
    private const int TilesDetectionRows = 4;
    private const int NewsRows = 2;
    /// <summary>
    /// Shown as a toast when a command fails with any exception that IsServerError accepts.
    /// </summary>
    private const string NoAnswerText = "The server service did not answer. Try again, or run the connection test in Tools.";

    /// <summary>
    /// RefreshUntilUpdatedAsync polls every 5 seconds for at most 60 seconds, so one update request
    /// triggers about twelve refreshes at most.
    /// </summary>
    private static readonly TimeSpan UpdateWatchFor = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan UpdateWatchEvery = TimeSpan.FromSeconds(5);

    private readonly ISnapshotStore _snapshots;
    private readonly IConsoleSettingsStore _settings;
    private readonly IDetectionsService _detectionsService;
    private readonly IComputerActionsService _actions;
    private readonly INewsService _newsService;
    private readonly ITasksService _tasks;
    private readonly INotificationService _toast;
    /// <summary>
    /// True once a load has filled _detections, so a time display change rebuilds rows only when
    /// there is something to rebuild.
    /// </summary>
    private bool _detectionsLoaded;
    /// <summary>
    /// The 30-day counts that the shown detection rows belong to; a snapshot with equal counts
    /// needs no reload.
    /// </summary>
    private (int Total, int Threats, int Web, int Device, int Other)? _detectionsCounts;
    /// <summary>
    /// The counts taken when the running load started, moved into _detectionsCounts when that load
    /// finishes or fails.
    /// </summary>
    private (int Total, int Threats, int Web, int Device, int Other)? _loadingCounts;
    /// <summary>
    /// The running detection load; cancelled by the next load and by Dispose, and cleared only by
    /// the load that set it.
    /// </summary>
    private CancellationTokenSource? _detectionsLoad;
    /// <summary>
    /// The snapshot and reachability the status lines and component rows were last built from;
    /// Apply rebuilds them only when either differs.
    /// </summary>
    private GuiSnapshot? _listsSnapshot;
    private bool _listsReachable = true;
    /// <summary>
    /// Set by the first LoadAsync; until then, snapshot, layout and tab changes do not start
    /// detection loads.
    /// </summary>
    private bool _activated;

    // ---------------------------------------------------------------------
    // Which layout this is.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private bool _isTiles;

    // ---------------------------------------------------------------------
    // The banner, up top.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private string _subtitle = string.Empty;

    /// <summary>
    /// Time of the last reply from the store, taken from CheckedAtUtc.
    /// </summary>
    [ObservableProperty]
    private DateTime? _lastContactUtc;

    [ObservableProperty]
    private UiStatus _overallStatus;

    [ObservableProperty]
    private string _overallText = "Status not known yet";

    [ObservableProperty]
    private UiStatus _engineStatus;

    [ObservableProperty]
    private string _engineChipText = "Detection engine not known yet";

    [ObservableProperty]
    private UiStatus _serverStatus;

    [ObservableProperty]
    private string _serverChipText = "Connecting to the server";

    [ObservableProperty]
    private UiStatus _computersStatus;

    /// <summary>
    /// Null when no computers are reported or the total is zero.
    /// </summary>
    [ObservableProperty]
    private string? _computersChipText;

    [ObservableProperty]
    private string? _licenseChipText;

    [ObservableProperty]
    private UiStatus _protectionStatus;

    [ObservableProperty]
    private string _protectionPillText = "Unknown";

    // ---------------------------------------------------------------------
    // Protection status and its lines.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private List<OverviewStatusLine> _statusLines = new();

    /// <summary>
    /// Neutral while no snapshot exists, otherwise mapped from the activated flag.
    /// </summary>
    [ObservableProperty]
    private UiStatus _activationStatus;

    [ObservableProperty]
    private string _activationText = "Unknown";

    [ObservableProperty]
    private string _licenseText = "Unknown";

    [ObservableProperty]
    private string _productVersion = "Unknown";

    // ---------------------------------------------------------------------
    // Operation components.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private List<OverviewComponentRow> _components = new();

    // ---------------------------------------------------------------------
    // Open issues.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private bool _hasIssue;

    /// <summary>
    /// Err when any open issue is Err, otherwise Warn; only meaningful while HasIssue is true.
    /// </summary>
    [ObservableProperty]
    private UiStatus _issueStatus = UiStatus.Warn;

    [ObservableProperty]
    private string _issueTitle = string.Empty;

    [ObservableProperty]
    private string? _issueDetail;

    [ObservableProperty]
    private string? _issueActionText;

    /// <summary>
    /// Where the issue banner's action goes, taken from the first issue after sorting.
    /// </summary>
    [ObservableProperty]
    private PageLink? _issueTarget;

    /// <summary>
    /// "Show all" only when there is more than one issue, otherwise null.
    /// </summary>
    [ObservableProperty]
    private string? _showAllText;

    // ---------------------------------------------------------------------
    // What the server has done.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private string? _updateNote;

    [ObservableProperty]
    private string? _tasksCompletedText;

    [ObservableProperty]
    private string? _webBlockedText;

    [ObservableProperty]
    private string? _lastReportText;

    /// <summary>
    /// Both parts come from ClientStateReportText.For, fed with the client info report task.
    /// </summary>
    [ObservableProperty]
    private string? _lastReportSuffix;

    [ObservableProperty]
    private string? _nextUpdateText;

    // ---------------------------------------------------------------------
    // The detections table.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private List<OverviewDetectionRow> _detectionRows = new();

    [ObservableProperty]
    private string? _detectionsMessage = "Loading detections.";

    [ObservableProperty]
    private bool _detectionsFailed;

    [ObservableProperty]
    private string _allDetectionsText = "Show all";

    [ObservableProperty]
    private string? _attentionText;

    [ObservableProperty]
    private string? _detectionsNote;

    /// <summary>
    /// 0 all, 1 threats, 2 web, 3 device; other values fall back to all in TabKind and
    /// ApplyDetectionsNote.
    /// </summary>
    [ObservableProperty]
    private int _detectionsTab;

    /// <summary>
    /// False for the Entry license tier.
    /// </summary>
    [ObservableProperty]
    private bool _showDeviceTab = true;

    // ---------------------------------------------------------------------
    // News.
    // ---------------------------------------------------------------------

    [ObservableProperty]
    private List<OverviewNewsRow> _news = new();

    /// <summary>
    /// Needs at least one news row and a tier other than Entry; set both by Apply and
    /// LoadNewsAsync.
    /// </summary>
    [ObservableProperty]
    private bool _showNews;

    // ---------------------------------------------------------------------
    // Wiring.
    // ---------------------------------------------------------------------

    private IReadOnlyList<GuiDetection> _detections = Array.Empty<GuiDetection>();
    /// <summary>
    /// Open issues with errors first, rebuilt on each Apply; ShowAllIssues reads it.
    /// </summary>
    private List<OverviewIssue> _issues = new();

    /// <summary>
    /// One instance per tile, kept for the life of the view model; ApplyTiles updates them in place
    /// so the Tiles list never changes.
    /// </summary>
    private readonly OverviewTile _protectionTile = new();
    private readonly OverviewTile _engineTile = new();
    private readonly OverviewTile _activationTile = new();
    private readonly OverviewTile _detectionsTile = new();
    private readonly OverviewTile _computersTile = new();
    private readonly OverviewTile _webTile = new();
    private readonly OverviewTile _edrOrMethodTile = new();
    private readonly OverviewTile _licenseTile = new();

    public OverviewViewModel(
        ISnapshotStore snapshots,
        IConsoleSettingsStore settings,
        IDetectionsService detections,
        IComputerActionsService actions,
        INewsService news,
        ITasksService tasks,
        INotificationService toast,
        IPageNavigator navigator)
    {
        _snapshots = snapshots;
        _settings = settings;
        _detectionsService = detections;
        _actions = actions;
        _newsService = news;
        _tasks = tasks;
        _toast = toast;
        Navigator = navigator;

        // The tile order here is the order the board shows them in.
        Tiles = new OverviewTile[] { _protectionTile, _engineTile, _activationTile, _detectionsTile, _computersTile, _webTile, _edrOrMethodTile, _licenseTile };

        // Writes the backing field directly so OnIsTilesChanged does not run before construction
        // ends.
        _isTiles = _settings.OverviewLayout == OverviewLayout.Tiles;

        // Both subscriptions are removed in Dispose.
        _snapshots.Changed += OnSnapshotChanged;
        _settings.PropertyChanged += OnSettingChanged;

        // Fills every property from whatever snapshot the store holds now, so the page shows
        // something before LoadAsync runs.
        Apply();
    }

    /// <summary>Opens the tile destinations.</summary>
    public IPageNavigator Navigator { get; }

    public IReadOnlyList<OverviewTile> Tiles { get; }

    /// <summary>
    /// Marks the page active, then runs the snapshot refresh, detection, news and task loads at
    /// once; the detection load uses its own token linked to Lifetime, not ct.
    /// </summary>
    protected override async Task LoadAsync(CancellationToken ct)
    {
        _activated = true;

        await Task.WhenAll(
            _snapshots.RefreshAsync(ct),
            LoadDetectionsAsync(IsUserRefresh),
            LoadNewsAsync(ct),
            LoadTasksAsync(ct));
    }

    /// <summary>
    /// Asks the server to start an engine update and, if it accepts, keeps refreshing until the
    /// snapshot shows a new last update time.
    /// </summary>
    [RelayCommand]
    private async Task UpdateNowAsync()
    {
        try
        {
            // Captured before the request so RefreshUntilUpdatedAsync can tell a new update from
            // the old one.
            var lastUpdate = _snapshots.Current?.LastUpdateUtc;
            var ok = await _tasks.StartTaskAsync(TaskEnum.EsetUpdate, Lifetime);
            _toast.Show(ok
                ? "The server received the update request. The status changes when the update is done."
                : "The server did not start the update. Try again, or open Updates.");
            if (ok)
            {
                // Runs on Lifetime, so closing the page stops the polling; the first catch then
                // swallows the cancellation.
                await RefreshUntilUpdatedAsync(lastUpdate, Lifetime);
            }
        }
        catch (OperationCanceledException) when (Lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            _toast.Show(NoAnswerText);
        }
    }

    /// <summary>
    /// Waits first and refreshes second, so the first check comes about 5 seconds after the
    /// request; it returns quietly after 60 seconds even if nothing changed.
    /// </summary>
    private async Task RefreshUntilUpdatedAsync(DateTime? lastUpdate, CancellationToken ct)
    {
        var until = DateTime.UtcNow + UpdateWatchFor;
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(UpdateWatchEvery, ct);
            await _snapshots.RefreshAsync(ct);
            var now = _snapshots.Current?.LastUpdateUtc;
            // A time that is still null or equal to the captured one means the update has not
            // landed yet.
            if (now is not null && now != lastUpdate)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Starts a full scan through the actions service and shows the text FullScanText builds from
    /// the returned request.
    /// </summary>
    [RelayCommand]
    private async Task StartFullScanAsync()
    {
        try
        {
            var request = await _actions.StartFullScanAsync(Lifetime);
            _toast.Show(FullScanText.Of(request));
        }
        catch (OperationCanceledException) when (Lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            _toast.Show(NoAnswerText);
        }
    }

    /// <summary>
    /// Shows every issue title in one toast, errors first, in the order ApplyIssues sorted them;
    /// nothing happens when there are no issues.
    /// </summary>
    [RelayCommand]
    private void ShowAllIssues()
    {
        if (_issues.Count == 0)
        {
            return;
        }
        _toast.Show(string.Join(" ", _issues.Select(i => i.Title)));
    }

    /// <summary>
    /// Reapplies the snapshot, then decides whether the detections table needs a reload because the
    /// 30-day counts moved.
    /// </summary>
    private void OnSnapshotChanged(object? sender, EventArgs e)
    {
        Apply();

        var counts = DetectionCounts(_snapshots.Current);
        // No reload before activation, while the server is unreachable, when counts are missing,
        // or when they equal those the rows belong to.
        if (!_activated || !_snapshots.IsReachable || counts is null || counts == _detectionsCounts)
        {
            return;
        }
        // A load is running that started without counts: these counts are stamped onto it instead
        // of starting another load, and it records them when done.
        if (_detectionsLoad is not null && _loadingCounts is null)
        {
            _loadingCounts = counts;
            return;
        }
        // Otherwise the reload goes through ReloadWhenVisible with default arguments, so it is not
        // a user refresh.
        ReloadWhenVisible(() => LoadDetectionsAsync());
    }

    /// <summary>
    /// Tuples compare by value, so two snapshots with the same five numbers count as unchanged even
    /// when they are different objects.
    /// </summary>
    private static (int Total, int Threats, int Web, int Device, int Other)? DetectionCounts(GuiSnapshot? snapshot)
    {
        var d = snapshot?.Detections30d;
        return d is null ? null : (d.Total, d.Threats, d.Web, d.Device, d.Other);
    }

    /// <summary>
    /// ErrorText feeds the issue list, so a change to it rebuilds the page state.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(ErrorText))
        {
            Apply();
        }
    }

    /// <summary>
    /// The layout decides the kind and row limit of the detection query, so the old rows are
    /// dropped and loaded again.
    /// </summary>
    partial void OnIsTilesChanged(bool value)
    {
        Apply();
        ClearDetections();
        if (_activated)
        {
            _ = LoadDetectionsAsync();
        }
    }

    /// <summary>
    /// The note follows the tab at once; rows are dropped and reloaded because the tab changes the
    /// queried kind in the tile layout.
    /// </summary>
    partial void OnDetectionsTabChanged(int value)
    {
        ClearDetections();
        ApplyDetectionsNote();
        if (_activated)
        {
            _ = LoadDetectionsAsync();
        }
    }

    /// <summary>
    /// Reads the snapshot once and derives every displayed value from it; it can run many times and
    /// repeats no server calls.
    /// </summary>
    private void Apply()
    {
        var s = _snapshots.Current;
        var display = _settings.TimeDisplay;
        var tier = s?.License?.Tier;
        // Tier names are compared without regard to case; any other tier is neither Entry nor
        // Elite.
        var isEntry = string.Equals(tier, "Entry", StringComparison.OrdinalIgnoreCase);
        var isElite = string.Equals(tier, "Elite", StringComparison.OrdinalIgnoreCase);

        Subtitle = IsTiles
            ? "Protection of this computer and the computers on board, and what it found."
            : $"{ProductNaming.ProductName()} on {Environment.MachineName}.";

        // A contact is a reply, and only that. A failed attempt leaves this alone; the chip does.
        LastContactUtc = _snapshots.CheckedAtUtc;

        ShowDeviceTab = !isEntry;

        // An unreachable server overrides the snapshot's own overall status, and the text tells
        // whether any snapshot exists at all.
        if (!_snapshots.IsReachable)
        {
            OverallStatus = UiStatus.Err;
            OverallText = s is null ? "Status not known" : "Status not current";
        }
        else
        {
            OverallStatus = UiStatusMap.From(s?.Overall);
            OverallText = OverallStatusText.For(OverallStatus, s);
        }
        // Reachable with no snapshot yet is Neutral; unreachable takes its status from
        // ServerState.
        ServerStatus = _snapshots.IsReachable
            ? (s is null ? UiStatus.Neutral : UiStatus.Ok)
            : ServerState.Status(_snapshots);
        // ServerState.Chip wins when it returns text; otherwise the text tells whether a snapshot
        // has arrived.
        ServerChipText = ServerState.Chip(_snapshots) ?? (s is null ? "Connecting to the server" : "Server reachable");

        var protection = UiStatusMap.From(s?.Protection?.Status);
        ProtectionStatus = protection;
        ProtectionPillText = StatusWord(protection);

        // The status lines only move when the snapshot itself does, so the same list stays between rebuilds.
        var linesChanged = !ReferenceEquals(s, _listsSnapshot)
            || _listsReachable != _snapshots.IsReachable
            || StatusLines.Count == 0;
        _listsSnapshot = s;
        _listsReachable = _snapshots.IsReachable;

        // Keeps only lines with a description, trims them, and maps each status through
        // UiStatusMap.
        var statusLines = linesChanged
            ? (s?.Protection?.Statuses ?? new List<GuiProtectionStatus>())
                .Where(x => !string.IsNullOrWhiteSpace(x.Description))
                .Select(x => new OverviewStatusLine(UiStatusMap.From(x.Status), x.Description!.Trim()))
                .ToList()
            : StatusLines;

        // With no status lines, say what it is. A problem is not called healthy, and nothing known
        // says so rather than going blank.
        if (linesChanged && statusLines.Count == 0)
        {
            statusLines.Add(s is null
                ? new OverviewStatusLine(UiStatus.Neutral, _snapshots.IsReachable ? "Loading the protection status." : "The protection status is not available.")
                : new OverviewStatusLine(protection, string.IsNullOrWhiteSpace(s.Protection?.Description)
                    ? (protection == UiStatus.Ok ? "No problems reported" : "No details reported")
                    : s.Protection!.Description!.Trim()));
        }
        StatusLines = statusLines;

        // Activation text prefers the flag; with no flag it uses the server's own text, and
        // "Unknown" when that is blank too.
        ActivationStatus = s is null ? UiStatus.Neutral : UiStatusMap.From(s.Activation?.Activated);
        ActivationText = s?.Activation?.Activated is true
            ? "Activated"
            : s?.Activation?.Activated is false
                ? "Not activated"
                : string.IsNullOrWhiteSpace(s?.Activation?.Text) ? "Unknown" : s!.Activation!.Text!;

        // The date stays whole; trimming it to a month read like a month of cover.
        var validUntil = ParseServerDate(s?.License?.ValidUntil);
        // A date that does not parse is shown as the server sent it.
        var validUntilText = validUntil is null ? s?.License?.ValidUntil : TimeText.Date(validUntil.Value);
        var licenseTier = LicenseTierText.Display(tier);
        // Tier plus validity, for example "Tier, valid until" followed by the date; tier alone
        // when no date text exists, and "Unknown" when the tier has no display text.
        LicenseText = licenseTier is null
            ? "Unknown"
            : string.IsNullOrWhiteSpace(validUntilText) ? licenseTier : $"{licenseTier}, valid until {validUntilText}";
        // The footer wants the tier and the month, not the whole validity text.
        LicenseChipText = licenseTier is null ? null :
            validUntil is null ? licenseTier : $"{licenseTier} until {validUntil.Value.ToString("MMM yyyy", CultureInfo.InvariantCulture)}";

        if (linesChanged)
        {
            // Running is Ok, installed but stopped is Warn, not installed is Neutral; rebuilt only
            // together with the status lines.
            Components = (s?.Components ?? new List<GuiComponent>())
                .Select(c => new OverviewComponentRow(
                    string.IsNullOrWhiteSpace(c.Name) ? "Unknown service" : c.Name,
                    c.Running ? UiStatus.Ok : IsInstalled(c) ? UiStatus.Warn : UiStatus.Neutral,
                    c.Running ? "Running" : IsInstalled(c) ? "Stopped" : "Not installed",
                    c.Version ?? string.Empty))
                .ToList();
        }

        // The product version comes from the component named "Endpoint protection", matched
        // without regard to case.
        var endpoint = s?.Components.FirstOrDefault(c =>
            string.Equals(c.Name, "Endpoint protection", StringComparison.OrdinalIgnoreCase));
        ProductVersion = string.IsNullOrWhiteSpace(endpoint?.Version) ? "Unknown" : endpoint.Version!;

        var engine = s?.Engine;
        // The allowed engine age depends on the update method; null means no limit applies.
        var maxAge = EngineMaxAgeDays(s?.UpdateMethod);
        var ageDays = engine?.AgeDays;
        var hasEngine = !string.IsNullOrWhiteSpace(engine?.Installed);
        // No snapshot is Neutral, no installed engine is Warn, an engine at or past its limit is
        // Err; with weekly updates the limit is 10, so 9 days is Ok and 10 days is Err.
        EngineStatus = s is null
            ? UiStatus.Neutral
            : !hasEngine
                ? UiStatus.Warn
                : ageDays is { } a
                    ? (maxAge is { } m && a >= m ? UiStatus.Err : UiStatus.Ok)
                    : UiStatus.Ok;
        EngineChipText = hasEngine
            ? ageDays is { } engineDays ? $"Engine {engine!.Installed} · {AgeText(engineDays)}" : $"Engine {engine!.Installed}"
            : s is null ? "Detection engine not known yet" : "Detection engine not reported";

        var computers = s?.Computers;
        // Warn as soon as fewer computers are protected than reported; 3 of 5 gives Warn and the
        // text "3 of 5 computers protected".
        ComputersStatus = computers is null || computers.Total == 0
            ? UiStatus.Neutral
            : computers.Protected >= computers.Total ? UiStatus.Ok : UiStatus.Warn;
        ComputersChipText = computers is null || computers.Total == 0
            ? null
            : $"{computers.Protected} of {computers.Total} computers protected";

        var lastUpdate = s?.LastUpdateUtc is { } lu ? TimeText.DateTime(lu, display) : null;
        // A next update on today's UTC date shows only the time, any other day shows date and
        // time.
        var next = s?.NextUpdateUtc is { } nu
            ? (nu.Date == DateTime.UtcNow.Date ? TimeText.Time(nu, display) : TimeText.DateTime(nu, display))
            : null;
        // Builds the sentence from whichever of the two times exist, or null when neither does.
        UpdateNote = lastUpdate is null && next is null
            ? null
            : lastUpdate is null
                ? $"Next update check at {next}."
                : next is null
                    ? $"Last update {lastUpdate}."
                    : $"Last update {lastUpdate}. Next check at {next}.";
        NextUpdateText = next is null ? null : "Next update check at " + next;

        var d30 = s?.Detections30d;
        WebBlockedText = d30?.Web.ToString(CultureInfo.InvariantCulture);
        // "All" plus the count when the 30-day total is above zero, otherwise the plain "Show
        // all".
        AllDetectionsText = d30 is { All: > 0 } all ? $"All {all.All}" : "Show all";
        AttentionText = NeedAttention(d30);

        // Also set by LoadNewsAsync once news arrives; here it follows the current tier.
        ShowNews = !isEntry && News.Count > 0;

        // Tiles, issues and the detections note run last because they read properties set above,
        // such as ProtectionPillText, EngineStatus and ComputersStatus.
        ApplyTiles(s, isElite);
        ApplyIssues(s, isEntry, protection, maxAge);
        ApplyDetectionsNote();
    }

    /// <summary>The same status as tiles, for the board layout.</summary>
    private void ApplyTiles(GuiSnapshot? s, bool isElite)
    {
        // With no snapshot every tile shows a dash and one shared word, still pointing at its
        // usual page.
        if (s is null)
        {
            var word = _snapshots.IsReachable ? "Loading" : "Not available";
            _protectionTile.Set("Protection status", "-", word, UiStatus.Neutral, PageKey.Protection);
            _engineTile.Set("Detection engine", "-", word, UiStatus.Neutral, PageKey.Updates);
            _activationTile.Set("Activation", "-", word, UiStatus.Neutral, PageKey.Protection);
            _detectionsTile.Set("Detections, 30 days", "-", word, UiStatus.Neutral, PageKey.Detections);
            _computersTile.Set("Computers protected", "-", word, UiStatus.Neutral, PageKey.Computers);
            _webTile.Set("Web pages blocked", "-", word, UiStatus.Neutral, PageKey.Detections);
            _edrOrMethodTile.Set(isElite ? "EDR sensor" : "Update method", "-", word, UiStatus.Neutral, isElite ? PageKey.Protection : PageKey.Updates);
            _licenseTile.Set("License", "-", word, UiStatus.Neutral, PageKey.About);
            return;
        }

        // The tile note is the first warning or error line with a description, else the overall
        // protection description, else none.
        var protectionNote = s.Protection?.Statuses?.FirstOrDefault(x => UiStatusMap.From(x.Status) is UiStatus.Warn or UiStatus.Err && !string.IsNullOrWhiteSpace(x.Description))?.Description;
        _protectionTile.Set("Protection status", ProtectionPillText, protectionNote ?? (string.IsNullOrWhiteSpace(s.Protection?.Description) ? null : s.Protection!.Description), ProtectionStatus, PageKey.Protection);

        var engine = s.Engine;
        _engineTile.Set("Detection engine", string.IsNullOrWhiteSpace(engine?.Installed) ? "Unknown" : engine!.Installed,
            engine?.AgeDays is { } days ? "Updated " + AgeText(days) : "Age not reported",
            EngineStatus, PageKey.Updates);

        // A product that is not activated sends the tile to Licensing instead of Protection.
        _activationTile.Set("Activation", s.Activation?.Activated is true ? "Activated" : s.Activation?.Activated is false ? "Not active" : "Unknown",
            s.Activation?.Activated is true ? "Product is activated" : s.Activation?.Activated is false ? "Contact support" : "Not reported",
            ActivationStatus, s.Activation?.Activated is false ? PageKey.Licensing : PageKey.Protection);

        var d30 = s.Detections30d;
        var attention = NeedAttention(d30);
        // Value is the threat count; status is Warn when detections need attention, Ok with no
        // threats, and Info when threats were found but all are acknowledged.
        _detectionsTile.Set("Detections, 30 days", d30 is null ? "-" : d30.Threats.ToString(CultureInfo.InvariantCulture),
            d30 is null ? "Not reported" : (attention ?? (d30.Threats == 0 ? "No threats found" : "Threats found")),
            d30 is null ? UiStatus.Neutral : attention is not null ? UiStatus.Warn : (d30.Threats == 0 ? UiStatus.Ok : UiStatus.Info),
            PageKey.Detections);

        var computers = s.Computers;
        // The note tells how many still need a check; 3 of 5 reads "2 to check".
        _computersTile.Set("Computers protected", computers is null ? "-" : $"{computers.Protected} of {computers.Total}",
            computers is null ? "Not reported" : (computers.Total == 0 ? "No computers report yet" : computers.Protected >= computers.Total ? "All up to date" : $"{computers.Total - computers.Protected} to check"),
            ComputersStatus, PageKey.Computers);

        _webTile.Set("Web pages blocked", d30 is null ? "-" : d30.Web.ToString(CultureInfo.InvariantCulture), "Last 30 days",
            d30 is null ? UiStatus.Neutral : UiStatus.Info, PageKey.Detections);

        // Elite shows the EDR sensor component; every other tier shows the update method in the
        // same tile.
        if (isElite)
        {
            var sensor = s.Components.FirstOrDefault(c => string.Equals(c.Name, "EDR sensor", StringComparison.OrdinalIgnoreCase));
            _edrOrMethodTile.Set("EDR sensor", sensor is null ? "Not found" : sensor.Running ? "Running" : IsInstalled(sensor) ? "Stopped" : "Not installed",
                "Windows service",
                sensor is null ? UiStatus.Warn : sensor.Running ? UiStatus.Ok : UiStatus.Warn,
                PageKey.Protection);
        }
        else
        {
            var (method, methodNote) = UpdateMethodText(s.UpdateMethod);
            var notSet = UpdateMethodNotSet(s.UpdateMethod);
            // An unset method shows Warn and links to the tools setup page instead of Updates.
            _edrOrMethodTile.Set("Update method", method, methodNote, notSet ? UiStatus.Warn : UiStatus.Neutral, notSet ? PageLinks.ToolsSetUp : PageKey.Updates);
        }

        var licenseUntil = ParseServerDate(s.License?.ValidUntil);
        // The validity note mirrors LicenseText: parsed date, raw text, or nothing.
        _licenseTile.Set("License", LicenseTierText.Display(s.License?.Tier) ?? "Unknown", licenseUntil is null ? (string.IsNullOrWhiteSpace(s.License?.ValidUntil) ? null : "Until " + s.License!.ValidUntil) : "Until " + TimeText.Date(licenseUntil.Value),
            UiStatus.Neutral, PageKey.About);
    }

    /// <summary>
    /// Collects every open issue, sorts errors first and fills the banner from the first one.
    /// </summary>
    private void ApplyIssues(GuiSnapshot? s, bool isEntry, UiStatus protection, int? maxAge)
    {
        var issues = new List<OverviewIssue>();

        // Connection problems come first; a reachable server that reports an error through
        // ErrorText is listed instead.
        if (!_snapshots.IsReachable)
        {
            issues.Add(_snapshots.ServerNeedsUpdate
                ? new OverviewIssue(UiStatus.Warn, "The server service answers, but it is too old for this console. Update the server.", "Support contacts", PageKey.About)
                : new OverviewIssue(UiStatus.Err, "No connection to the server service.", "Connection test", PageKey.Tools));
        }
        else if (!string.IsNullOrWhiteSpace(ErrorText))
        {
            // A failed server action says so right away.
            issues.Add(new OverviewIssue(UiStatus.Err, Sentence(ErrorText!), "Connection test", PageKey.Tools));
        }

        if (s is not null)
        {
            // Only warning and error lines with a description become issues.
            var problems = (s.Protection?.Statuses ?? new List<GuiProtectionStatus>())
                .Where(x => UiStatusMap.From(x.Status) is UiStatus.Warn or UiStatus.Err && !string.IsNullOrWhiteSpace(x.Description))
                .ToList();
            // Searches problem descriptions for a word, without regard to case, so the extra
            // activation and engine issues are not listed a second time.
            bool Reported(string word) => problems.Any(p => p.Description!.Contains(word, StringComparison.OrdinalIgnoreCase));

            foreach (var protectionStatus in problems)
            {
                issues.Add(new OverviewIssue(UiStatusMap.From(protectionStatus.Status), Sentence(protectionStatus.Description!), "Details", PageKey.Protection));
            }
            // The overall protection description is used only when no single line already
            // explained the problem.
            if (problems.Count == 0 && protection is UiStatus.Warn or UiStatus.Err && !string.IsNullOrWhiteSpace(s.Protection?.Description))
            {
                issues.Add(new OverviewIssue(protection, Sentence(s.Protection!.Description!), "Details", PageKey.Protection));
            }
            // The status report usually carries the activation problem already. Say it again only
            // when it does not, and never twice.
            if (s.Activation?.Activated == false && !Reported("activat"))
            {
                issues.Add(new OverviewIssue(UiStatus.Err, "Endpoint protection is not activated.", "Contact support", PageKey.About));
            }

            // Same limit as EngineStatus, so the engine issue appears exactly when the engine chip
            // is Err, unless a status line already mentions the engine.
            if (s.Engine?.AgeDays is int engineDays && maxAge is int allowed && engineDays >= allowed && !Reported("engine"))
            {
                issues.Add(new OverviewIssue(UiStatus.Err, $"Detection engine is {engineDays} days old.", "Open Updates", PageKey.Updates));
            }

            if (UpdateMethodNotSet(s.UpdateMethod))
            {
                issues.Add(new OverviewIssue(UiStatus.Warn, "The update method is not set up.", "Set up", PageLinks.ToolsSetUp));
            }
            // One issue per component that is installed, named and not running.
            foreach (var c in s.Components.Where(c => !c.Running && IsInstalled(c) && !string.IsNullOrWhiteSpace(c.Name)))
            {
                issues.Add(new OverviewIssue(UiStatus.Warn, $"{c.Name} service is stopped.", "Details", PageKey.Protection));
            }

            var computers = s.Computers;
            // Five reported and three protected gives "2 computers on board need attention."
            if (computers is not null && computers.Protected < computers.Total)
            {
                var open = computers.Total - computers.Protected;
                issues.Add(new OverviewIssue(UiStatus.Warn,
                    open == 1 ? "1 computer on board needs attention." : $"{open} computers on board need attention.",
                    "Review", PageKey.Computers));
            }
            if (!isEntry && s.UnknownDevices > 0)
            {
                issues.Add(new OverviewIssue(UiStatus.Warn,
                    s.UnknownDevices == 1 ? "1 unknown device on the network." : $"{s.UnknownDevices} unknown devices on the network.",
                    "Review", PageKey.NetworkDiscovery));
            }
        }

        // OrderBy keeps the insertion order within each group, so errors come first in the order
        // added, then everything else.
        _issues = issues
            .OrderBy(i => i.Severity == UiStatus.Err ? 0 : 1)
            .ToList();

        HasIssue = _issues.Count > 0;
        if (!HasIssue)
        {
            ShowAllText = null;
            return;
        }

        var first = _issues[0];
        var more = _issues.Count - 1;
        // With one error and two warnings the banner is Err and titled by the error.
        IssueStatus = _issues.Any(i => i.Severity == UiStatus.Err) ? UiStatus.Err : UiStatus.Warn;
        IssueTitle = first.Title;
        // The count excludes the shown issue: three issues give " And 2 more items."
        IssueDetail = more switch
        {
            0 => null,
            1 => " And 1 more item.",
            _ => $" And {more} more items.",
        };
        IssueActionText = first.ActionText;
        IssueTarget = first.Target;
        ShowAllText = more > 0 ? "Show all" : null;
    }

    /// <summary>
    /// Loads the detection rows for the current layout and tab; refresh is passed on to the service
    /// as its refresh flag.
    /// </summary>
    private async Task LoadDetectionsAsync(bool refresh = false)
    {
        // Newer intent wins. A slow open must not paint over a fresh refresh.
        _detectionsLoad?.Cancel();
        // Linked to Lifetime, so closing the page also stops the load.
        var load = CancellationTokenSource.CreateLinkedTokenSource(Lifetime);
        _detectionsLoad = load;
        // The counts are taken now, so the rows are tied to the snapshot that was current when the
        // request left.
        _loadingCounts = DetectionCounts(_snapshots.Current);
        // Only the tile layout filters by tab; the list layout always asks for all kinds.
        var kind = IsTiles ? TabKind(DetectionsTab) : "all";
        var limit = IsTiles ? TilesDetectionRows : BalancedDetectionRows;
        // Existing rows stay visible during a reload; the loading message shows only on an empty
        // table.
        if (DetectionRows.Count == 0)
        {
            DetectionsMessage = "Loading detections.";
        }

        try
        {
            var rows = await _detectionsService.GetDetectionsAsync(30, kind, limit, refresh, load.Token);
            // A newer load may have cancelled this one after the reply arrived; its rows must not
            // replace the newer ones.
            load.Token.ThrowIfCancellationRequested();
            _detections = rows;
            _detectionsLoaded = true;
            // Recording the counts stops OnSnapshotChanged from reloading for a snapshot with the
            // same counts.
            _detectionsCounts = _loadingCounts;
            DetectionsFailed = false;
            BuildDetectionRows();
        }
        catch (OperationCanceledException) when (load.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            _detections = new List<GuiDetection>();
            _detectionsLoaded = true;
            _detectionsCounts = _loadingCounts;
            // The table and its users must not keep older rows under a fresh summary.
            DetectionsFailed = true;
            BuildDetectionRows();
        }
        finally
        {
            // Only clears the field when no newer load replaced it, so a newer load is still
            // cancellable.
            if (ReferenceEquals(_detectionsLoad, load))
            {
                _detectionsLoad = null;
            }
            load.Dispose();
        }
    }

    /// <summary>
    /// Turns the fetched detections into rows and picks the message that goes with them.
    /// </summary>
    private void BuildDetectionRows()
    {
        var display = _settings.TimeDisplay;
        DetectionRows = _detections.Select(d =>
        {
            var time = TimeText.DateTime(d.TimeUtc, display);
            var computer = string.IsNullOrWhiteSpace(d.Computer) ? "Unknown computer" : d.Computer.Trim();
            // A blank action reads "No action" when the detection is known unhandled, else
            // "Unknown"; one server wording is shortened.
            var action = string.IsNullOrWhiteSpace(d.Action)
                ? d.Handled is false ? "No action" : "Unknown"
                : string.Equals(d.Action.Trim(), "Cleaned by deleting", StringComparison.OrdinalIgnoreCase) ? "Cleaned (deleted)" : d.Action.Trim();
            var status = d.Handled is true ? UiStatus.Ok : d.Handled is false ? UiStatus.Warn : UiStatus.Neutral;
            return new OverviewDetectionRow(
                string.IsNullOrWhiteSpace(d.Name) ? "Unknown detection" : d.Name.Trim(),
                string.IsNullOrWhiteSpace(d.ObjectUri) ? null : d.ObjectUri.Trim(),
                computer,
                d.FoundBy?.Trim() ?? string.Empty,
                action,
                status,
                time,
                time + " · " + computer);
        }).ToList();

        // Failure wins over rows; an empty result in a filtered tab says no detections of this
        // kind.
        DetectionsMessage = DetectionsFailed ? "Detections are not available. The server service did not answer." :
            DetectionRows.Count > 0 ? null :
            IsTiles && DetectionsTab != 0 ? "No detections of this kind in the last 30 days." :
            "No detections in the last 30 days.";
    }

    /// <summary>A slot never shows another computer's rows.</summary>
    private void ClearDetections()
    {
        _detections = new List<GuiDetection>();
        // Marked unloaded so a time display change does not rebuild the emptied table.
        _detectionsLoaded = false;
        DetectionRows = new List<OverviewDetectionRow>();
        DetectionsMessage = "Loading detections.";
    }

    /// <summary>
    /// Picks the 30-day count for the current tab; no counts clears the note.
    /// </summary>
    private void ApplyDetectionsNote()
    {
        var d30 = _snapshots.Current?.Detections30d;
        if (d30 is null) { DetectionsNote = null; return; }

        var count = DetectionsTab switch
        {
            1 => d30.Threats,
            2 => d30.Web,
            3 => d30.Device,
            _ => d30.All,
        };
        DetectionsNote = $"{count} in the last 30 days, newest first";
    }

    /// <summary>
    /// Null when the unacknowledged count is missing or zero, so callers can use it as a flag.
    /// </summary>
    private static string? NeedAttention(GuiDetectionCounts? d30) =>
        d30?.Unacknowledged is { } n && n > 0 ? $"{n} need attention" : null;

    /// <summary>
    /// Maps the tab index to the kind string the detections service is queried with.
    /// </summary>
    private static string TabKind(int tab) => tab switch
    {
        1 => "threat",
        2 => "web",
        3 => "device",
        _ => "all",
    };

    /// <summary>
    /// Fetches news and keeps the newest two items that have a subject.
    /// </summary>
    private async Task LoadNewsAsync(CancellationToken ct)
    {
        List<NewsItem> items;
        try
        {
            items = await _newsService.GetNewsAsync(false, ct);
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            // Any error IsServerError accepts, including a TaskCanceledException, leaves the news
            // empty instead of failing LoadAsync.
            items = new List<NewsItem>();
        }

        // Items without a date sort last because null orders lowest in a descending sort.
        News = items
            .Where(n => !string.IsNullOrWhiteSpace(n.subject))
            .OrderByDescending(n => n.date)
            .Take(NewsRows)
            .Select(n => new OverviewNewsRow(
                n.subject.Trim(),
                OneLine(n.message),
                n.date is { } d ? TimeText.Date(d) : string.Empty))
            .ToList();
        ShowNews = News.Count > 0 && !string.Equals(_snapshots.Current?.License?.Tier, "Entry", StringComparison.OrdinalIgnoreCase);
    }

    private async Task LoadTasksAsync(CancellationToken ct)
    {
        try
        {
            var tasks = await _tasks.GetTasksAsync(ct);
            // Counts tasks that have finished, did not start again after finishing, and are not
            // marked failed; one started after its last finish is not counted.
            var completed = tasks.Count(t => t.LastFinished is not null && (t.LastStarted is null || t.LastFinished >= t.LastStarted) && t.LastFailed != true);
            TasksCompletedText = completed.ToString(CultureInfo.InvariantCulture);

            // The client info report task, if present, feeds the last report text.
            var report = tasks.FirstOrDefault(t => t.TaskName == TaskEnum.SendClientInfo);
            (LastReportText, LastReportSuffix) = ClientStateReportText.For(report?.Route, report?.LastSucceeded, report?.LastFinished, DateTime.UtcNow);
        }
        catch (Exception ex) when (IsServerError(ex))
        {
            // On failure the texts are cleared instead of keeping values from an earlier load.
            TasksCompletedText = null;
            LastReportText = null;
            LastReportSuffix = null;
        }
    }

    /// <summary>
    /// Reacts to the two settings this page shows; other setting changes are ignored.
    /// </summary>
    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(IConsoleSettingsStore.OverviewLayout):
                IsTiles = _settings.OverviewLayout == OverviewLayout.Tiles;
                break;
            case nameof(IConsoleSettingsStore.TimeDisplay):
                Apply();
                // Rows hold formatted times, so they are rebuilt from the kept detections without
                // asking the server again.
                if (_detectionsLoaded) BuildDetectionRows();
                break;
        }
    }

    /// <summary>
    /// The explicit installed flag wins; without it a running component or one with a version
    /// counts as installed.
    /// </summary>
    private static bool IsInstalled(GuiComponent c) =>
        c.Installed ?? (c.Running || !string.IsNullOrEmpty(c.Version));

    /// <summary>
    /// The errors that mean the server service did not answer.
    /// </summary>
    private static bool IsServerError(Exception ex) =>
        ex is ServerUnreachableException or HttpRequestException or JsonException or TaskCanceledException;

    /// <summary>
    /// Word for the protection pill; Neutral, Info and any other status read "Unknown".
    /// </summary>
    private static string StatusWord(UiStatus status) => status switch
    {
        UiStatus.Ok => "OK",
        UiStatus.Warn => "Attention",
        UiStatus.Err => "Problem",
        _ => "Unknown",
    };

    /// <summary>
    /// Zero or negative days read "today", so a clock ahead of the server never shows a negative
    /// age.
    /// </summary>
    private static string AgeText(int days) => days switch
    {
        <= 0 => "today",
        1 => "1 day ago",
        _ => $"{days} days ago",
    };

    // What counts as an outdated engine, per update method.
    private static int? EngineMaxAgeDays(string? updateMethod) => updateMethod?.Trim().ToLowerInvariant() switch
    {
        "daily" or "1" => 3,
        "weekly" or "2" => 10,
        _ => null,
    };

    /// <summary>One table for what counts as “update method not set up”.</summary>
    private static bool UpdateMethodNotSet(string? updateMethod) =>
        updateMethod?.Trim().ToLowerInvariant() switch
        {
            null or "" or "not selected" or "0" => true,
            _ => false,
        };

    /// <summary>
    /// Maps a method, by name or digit, to a short label and a note; an unknown method is shown
    /// trimmed as sent, with no note.
    /// </summary>
    private static (string method, string? note) UpdateMethodText(string? updateMethod)
    {
        return updateMethod?.Trim().ToLowerInvariant() switch
        {
            "daily" or "1" => ("Online", "Daily download"),
            "weekly" or "2" => ("Online", "Weekly download"),
            "pop3" or "3" => ("Email", "POP3 mailbox"),
            "imap" or "4" => ("Email", "IMAP mailbox"),
            "externalmailclient" or "5" => ("Email", "Mail program"),
            null or "" or "not selected" or "0" => ("Not set", "Set it up in Tools"),
            _ => (updateMethod.Trim(), null),
        };
    }

    /// <summary>
    /// Reads a server date given as eight digits of year, month and day, or any other form the
    /// invariant culture accepts, taken as UTC.
    /// </summary>
    private static DateTime? ParseServerDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var text = value.Trim();
        // The compact form is tried first because the general parser does not read it.
        if (DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
        {
            return exact;
        }
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Trims the text and ends it with one period, so issue titles read as sentences.
    /// </summary>
    private static string Sentence(string text)
    {
        var t = text.Trim();
        return t.EndsWith('.') ? t : t + ".";
    }

    /// <summary>A news message arrives in its own lines and indentation; the overview shows one line.</summary>
    private static string OneLine(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : string.Join(" ", text.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Unsubscribes from both stores so they stop calling into this view model, and cancels the
    /// running detection load.
    /// </summary>
    public override void Dispose()
    {
        _snapshots.Changed -= OnSnapshotChanged;
        _settings.PropertyChanged -= OnSettingChanged;
        _detectionsLoad?.Cancel();
        base.Dispose();
    }
}
