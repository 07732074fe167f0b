using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Helpers;
using Guardian.Modals.ConnectionTest;
using Guardian.Modals.ConnectionTest.ViewModel;
using Guardian.Modals.EmailUpdates;
using Guardian.Modals.EmailUpdates.ViewModel;
using Guardian.Modals.GuardianLogs;
using Guardian.Modals.GuardianLogs.ViewModel;
using Guardian.Modals.RangesToScan;
using Guardian.Modals.RangesToScan.Models;
using Guardian.Modals.RangesToScan.ViewModel;
using Guardian.Models.Settings;
using Guardian.Models.Tools;
using Guardian.Services;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;
using System.Diagnostics;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Guardian.ViewModels;

/// <summary>
/// The backing model of the tools screen: the connection test, the log collection list, the update
/// method line and the IP ranges for network discovery, plus the entries that open the tool modals.
/// </summary>
public sealed partial class ToolsViewModel : PageViewModel
{
    private const int NotSeenWarnDays = 7;
    private const string UpdateMethodSummary = "Online, daily or weekly download, or update mail.";

    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(30);

    private readonly ISnapshotStore snapshots;
    private readonly IDialogService dialogs;
    private readonly INotificationService toast;
    private readonly IConsoleSettingsStore settings;
    private readonly ILogService logs;
    private readonly IEmailUpdateService emailUpdates;
    private readonly IToolsService tools;
    private readonly IComputersService computersService;
    private readonly IComputerActionsService actions;
    private readonly INetworkDiscoveryService discovery;

    private readonly DiagnosticStep serviceStep;
    private readonly DiagnosticStep computersStep;
    private readonly DiagnosticStep rmmStep;
    private readonly DiagnosticStep portalStep;

