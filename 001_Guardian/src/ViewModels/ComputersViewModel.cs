using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Models.Computers;
using Guardian.Models.Settings;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

/// <summary>
///     Every computer the server holds, the detail of the one selected, and the actions to act on it
/// </summary>
public sealed partial class ComputersViewModel : PageViewModel {
    /// <summary>
    ///     Shown until the first answer from the service has come back. <see cref="_loaded" /> stays false until then, so
    ///     the empty text has no say before it.
    /// </summary>
    private const string LoadingMessage = "Loading the computers…";

    private readonly IComputerActionsService _actions;
    private readonly IComputersService _computersService;
    private readonly ISnapshotStore _snapshots;
    private readonly INotificationService _toast;
    private readonly IConsoleSettingsStore _settings;

    /// <summary>
    ///     The version of the last snapshot handled, so that one is not read twice.
    /// </summary>
    private string? _seenVersion;

    /// <summary>
    ///     Whether the page has been shown, after which a snapshot change may trigger a reload.
    /// </summary>
    private bool _activated;

    /// <summary>
    ///     Whether there is an answer to show yet, as opposed to one still loading
    /// </summary>
    private bool _loaded;

    public ComputersViewModel(IComputersService computers, IComputerActionsService actions, ISnapshotStore snapshots,
        INotificationService toast, IPageNavigator navigator, IConsoleSettingsStore settings) {
        _actions = actions;
        _computersService = computers;
        _snapshots = snapshots;
        _toast = toast;
        _settings = settings;
        Navigator = navigator;

        // Taking the version current at construction means a snapshot already seen does not
        // trigger a reload later.
        _seenVersion = snapshots.Current?.Version;
        snapshots.Changed += OnSnapshotChanged;
    }

    public IPageNavigator Navigator { get; }

    /// <summary>
    ///     Every computer the server holds, with the server listed first.
    ///     Read only.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ComputerRow> _computers = [];

    /// <summary>
    ///     What the list shows in place of its rows, when it has none.
    /// </summary>
    [ObservableProperty] private string? _listMessage = LoadingMessage;

