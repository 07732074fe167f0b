using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Helpers;
using Guardian.Models.Computers;
using Guardian.Models.Detections;
using Guardian.Models.Insight;
using Guardian.Modals.InsightThreats;
using Guardian.Modals.InsightThreats.ViewModel;
using Guardian.Modals.Reports;
using Guardian.Modals.Reports.ViewModel;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Guardian.ViewModels;

/// <summary>
/// The Detections page. A tab rail (All/Threats/Web/Device), an EDR tab
/// (Insight EDR data per computer, UTC month) and an Actions tab
/// (acknowledgements, 30 days). All/Threats/Web/Device share one table.
/// Reload refetches; switching tabs shows the kept rows of a tab already
/// fetched and fetches a tab that has none. A change in the 30-day counts
/// drops the kept rows once the page has been shown.
/// </summary>
public sealed partial class DetectionsViewModel : PageViewModel
{
    // 30 days, at most 200 rows per tab.
    public const int Days = 30;
    public const int Limit = 200;

    private readonly IDetectionsService _detections;
    private readonly IAcknowledgementsService _acknowledgements;
    private readonly IComputerActionsService _actions;
    private readonly ISnapshotStore _snapshots;
    private readonly IInsightService _insight;
    private readonly IDialogService _dialogs;
    private readonly IDownloadService _downloads;
    private readonly INotificationService _toast;

    // Rows already fetched, one list per detection tab. A tab reads: cache,
    // fetch, cache.
    private readonly Dictionary<string, List<DetectionRow>> _rowsByKind = new();
    private List<InsightData>? _edrRows;
    private List<AcknowledgementRow>? _ackRows;
    // The opened server does not serve acknowledgements: show empty with a
    // note rather than failing.
    private bool _actionsNotSupported;

    // The 30-day counts the table was last built under. When they move a
    // detection landed, or got acknowledged, so the kept rows are stale.
    private (int total, int threats, int web, int device, int other, int? unacknowledged)? _seenCounts;

    // The tab that is shown; default All.
    private DetectionTab _selectedTab = DetectionTab.All;

    /// <summary>The tabs the license allows.</summary>
    public ObservableCollection<DetectionTab> Tabs { get; } = new();