    [ObservableProperty]
    private int tabIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunTestText))]
    private bool isTesting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RunTestText))]
    private bool hasRunTest;

    [ObservableProperty]
    private bool isOpeningLogs;

    [ObservableProperty]
    private IReadOnlyList<LogCollectionRow> logRows = [];

    [ObservableProperty]
    private string? logsMessage = "Loading the computers…";

    [ObservableProperty]
    private string updateMethodText = UpdateMethodSummary;

    [ObservableProperty]
    private string rangesText = "IP ranges for network discovery.";

    /// <summary>
    /// Read once here; OnLicenseChanged keeps it current afterwards. No license reads as the enum's
    /// default value.
    /// </summary>
    [ObservableProperty]
    private bool showRanges = LicenseTypeService.Instance.LicenseType.GetValueOrDefault() != LicenseTypeEnum.Entry;

    public ToolsViewModel(ISnapshotStore snapshots, IDialogService dialogs, INotificationService toast,
        IConsoleSettingsStore settings, ILogService logs, IEmailUpdateService emailUpdates, IToolsService tools,
        IComputersService computers, IComputerActionsService actions, INetworkDiscoveryService discovery)
    {
        this.snapshots = snapshots;
        this.dialogs = dialogs;
        this.toast = toast;
        this.settings = settings;
        this.logs = logs;
        this.emailUpdates = emailUpdates;
        this.tools = tools;
        this.computersService = computers;
        this.actions = actions;
        this.discovery = discovery;

        Steps =
        [
            serviceStep = new DiagnosticStep($"{ProductNaming.ProductName()} service on this computer", "server service"),
            computersStep = new DiagnosticStep("Computers on board reach this server", "TCP 8016"),
            rmmStep = new DiagnosticStep("Endpoint protection integration (RMM)", "status and logs"),
            portalStep = new DiagnosticStep("Portal", "sign-in for the client state upload")
        ];

        snapshots.Changed += OnSnapshotChanged;
        LicenseTypeService.Instance.PropertyChanged += OnLicenseChanged;
        // Applied after subscribing, so a change that lands during construction is not lost.
        ApplySnapshot(snapshots.Current);
    }

    public bool CanCollectLogs => true;

    /// <summary>
    /// The four checks of the connection test, in the order the test walks them: the console's own
    /// service first.
    /// </summary>
    public IReadOnlyList<DiagnosticStep> Steps { get; }

    public override void OnNavigatedTo(object parameter)
    {
        // Any other parameter leaves the current tab.
        if (parameter is ToolsTab tab)
            TabIndex = (int)tab;
    }

    // "Run test" before the first run, "Run again" once there is a result to refresh, "Testing…"
    // while the run is going.
    public string RunTestText => IsTesting ? "Testing…" : HasRunTest ? "Run again" : "Run test";

    protected override async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Both loads run together. If either fails, WhenAll faults only after both have finished.
        await Task.WhenAll(LoadLogRowsAsync(cancellationToken), LoadRangesAsync(cancellationToken));
    }

    // The screen follows the settings, like every other open screen: an update method changed from
    // another one is already in the snapshot this reacts to.
    private void OnSnapshotChanged(object sender, EventArgs e) => ApplySnapshot(snapshots.Current);

    // "Entry" is the only edition without network discovery.
    private void OnLicenseChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LicenseTypeService.LicenseType))
            return;

        // ShowRanges is bound, so the update goes through the UI dispatcher. With no Application
        // during shutdown, nothing happens.
        Application.Current?.Dispatcher.InvokeAsync(() => ShowRanges = LicenseTypeService.Instance.LicenseType.GetValueOrDefault() != LicenseTypeEnum.Entry);
    }

    private void ApplySnapshot(GuiSnapshot? snapshot)
    {
        var method = UpdateMethodName(snapshot?.UpdateMethod);
        // For example, "Daily" gives "… Now: online, daily download." With no method set, the
        // summary stands alone.
        UpdateMethodText = method is null ? UpdateMethodSummary : $"{UpdateMethodSummary} Now: {method}.";
    }

    /// <summary>
    /// The method the console saves from each option of the update pop-up — "Daily" or "Weekly" for
    /// online updating, "Pop3", "IMAP" or "ExternalMailClient" for updates by mail. Null when none is set.
    /// </summary>
    private static string? UpdateMethodName(string? method)
    {
        // Unknown values pass through trimmed, as the server sent them.
        var value = method?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;

        if (value.Equals("Daily", StringComparison.OrdinalIgnoreCase)) return "online, daily download";
        if (value.Equals("Weekly", StringComparison.OrdinalIgnoreCase)) return "online, weekly download";
        if (value.Equals("Pop3", StringComparison.OrdinalIgnoreCase)) return "update mail (POP3)";
        if (value.Equals("IMAP", StringComparison.OrdinalIgnoreCase)) return "update mail (IMAP)";
        if (value.Equals("ExternalMailClient", StringComparison.OrdinalIgnoreCase)) return "update mail through another mail program";
        if (value.Equals("Not selected", StringComparison.OrdinalIgnoreCase)) return "not set up";
        return value;
    }

    // The run: every step starts "Waiting", then the steps run in order. When the console's own
    // service does not answer, the rest are marked "Skipped" and not tried.
    [RelayCommand]
    private async Task RunTestAsync()
    {
        // Set at the start, so the label reads "Run again" after any run, even one that failed.
        IsTesting = true;
        HasRunTest = true;

        // Every step is reset before the first one runs, so no result from the previous run
        // survives.
        foreach (var step in Steps)
            step.Reset(DiagnosticState.Waiting, "Waiting");

        // Page-close cancellation from any step ends the run quietly, and the steps keep whatever
        // state they reached.
        try
        {
            if (!await RunStepAsync(serviceStep, TestServiceAsync))
            {
                // Skip(1) relies on the service step being first in Steps.
                foreach (var skipped in Steps.Skip(1))
                {
                    skipped.Reset(DiagnosticState.Skipped, "Skipped");
                    skipped.Message = "Not tested: the server service does not answer.";
                }

                return;
            }

            await RunStepAsync(computersStep, TestComputersAsync);
            await RunStepAsync(rmmStep, TestRmmAsync);
            await RunStepAsync(portalStep, TestPortalAsync);
        }
        catch (OperationCanceledException) when (Lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit, including the early return after a failed service step.
            IsTesting = false;
        }
    }

    /// <summary>
    /// Runs one test under its own timeout and shows its outcome on the step. False when the step failed.
    /// </summary>
    private async Task<bool> RunStepAsync(DiagnosticStep step, Func<CancellationToken, Task<StepOutcome>> test)
    {
        // Linked to Lifetime, so closing the page also cancels the step. The catch filter tells
        // the two apart: a cancellation while Lifetime is still live can only be the 30-second
        // timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Lifetime);
        timeout.CancelAfter(StepTimeout);
        step.StartChecking();
        var watch = Stopwatch.StartNew();
        // In the filter, && binds before ||. Caught are a timeout, an unreachable server, an HTTP
        // failure or bad JSON. Any other exception, including page-close cancellation, leaves this
        // method.
        try
        {
            var (state, detail, message, result) = await test(timeout.Token);
            step.Complete(state, null, detail, message, result);
            // Only Err counts as failure. Warn, and Skipped from NotUsed, return true, though the
            // run only acts on the service step's result.
            return state is not DiagnosticState.Err;
        }
        catch (Exception exception) when (exception is OperationCanceledException && !Lifetime.IsCancellationRequested || exception is ServerUnreachableException or HttpRequestException or JsonException)
        {
            // A step that fails on infrastructure lands in Skipped, the same grey as the steps not tried.
            step.Complete(DiagnosticState.Skipped,
                null,
                null,
                exception is OperationCanceledException ? "The test is not answering. The server may have stopped. Select Restart and try again." :
                exception is ServerUnreachableException ? exception.Message :
                "The test could not finish because this server did not answer the request.",
                "Not available");

            return false;
        }
    }

    /// <summary>
    /// The console's own service: any answer is green.
    /// </summary>
    private async Task<StepOutcome> TestServiceAsync(CancellationToken ct)
    {
        var version = (await tools.GetServiceVersionAsync(ct))?.Trim();
        // A blank or missing version still passes: any answer means the service is running.
        return StepOutcome.Pass(string.IsNullOrEmpty(version) ? "running" : $"running · version {version}");
    }

    /// <summary>
    /// Client computers that last connected within the NotSeenWarnDays threshold pass; computers silent
    /// for longer, or never seen, put the step into warning.
    /// </summary>
    private async Task<StepOutcome> TestComputersAsync(CancellationToken ct)
    {
        var computers = await computersService.GetComputersAsync(true, ct);
        // The server's own entry is left out, matched on role case-insensitively.
        var clients = computers.Where(c => !string.Equals(c.Role, "server", StringComparison.OrdinalIgnoreCase)).ToList();
        // No clients is a pass, not a warning.
        if (clients.Count is 0)
            return StepOutcome.Pass("TCP 8016", "No client computers");

        var now = DateTime.UtcNow;
        // One "now" for every computer. A client with no LastSeenUtc counts as silent, and exactly
        // 7.0 days counts as silent too.
        var silent = clients.Where(c => c.LastSeenUtc is not { } lastSeen || (now - lastSeen).TotalDays >= NotSeenWarnDays).ToList();
        // For example, 10 clients with 4 silent give "6 of 10 seen in the last 7 days".
        var summary = $"{clients.Count - silent.Count} of {clients.Count} seen in the last {NotSeenWarnDays} days";
        if (silent.Count is 0)
            return StepOutcome.Pass($"TCP 8016 · {summary}");

        // At most three names are listed: with 4 silent, "a, b, c and 1 more". A null host name
        // shows as "Unknown".
        var names = string.Join(", ", silent.Take(3).Select(c => c.Hostname ?? "Unknown"));
        if (silent.Count > 3)
            names += $" and {silent.Count - 3} more";

        // Argument order is message, result, detail.
        return StepOutcome.Warning($"Not seen for {NotSeenWarnDays} days or more: {names}. Make sure that these computers are on and can reach this server on TCP port 8016.", $"{clients.Count - silent.Count} of {clients.Count} seen", "TCP 8016");
    }

    /// <summary>
    /// Passes only when the endpoint protection lets the server read its status and logs.
    /// </summary>
    private async Task<StepOutcome> TestRmmAsync(CancellationToken ct)
    {
        GuiRmmDiagnostics? diagnostics = await tools.GetRmmDiagnosticsAsync(ct);
        // An empty answer is a failure, not a skip.
        if (diagnostics is null)
            return StepOutcome.Fail("The server sent an empty answer.");

        return diagnostics.Allowed
            ? StepOutcome.Pass("status and logs readable")
            : StepOutcome.Fail(diagnostics.Error
                ?? $"The endpoint protection does not let {ProductNaming.ProductName()} read its status.");
    }

    /// <summary>
    /// The server's sign-in to the portal, by the status code it answers with.
    /// </summary>
    private async Task<StepOutcome> TestPortalAsync(CancellationToken ct)
    {
        var status = await tools.CheckPortalSignInAsync(ct);
        // NoContent maps to NotUsed, which is grey Skipped but not Err. Any status not listed
        // fails with its number, such as "HTTP 500".
        return status switch
        {
            HttpStatusCode.OK => StepOutcome.Pass("signed in"),
            HttpStatusCode.NoContent => StepOutcome.NotUsed("client states go by mail"),
            HttpStatusCode.Unauthorized => StepOutcome.Fail("The server cannot sign in to the portal. Check the internet connection of this server, and the credentials in Set-up > Update method."),
            HttpStatusCode.NotFound => StepOutcome.Warning("This version of the server cannot do this test.", "Not available"),
            _ => StepOutcome.Fail($"The server answered HTTP {(int)status}.")
        };
    }

    /// <summary>
    /// Opens the network test modal.
    /// </summary>
    [RelayCommand]
    private async Task OpenNetworkTestAsync()
    {
        using var viewModel = new ConnectionTestViewModel(tools);
        await dialogs.ShowAsync(new ConnectionTestModal { DataContext = viewModel });
    }

    /// <summary>
    /// Every installed computer this server knows about, one row per host name (the latest seen),
    /// this computer first, with its latest log collection and send, in the console's time display.
    /// </summary>
    private async Task LoadLogRowsAsync(CancellationToken ct)
    {
        // A TaskCanceledException is handled only when ct was not cancelled. A cancellation
        // through ct leaves the list and message as they were.
        try
        {
            var nodes = await tools.GetClientInfosAsync(ct);
            var thisComputer = Environment.MachineName;
            var display = settings.TimeDisplay;
            var rows = nodes.Where(n => n.Type == ToolsNodeType.Installed && !string.IsNullOrWhiteSpace(n.Hostname))
                .GroupBy(n => n.Hostname!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(n => n.LastSeenDate ?? DateTime.MinValue).First())
                .Select(n =>
                {
                    var hostname = n.Hostname!.Trim();
                    var row = new LogCollectionRow(n.Id, hostname, string.Equals(
                        hostname,
                        thisComputer,
                        StringComparison.OrdinalIgnoreCase));
                    ApplyLogState(row, n, display);
                    return row;
                })
                .OrderByDescending(r => r.IsThisComputer)
                .ThenBy(r => r.Hostname, StringComparer.OrdinalIgnoreCase)
                .ToList();

            LogRows = rows;
            LogsMessage = rows.Count is 0 ? "No computers report to this server yet." : null;
        }
        catch (Exception exception) when (exception is ServerUnreachableException || exception is TaskCanceledException && !ct.IsCancellationRequested)
        {
            LogRows = [];

            LogsMessage = exception is ServerUnreachableException
                ? exception.Message : "The server did not answer. Select Refresh to try again.";

            // The message is set for the screen, and the exception still reaches the caller of
            // LoadAsync.
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            // HTTP and JSON failures stop here: the list empties and the load itself does not
            // fail.
            LogRows = [];

            LogsMessage = "The server did not send the list of computers. Select Refresh to try again.";
        }
    }

    private static void ApplyLogState(LogCollectionRow row, ToolsClientInfo node, TimeDisplay display)
    {
        var collected = node.LogcollectorLastGenerated;
        var sent = node.LogcollectorLastSent;

        // A missing collection or send time shows as "—".
        row.LastCollection = collected is { } c ? TimeText.DateTime(c, display) : "—";

        // A send is current only once a collection exists and it follows that collection; an older
        // timestamp left over from earlier cannot claim the result of a collection it never answered.
        row.Sent = collected is { } collection && (sent is not { } send || send < collection)
            ? "Not sent yet"
            : sent is { } s ? TimeText.DateTime(s, display) : "—";
        // Taken from the server on every load, so a pending request shown earlier can clear on
        // refresh.
        row.IsRequested = node.LogcollectorTrigger;
    }

    /// <summary>
    /// Asks one computer to collect its logs. Concurrent execution is open, so requests for several
    /// rows can run at the same time.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task CollectAsync(LogCollectionRow row)
    {
        row.IsRequesting = true;
        row.ErrorMessage = null;

        try
        {
            var result = await actions.CollectLogsAsync(row.Id, row.Hostname, Lifetime);

            if (result == GuiActionResult.Accepted)
            {
                // Set only on success. A failed request leaves the previous requested state.
                row.IsRequested = true;
                toast.Show($"The {row.Hostname} computer was asked to collect its logs.");
            }
            else
            {
                // The answer is worded for the row; a refusal without a reason shows the fallback
                // sentence.
                row.ErrorMessage = ActionErrorMessages.For(
                    ActionErrorMessages.Reason(result, row.Id),
                    "Guardian could not send the log collection. Check the server, then request the collection again.",
                    [(row.Hostname, row.Id)],
                    row.Id,
                    false);
                toast.Show(row.ErrorMessage);
            }
        }
        finally
        {
            row.IsRequesting = false;
        }
    }

    /// <summary>
    /// Fetches the server and client log lists together, then opens the log modal with them.
    /// </summary>
    [RelayCommand]
    private async Task OpenGuardianLogsAsync()
    {
        IsOpeningLogs = true;

        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var serverLogsTask = logs.GetAllServerLogs();
            var clientLogsTask = logs.GetAllClientLogs();
            var serverLogs = await serverLogsTask;
            var clientLogs = await clientLogsTask;
            // The page closed while the lists were loading, so no modal opens.
            if (Lifetime.IsCancellationRequested)
                return;

            // Disposed when the modal closes, because ShowAsync is awaited inside the using.
            using var viewModel = new GuardianLogsModalViewModel(serverLogs, clientLogs);
            // Cleared before ShowAsync, which only returns when the modal closes. Otherwise the
            // busy state would last as long as the modal is open.
            IsOpeningLogs = false;
            await dialogs.ShowAsync(new GuardianLogsModal { DataContext = viewModel });
        }
        catch (Exception exception) when (exception is ServerUnreachableException or HttpRequestException or JsonException or TaskCanceledException)
        {
            toast.Show(exception is ServerUnreachableException ? exception.Message : "The server did not send the list of log files. Try again.");
        }
        finally
        {
            IsOpeningLogs = false;
        }
    }

    /// <summary>
    /// IP ranges for network discovery: the found ranges and the custom ones, read together.
    /// </summary>
    private async Task LoadRangesAsync(CancellationToken ct)
    {
        try
        {
            // Both reads start before either is awaited. Failures other than HTTP or JSON reach
            // LoadAsync.
            var foundTask = discovery.GetFoundRangesAsync(ct);
            var customTask = discovery.GetCustomRangesAsync(ct);

            ApplyRanges(await foundTask, await customTask);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            RangesText = "IP ranges for network discovery. The server did not send the current ranges.";
        }
    }

    /// <summary>
    /// The found ranges are listed by address, three at a time; the custom ones are counted. Each says
    /// "none" when the server has returned none.
    /// </summary>
    private void ApplyRanges(IReadOnlyCollection<IpRange> found, IReadOnlyCollection<IpRange> custom)
    {
        var foundIps = found.Select(r => r.IpAddress).Where(ip => !string.IsNullOrWhiteSpace(ip)).ToList();
        // Blank addresses are dropped before counting. With five found: "a, b, c and 2 more".
        var foundText = foundIps.Count is 0 ? "none" : $"{string.Join(", ", foundIps.Take(3))}{(foundIps.Count > 3 ? $" and {foundIps.Count - 3} more" : "")}";

        // Custom ranges are counted as returned, blank addresses included.
        var customText = custom.Count switch
        {
            0 => "no custom ranges",
            1 => "1 custom range",
            _ => $"{custom.Count} custom ranges"
        };

        RangesText = $"IP ranges for network discovery. Found: {foundText}; {customText}.";
    }

    [RelayCommand]
    private async Task EditRangesAsync()
    {
        using var viewModel = new RangesToScanModalViewModel(discovery);
        await dialogs.ShowAsync(new RangesToScanModal { DataContext = viewModel });
        // The modal has saved the ranges itself; the page reads them again.
        if (viewModel.IsSaved == true)
            await RefreshAsync();
    }

    /// <summary>
    /// Opens the update-method modal.
    /// </summary>
    [RelayCommand]
    private async Task ChangeUpdateMethodAsync()
    {
        using (var viewModel = new EmailUpdatesModalViewModel(emailUpdates))
        {
            await dialogs.ShowAsync(new EmailUpdatesModal { DataContext = viewModel });
        }

        // Best-effort: refresh the snapshot so the update method line follows the change.
        _ = RefreshSnapshotAsync();
    }

    /// <summary>
    /// Only cancellation is absorbed. It comes from Lifetime when the page closes before the
    /// refresh ends.
    /// </summary>
    private async Task RefreshSnapshotAsync()
    {
        try
        {
            await snapshots.RefreshAsync(Lifetime);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override void Dispose()
    {
        // LicenseTypeService.Instance outlives this view model, so its handler must be removed
        // here.
        snapshots.Changed -= OnSnapshotChanged;
        LicenseTypeService.Instance.PropertyChanged -= OnLicenseChanged;
        base.Dispose();
    }

    private readonly record struct StepOutcome(DiagnosticState State, string? Detail, string? Message, string? Result)
    {
        /// <summary>
        /// Pass carries no message and Fail no detail. NotUsed always shows "Not used".
        /// </summary>
        public static StepOutcome Pass(string detail, string? result = null) =>
            new(DiagnosticState.Ok, detail, null, result);

        public static StepOutcome Warning(string message, string? result = null, string? detail = null) =>
            new(DiagnosticState.Warn, detail, message, result);

        public static StepOutcome Fail(string message, string? result = null) =>
            new(DiagnosticState.Err, null, message, result);

        public static StepOutcome NotUsed(string detail) =>
            new(DiagnosticState.Skipped, detail, null, "Not used");
    }
}