    /// <summary>
    ///     The computer the cards and the actions act on
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartScanCommand))]
    private ComputerRow? _selected;

    /// <summary>
    ///     What the header says about the whole list, or null while the page has nothing loaded
    /// </summary>
    [ObservableProperty] private string? _summary;

    /// <summary>
    ///     Marks the page as shown, so a snapshot change may reload it.
    /// </summary>
    public override Task ActivateAsync() {
        _activated = true;
        return base.ActivateAsync();
    }

    protected override async Task LoadAsync(CancellationToken ct) {
        // What is selected is remembered by Id, because the rows are rebuilt and the old objects
        // are not in the new list.
        var raw = await _computersService.GetComputersAsync(IsUserRefresh, ct);

        // What was selected is read before Computers is replaced, so the page can hand back the same one once it is
        // listed, and a reload does not empty the cards of the one already chosen.
        var keep = Selected?.Id;

        var display = _settings.TimeDisplay;
        var now = DateTime.UtcNow;
        // The same "now" is used for every row, so their relative times agree. Sorting on IsServer
        // descending puts the server first and keeps the service's order among the rest.
        var rows = raw
            .Select(c => new ComputerRow(c, display, now))
            .OrderByDescending(r => r.IsServer)
            .ToList();
        // Marked before Computers is set so the view never shows the new rows unmarked.
        MarkEngines(rows);

        Computers = rows;
        // Falls back to the first row, the server if listed, when the earlier selection is gone;
        // null on an empty list.
        Selected = rows.FirstOrDefault(r => keep is not null && r.Id == keep) ?? rows.FirstOrDefault();
        // Set after the rows so the empty text below switches from loading to empty only once the
        // answer is in.
        _loaded = true;

        var healthy = rows.Count(r => r.Status == UiStatus.Ok);
        // Counts only rows with Ok status; for example 3 Ok rows out of 5 gives "3 of 5 protected
        // and up to date".
        Summary = rows.Count == 0 ? null : $"{healthy} of {rows.Count} protected and up to date";

        UpdateListMessage();
    }

    /// <summary>
    ///     A new snapshot changes the reference engine, so the rows are marked again. A new snapshot version also reloads
    ///     the list, once the page has been shown.
    /// </summary>
    private void OnSnapshotChanged(object? sender, EventArgs e) {
        // Done on every change, even of the same version, since the reference engine may change
        // without a new version.
        MarkEngines(Computers);

        var version = _snapshots.Current?.Version;
        // An empty or repeated version does not reload, so each snapshot version is handled once.
        if (string.IsNullOrEmpty(version) || version == _seenVersion)
            return;

        _seenVersion = version;

        // Before the page is shown the version is still recorded, so the first activation loads
        // fresh and no reload is queued twice.
        if (_activated)
            ReloadWhenVisible();
    }

    /// <summary>
    ///     Marks every row whose engine is behind the reference engine of the current snapshot.
    /// </summary>
    private void MarkEngines(IEnumerable<ComputerRow> rows) {
        // With no reference engine, or a row with no engine number, the row is never marked
        // behind.
        var reference = EngineVersion.Reference(_snapshots.Current?.Engine);
        foreach (var r in rows)
            r.EngineBehind = reference is not null && r.EngineNumber is { } n && n < reference;
    }

    /// <summary>
    ///     The empty text, from the rows, <see cref="_loaded" /> and <see cref="ErrorText" />
    /// </summary>
    private void UpdateListMessage() {
        // Rows win over every message; an error wins over loading; the empty text only shows once
        // a load has completed.
        ListMessage = Computers.Count > 0
            ? null
            : ErrorText is not null
                ? "The list of computers is not available."
                : !_loaded
                    ? LoadingMessage
                    : $"No computers report to this server yet. A computer shows here after {
                            ProductNaming.ProductName()
                        } is installed on it and it contacts the server.";
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e) {
        base.OnPropertyChanged(e);
        // ErrorText and IsRefreshing are set by the base class, so the empty text is recomputed
        // when they change.
        if (e.PropertyName is nameof(ErrorText) or nameof(IsRefreshing))
            UpdateListMessage();
    }

    partial void OnSelectedChanged(ComputerRow? value) {
        // Both depend on Selected but are computed, so they must be raised by hand.
        OnPropertyChanged(nameof(ShowActions));
        OnPropertyChanged(nameof(ActionsNote));
    }

    /// <summary>
    ///     True while the server id of the selected computer is known, which both actions need
    /// </summary>
    private bool CanAct() => Selected is { Id: not null } row && (row.IsServer || CommandLine.IsExperimental);

    /// <summary>
    ///     Whether the actions are shown for the selected computer.
    /// </summary>
    public bool ShowActions => Selected is not { } row || row.IsServer || CommandLine.IsExperimental;

    /// <summary>
    ///     Tells when the action starts, which depends on whether the selected computer is the server
    /// </summary>
    public string? ActionsNote => Selected is not { IsServer: true }
        ? "A client computer starts the action at its next contact with the server."
        : "This computer starts the action at once.";

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task UpdateNowAsync() => RunActionAsync(_actions.UpdateAsync, "update");

    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task StartScanAsync() => RunActionAsync(_actions.ScanAsync, "full scan");

    private async Task RunActionAsync(
        Func<string, CancellationToken, Task<GuiActionResult>> action, string what) {
        // Checked again here because the selection can change between the command being enabled
        // and run.
        if (!CanAct() || Selected is not { Id: { } id } row)
            return;

        try {
            // Not cancellable, so an action started is always reported.
            var result = await action(id, CancellationToken.None);
            // Only an accepted request counts as started; any other answer is reported as not
            // started.
            _toast.Act(this, result == GuiActionResult.Accepted
                ? Resources.Strings.ActionOn.Format(row.Name, what)
                : Resources.Strings.ActionNotStarted.Format(what, row.Name));
        } catch (Exception exc) {
            // Any failure is logged and shown as not started, so the exception never reaches the
            // command.
            Log.Reject(this, $"{what} on {row.Name} was not started", exc);
            _toast.Act(this, Resources.Strings.ActionNotStarted.Format(what, row.Name));
        }
    }

    public override void Dispose() {
        // Unhooked here because the store can outlive this page and would otherwise keep it alive
        // and calling it.
        _snapshots.Changed -= OnSnapshotChanged;
        base.Dispose();
    }
}