    public DetectionTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Tabs compare by reference. A null is ignored and the current tab is kept, which also
            // covers Tabs being cleared and refilled.
            if (value is null || ReferenceEquals(value, _selectedTab))
            {
                return;
            }
            _selectedTab = value;
            OnPropertyChanged(nameof(SelectedTab));
            // These depend on the tab but are computed, so the property attributes cannot raise
            // them.
            OnPropertyChanged(nameof(IsEdrTab));
            OnPropertyChanged(nameof(IsActionsTab));
            OnPropertyChanged(nameof(EmptyText));
            ShowSelectedTab();
        }
    }

    public bool IsEdrTab => _selectedTab.IsEdr;
    public bool IsActionsTab => _selectedTab.IsActions;

    // Replaced only after a load, so the Open buttons during a refresh keep
    // the rows they clicked.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTable), nameof(ShowEmpty))]
    public partial List<DetectionRow> Rows { get; set; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowEdrTable), nameof(ShowEmpty))]
    public partial List<InsightData> EdrComputers { get; set; } = new();

    // The selected row of the EDR table.
    [ObservableProperty]
    public partial InsightData? SelectedEdrComputer { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowActionsTable), nameof(ShowEmpty))]
    public partial List<AcknowledgementRow> AcknowledgementRows { get; set; } = new();

    // The Acknowledged column, only where the 30-day counts carry the
    // unacknowledged count.
    [ObservableProperty]
    public partial bool ShowAckColumn { get; set; }

    // The shown tab has finished loading, with rows or an empty result.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTable), nameof(ShowEdrTable), nameof(ShowActionsTable), nameof(ShowEmpty), nameof(ShowLoading), nameof(ShowFailed))]
    public partial bool IsTabLoaded { get; set; }

    [ObservableProperty]
    public partial string? CountText { get; set; }

    [ObservableProperty]
    public partial bool CanDownloadReport { get; set; } = true;

    public bool ShowTable => IsTabLoaded && !IsEdrTab && !IsActionsTab && Rows.Count > 0;
    public bool ShowEdrTable => IsTabLoaded && IsEdrTab && EdrComputers.Count > 0;
    public bool ShowActionsTable => IsTabLoaded && IsActionsTab && AcknowledgementRows.Count > 0;

    public bool ShowEmpty => IsTabLoaded && (IsEdrTab
        ? EdrComputers.Count == 0
        : IsActionsTab
            ? AcknowledgementRows.Count == 0
            : Rows.Count == 0);

    public bool ShowLoading => !IsTabLoaded && ErrorText is null;
    public bool ShowFailed => !IsTabLoaded && ErrorText is not null;

    // The empty text speaks for the tab that is shown.
    public string EmptyText => IsEdrTab
        ? "No computers report EDR data this month."
        : IsActionsTab
            ? _actionsNotSupported
                ? "This server version does not show actions taken. Update the server to see them."
                : $"No actions taken in the last {Days} days."
            : "No detections in this view.";

    public DetectionsViewModel(
        IDetectionsService detections,
        IAcknowledgementsService acknowledgements,
        IComputerActionsService actions,
        ISnapshotStore snapshots,
        IInsightService insight,
        IDialogService dialogs,
        IDownloadService downloads,
        INotificationService toast)
    {
        _detections = detections;
        _acknowledgements = acknowledgements;
        _actions = actions;
        _snapshots = snapshots;
        _insight = insight;
        _dialogs = dialogs;
        _downloads = downloads;
        _toast = toast;

        UpdateTabs();
        // Baseline before listening, so the first snapshot we see is a real
        // change rather than the counts arriving.
        _seenCounts = CountsOf(_snapshots);
        ShowAckColumn = _snapshots.Current?.Detections30d?.Unacknowledged is not null;
        _snapshots.Changed += OnSnapshotChanged;
        // The license type can arrive after the page was built; the tabs
        // follow it.
        LicenseTypeService.Instance.PropertyChanged += OnLicenseChanged;
    }

    public override Task ActivateAsync()
    {
        // Set before the base runs, so counts that move during the first load already trigger a
        // refetch.
        _activated = true;
        return base.ActivateAsync();
    }

    // Set once the page has been shown; count changes before that do not
    // refetch.
    private bool _activated;

    protected override async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Loop until the tab that was fetched is still the one shown.
        while (true)
        {
            // Captured so the rows are stored under the tab that was fetched, even if the user
            // switches tabs during the await.
            var tab = _selectedTab;
            if (tab.IsEdr)
            {
                _edrRows = await _insight.GetInsightLogsAsync(cancellationToken);
            }
            else if (tab.IsActions)
            {
                await LoadActionsAsync(cancellationToken);
            }
            else
            {
                var fetched = await _detections.GetDetectionsAsync(
                    Days, tab.Key, Limit, refresh: IsUserRefresh, cancellationToken);
                // Kept under the fetched tab's key; if another tab is now shown, these rows wait
                // in the cache until the user comes back.
                _rowsByKind[tab.Key] = fetched.Select(DetectionRow.From).ToList();
            }
            // Checks the tab shown now, not the one fetched. If the user moved to a tab with no
            // cached rows, the loop fetches that tab within the same refresh.
            if (TryShowCached(_selectedTab))
            {
                return;
            }
        }
    }

    private async Task LoadActionsAsync(CancellationToken cancellationToken)
    {
        try
        {
            var acknowledgements = await _acknowledgements.GetAcknowledgementsAsync(
                Days, refresh: IsUserRefresh, cancellationToken);
            _ackRows = acknowledgements.Select(AcknowledgementRow.From).ToList();
            // Reset so the note goes away once the server serves the endpoint.
            _actionsNotSupported = false;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            // A server older than the endpoint: empty, with a note.
            _ackRows = new List<AcknowledgementRow>();
            _actionsNotSupported = true;
        }
    }

    [RelayCommand]
    private Task ReloadAsync()
    {
        // Every tab is dropped, not just the shown one, so each tab refetches when it is next
        // opened.
        ForgetLoadedTabs();
        return RefreshFromUserAsync();
    }

    [RelayCommand]
    private async Task DownloadReportAsync()
    {
        using var viewModel = new DownloadReportsViewModel(_downloads, _toast);
        await _dialogs.ShowAsync(new DownloadReportsModal { DataContext = viewModel });
    }

    [RelayCommand]
    private async Task ShowEdrDetailsAsync(InsightData computer)
    {
        if (computer is null)
        {
            return;
        }
        // The dialog is shown first; its rows load while it is open, and the
        // view model lives until it closes.
        using var viewModel = new InsightThreatsViewModel(computer, _insight);
        var dialog = _dialogs.ShowAsync(new InsightThreatsModal { DataContext = viewModel });
        // Not awaited, so the rows fill in while the dialog is open. The await below keeps the
        // view model alive until the dialog closes, and using then disposes it.
        viewModel.LoadAsync();
        await dialog;
    }

    // Switching between fetched tabs shows this page's own kept rows.
    private void ShowSelectedTab()
    {
        if (!TryShowCached(_selectedTab))
        {
            IsTabLoaded = false;
            CountText = null;
            if (!IsRefreshing)
            {
                // A running refresh needs no second one: its loop in LoadAsync sees the new tab
                // when its fetch ends and loads that tab.
                RefreshAsync();
            }
        }
    }

    private bool TryShowCached(DetectionTab tab)
    {
        if (!ReferenceEquals(tab, _selectedTab))
        {
            return false;
        }
        if (tab.IsEdr)
        {
            if (_edrRows is null)
            {
                return false;
            }
            EdrComputers = _edrRows;
            CountText = _edrRows.Count == 1
                ? "1 computer · counts for this month (UTC)"
                : $"{_edrRows.Count} computers · counts for this month (UTC)";
        }
        else if (tab.IsActions)
        {
            if (_ackRows is null)
            {
                return false;
            }
            AcknowledgementRows = _ackRows;
            // With no actions, the empty text speaks instead of a count.
            CountText = _ackRows.Count == 0
                ? null
                : $"{_ackRows.Count} in the last {Days} days, newest first";
            // The note about an unsupported server depends on the last load, so EmptyText is
            // raised again.
            OnPropertyChanged(nameof(EmptyText));
        }
        else
        {
            if (!_rowsByKind.TryGetValue(tab.Key, out var rows))
            {
                return false;
            }
            Rows = rows;
            CountText = rows.Count == 0
                ? $"None in the last {Days} days"
                : rows.Count >= Limit
                    ? $"Latest {Limit} in the last {Days} days, newest first"
                    : $"{rows.Count} in the last {Days} days, newest first";
        }
        IsTabLoaded = true;
        // Assigning the same cached list again raises nothing, and IsTabLoaded may already be
        // true, so the visibility flags are raised by hand.
        OnPropertyChanged(nameof(ShowTable));
        OnPropertyChanged(nameof(ShowEdrTable));
        OnPropertyChanged(nameof(ShowActionsTable));
        OnPropertyChanged(nameof(ShowEmpty));
        return true;
    }

    private void ForgetLoadedTabs()
    {
        _rowsByKind.Clear();
        _edrRows = null;
        _ackRows = null;
    }

    // The snapshots store tells us the 30-day counts moved; rebuild the tabs
    // for the license, and once the page has been shown drop what we loaded
    // and reload.
    private void OnSnapshotChanged(object? sender, EventArgs e)
    {
        UpdateTabs();
        ShowAckColumn = _snapshots.Current?.Detections30d?.Unacknowledged is not null;
        var counts = CountsOf(_snapshots);
        // A snapshot without counts keeps the old baseline.
        if (counts is null)
        {
            return;
        }
        // The first counts after none only set the baseline. Tuple equality covers all six fields,
        // so (10,4,3,2,1,5) to (10,4,3,2,1,4) counts as a change, since one detection was
        // acknowledged.
        bool changed = _seenCounts.HasValue && _seenCounts != counts;
        _seenCounts = counts;
        // The baseline moves even before the page is shown, so the first view does not trigger a
        // refetch.
        if (!changed || !_activated)
        {
            return;
        }
        ForgetLoadedTabs();
        ReloadWhenVisible();
    }

    private void OnLicenseChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LicenseTypeService.LicenseType))
        {
            return;
        }
        // Marshalled to the dispatcher so that Tabs, which the UI reads, changes on the UI thread.
        // With no Application there is no rebuild.
        Application.Current?.Dispatcher.InvokeAsync(UpdateTabs);
    }

    private void UpdateTabs()
    {
        var licenseTier = _snapshots.Current?.License?.Tier;
        // Either source alone makes the license Entry.
        bool isEntry = LicenseTypeService.Instance.LicenseType == LicenseTypeEnum.Entry
            || TierIs(licenseTier, "Entry");
        bool isElite = TierIs(licenseTier, "Elite");
        CanDownloadReport = !isEntry;

        // All, Threats and Web always; Device unless Entry, EDR on Elite,
        // Actions last.
        var tabs = new List<DetectionTab>
        {
            DetectionTab.All,
            DetectionTab.Threats,
            DetectionTab.Web
        };
        if (!isEntry)
        {
            tabs.Add(DetectionTab.Device);
        }
        if (isElite)
        {
            tabs.Add(DetectionTab.Edr);
        }
        tabs.Add(DetectionTab.Actions);

        // The same tabs in the same order leave the collection and the selection untouched.
        if (Tabs.SequenceEqual(tabs))
        {
            return;
        }
        // The shown tab is gone: fall back to All.
        var shown = tabs.Contains(_selectedTab) ? _selectedTab : DetectionTab.All;
        Tabs.Clear();
        foreach (var tab in tabs)
        {
            Tabs.Add(tab);
        }
        // The same tab survives. The setter would return early on the same reference, so the
        // property is raised to make the selector pick the tab again in the refilled list.
        if (ReferenceEquals(shown, _selectedTab))
        {
            OnPropertyChanged(nameof(SelectedTab));
        }
        else
        {
            // Through the setter, so the fallback tab is shown and fetched if it has no rows.
            SelectedTab = shown;
        }
    }

    /// <summary>
    /// Trimmed and case-insensitive, so " elite " matches "Elite".
    /// </summary>
    private static bool TierIs(string? tier, string name) =>
        string.Equals(tier?.Trim(), name, StringComparison.OrdinalIgnoreCase);

    private static (int total, int threats, int web, int device, int other, int? unacknowledged)? CountsOf(
        ISnapshotStore snapshots)
    {
        var counts = snapshots.Current?.Detections30d;
        return counts is null
            ? null
            : (counts.Total, counts.Threats, counts.Web, counts.Device, counts.Other, counts.Unacknowledged);
    }

    // ShowLoading and ShowFailed depend on the base's ErrorText.
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(ErrorText))
        {
            OnPropertyChanged(nameof(ShowLoading));
            OnPropertyChanged(nameof(ShowFailed));
        }
    }

    public override void Dispose()
    {
        // The service instance outlives the page. Left subscribed, its event would keep this view
        // model alive.
        _snapshots.Changed -= OnSnapshotChanged;
        LicenseTypeService.Instance.PropertyChanged -= OnLicenseChanged;
        base.Dispose();
    }
}
