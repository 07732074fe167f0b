using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Guardian.Clients.GuardianServerService;
using Guardian.Models.Awareness;
using Guardian.Services.Interfaces;

namespace Guardian.ViewModels;

/// <summary>
///     The Awareness page, which lists the results of the awareness training.
///     Read only, with a refresh that gets the answer from the server
/// </summary>
public sealed partial class AwarenessViewModel : PageViewModel {
    /// <summary>
    ///     The tabs above the list. The index is the contract with the view, which holds the same order.
    /// </summary>
    public const int CrewTab = 0;
    /// <summary>
    /// Must match the position of the All exams tab in the view; any other index shows the
    /// latest-per-crew list.
    /// </summary>
    public const int AllExamsTab = 1;

    private readonly IAwarenessService _awareness;
    private readonly INotificationService _toast;

    public AwarenessViewModel(IAwarenessService awareness, INotificationService toast) {
        _awareness = awareness;
        _toast = toast;
    }

    /// <summary>
    ///     Which list is shown, <see cref="CrewTab" /> or <see cref="AllExamsTab" />.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Rows))]
    [NotifyPropertyChangedFor(nameof(ListNote))]
    private int _tabIndex;

    /// <summary>
    ///     The list of the selected tab. Read-only, as every result is.
    /// </summary>
    public IReadOnlyList<AwarenessResultRow> Rows => TabIndex == AllExamsTab ? Summary.All : Summary.Latest;

    /// <summary>
    ///     The tabs named for themselves, each with the number behind it.
    /// </summary>
    public string CrewTabText => $"Crew members ({Summary.CrewCount})";
    public string AllExamsTabText => $"All exams ({Summary.All.Count})";

    public string ListNote => TabIndex == AllExamsTab
        ? "Every exam, newest first"
        : "Latest exam of each crew member, newest first";

    #region Loading

    /// <summary>
    ///     Set once the first load has come back, so the first screen is not shown before the answer is known
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoading))]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _hasLoaded;

    /// <summary>
    ///     Loading, while the first answer is not yet in and no error has come back to take its place
    /// </summary>
    public bool IsLoading => !HasLoaded && ErrorText is null;

    /// <summary>
    /// Counts crew members, not exams, so a server with results always has at least one crew member
    /// here.
    /// </summary>
    public bool HasResults => HasLoaded && Summary.CrewCount > 0;

    /// <summary>
    ///     Loaded, but the server has nothing to show
    /// </summary>
    public bool IsEmpty => HasLoaded && Summary.CrewCount == 0;

    #endregion
    #region Summary cards

    /// <summary>
    /// Every derived text and status below reads Summary, so each must be listed here or the view
    /// keeps its old value after a reload.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Rows))]
    [NotifyPropertyChangedFor(nameof(ListNote))]
    [NotifyPropertyChangedFor(nameof(CrewTabText))]
    [NotifyPropertyChangedFor(nameof(AllExamsTabText))]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(PassedText))]
    [NotifyPropertyChangedFor(nameof(PassedStatus))]
    [NotifyPropertyChangedFor(nameof(PassedSub))]
    [NotifyPropertyChangedFor(nameof(AverageText))]
    [NotifyPropertyChangedFor(nameof(AverageStatus))]
    [NotifyPropertyChangedFor(nameof(NotPassedText))]
    [NotifyPropertyChangedFor(nameof(NotPassedStatus))]
    [NotifyPropertyChangedFor(nameof(NewestUtc))]
    private AwarenessSummary _summary = AwarenessSummary.Empty;

    /// <summary>
    /// With no crew the card shows a bare "0" rather than "0 of 0". Invariant culture keeps the
    /// digits the same on every machine.
    /// </summary>
    public string PassedText => Summary.CrewCount == 0
        ? "0"
        : string.Format(CultureInfo.InvariantCulture, "{0} of {1}", Summary.Passed, Summary.CrewCount);

    /// <summary>
    /// Neutral when there is nothing to count; otherwise Ok even if few passed, since the
    /// not-passed card carries the warning.
    /// </summary>
    public Components.UiStatus PassedStatus =>
        Summary.CrewCount == 0 ? Components.UiStatus.Neutral : Components.UiStatus.Ok;

    public string PassedSub => Summary.CrewCount == 1 ? "Crew member, latest exam" : "Crew members, latest exam";

    /// <summary>
    /// No average when no exam has a score, shown as Unknown rather than 0%, which would read as a
    /// real result. For example 85 shows as "85%".
    /// </summary>
    public string AverageText => Summary.AverageScore is { } score
        ? score.ToString(CultureInfo.InvariantCulture) + "%"
        : "Unknown";

    public Components.UiStatus AverageStatus =>
        Summary.AverageScore is null ? Components.UiStatus.Neutral : Components.UiStatus.Acc;

    public string NotPassedText => Summary.NotPassed.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero or less reads as Ok; any crew member not passed turns the card to Warn.
    /// </summary>
    public Components.UiStatus NotPassedStatus =>
        Summary.NotPassed <= 0 ? Components.UiStatus.Ok : Components.UiStatus.Warn;

    public System.DateTime? NewestUtc => Summary.NewestUtc;

    #endregion

    protected override async System.Threading.Tasks.Task LoadAsync(System.Threading.CancellationToken cancellationToken) {
        Apply(await _awareness.GetResultsAsync(cancellationToken));
    }

    /// <summary>
    ///     Has the server sync the exams with the portal, then reloads the list
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSync))]
    private async System.Threading.Tasks.Task SyncAsync() {
        // A manual sync is not cancelled with the page, so it always finishes and applies its
        // answer. A transport failure is shown in the page's notice, as a failed load is.
        try {
            Apply(await _awareness.SyncAsync(System.Threading.CancellationToken.None));
        }
        catch (Exception ex) when (ex is ServerUnreachableException or HttpRequestException
            or JsonException or TaskCanceledException or IOException) {
            ErrorText = ex is ServerUnreachableException unreachable ? unreachable.Message
                : "The server service did not answer. Try again, or run the connection test in Tools.";
            return;
        }
        _toast.Info(this, Resources.Strings.AwarenessSynced);
    }

    /// <summary>
    /// Blocks a second sync while one is already running.
    /// </summary>
    private bool CanSync() => !IsRefreshing;

    /// <summary>
    /// Summary is set before HasLoaded so the loaded flags are raised against the new counts, not
    /// the empty ones.
    /// </summary>
    private void Apply(List<AwarenessData> results) {
        Summary = AwarenessSummary.From(results);
        HasLoaded = true;
    }

    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e) {
        base.OnPropertyChanged(e);
        // IsLoading depends on ErrorText, which the base class raises, so its change is passed on
        // here.
        if (e.PropertyName == nameof(ErrorText))
            base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsLoading)));
        // The command does not see IsRefreshing change by itself, so its enabled state is
        // refreshed here.
        if (e.PropertyName == nameof(IsRefreshing))
            SyncCommand.NotifyCanExecuteChanged();
    }
}
