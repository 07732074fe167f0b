/*
 * Turns the snapshot held by an ISnapshotStore into bindable state for the endpoint protection
 * page. The constructor subscribes to the store's Changed event and calls Apply once, and every
 * later change calls Apply again. LoadAsync only asks the store to refresh, so new data arrives
 * back through Changed. Apply updates the connection error fields on every call, but rebuilds the
 * status, component, module and issue lists only when the store holds a different snapshot object
 * than the last one applied. The row builders are static and return new lists from server models,
 * and the two commands act on the issue list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Guardian.Services;
using Guardian.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Models.Protection;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

/// <summary>
/// Endpoint protection page: the overall state, activation, license, product version,
/// component and module state, and the open issues. Everything is mapped from the server's Gui.snapshot.
/// </summary>
public sealed partial class ProtectionViewModel : PageViewModel
{
    /// <summary>
    /// Matched case-insensitively against component names in ApplyStatus to find the version shown
    /// as the product version.
    /// </summary>
    private const string EndpointProtection = "Endpoint protection";
    private const string LoadingText = "Loading the protection state from the server service.";
    /// <summary>
    /// Shared empty lists stand in for null collections from the server; the code here only
    /// enumerates them.
    /// </summary>
    private static readonly List<GuiProtectionStatus> NoStatuses = new();
    private static readonly List<GuiComponent> NoComponents = new();

    private readonly ISnapshotStore _snapshots;
    private readonly IComputerActionsService _actions;
    private readonly INotificationService _toast;
    private readonly IConsoleSettingsStore _settings;
    private GuiSnapshot? _applied;   // the snapshot the current rows were built from

    [ObservableProperty] private bool _hasSnapshot;
    [ObservableProperty] private DateTime? _lastContactUtc;
    /// <summary>
    /// Starts as the loading text and is cleared when the first snapshot is applied.
    /// </summary>
    [ObservableProperty] private string? _emptyText = LoadingText;

    /// <summary>Set when GuardianServerService stopped answering; shown next to the data.</summary>
    [ObservableProperty] private string? _connectionError;
    [ObservableProperty] private string? _connectionErrorDetail;

    [ObservableProperty] private Guardian.Components.UiStatus _protectionStatus;
    [ObservableProperty] private string _protectionStatusText = "Unknown";
    [ObservableProperty] private List<ProtectionStatusRow> _statusRows = new();

    [ObservableProperty] private string _activationText = "Unknown";
    [ObservableProperty] private Guardian.Components.UiStatus _activationStatus;
    [ObservableProperty] private string _licenseText = "Unknown";
    [ObservableProperty] private string _productVersion = "Unknown";

    [ObservableProperty] private List<ProtectionComponentRow> _components = new();
    [ObservableProperty] private List<ProtectionModuleRow> _modules = new();
    /// <summary>
    /// Kept in step with Modules in Apply, where it is set right after Modules.
    /// </summary>
    [ObservableProperty] private bool _hasModules;
    [ObservableProperty] private string? _componentsEmptyText;
    [ObservableProperty] private string? _modulesEmptyText;

    [ObservableProperty] private List<ProtectionIssue> _issues = new();
    /// <summary>
    /// FirstIssue, MoreIssuesText and ShowAllText are all derived from Issues in ApplyIssues.
    /// </summary>
    [ObservableProperty] private ProtectionIssue? _firstIssue;
    [ObservableProperty] private string? _moreIssuesText;
    [ObservableProperty] private string? _showAllText;

    public ProtectionViewModel(ISnapshotStore snapshots, IComputerActionsService actions,
        INotificationService toast, IConsoleSettingsStore settings, IPageNavigator navigator)
    {
        _snapshots = snapshots;
        _actions = actions;
        _toast = toast;
        _settings = settings;
        Navigator = navigator;
        // Subscribing before the first Apply means a change raised after construction is not
        // missed; Dispose removes this handler.
        _snapshots.Changed += OnSnapshotChanged;

        // Shows whatever the store already holds, so the page is not empty while it waits for the
        // next Changed event.
        Apply();
    }

    public IPageNavigator Navigator { get; }

    /// <summary>
    /// Results are not returned here; they reach the page through the store's Changed event and
    /// Apply.
    /// </summary>
    protected override Task LoadAsync(CancellationToken ct) => _snapshots.RefreshAsync(ct);

    private void OnSnapshotChanged(object? sender, EventArgs e) => Apply();

    // ---- mapping ------------------------------------------------------------

    /// <summary>Maps the server snapshot onto the page. Rebuilds the row lists only when it is a new snapshot.</summary>
    private void Apply()
    {
        // Set on every call, including calls where the snapshot itself has not changed.
        LastContactUtc = _snapshots.CheckedAtUtc;

        var snapshot = _snapshots.Current;
        if (_snapshots.IsReachable)
        {
            ConnectionError = null;
            ConnectionErrorDetail = null;
        }
        else
        {
            ConnectionError = _snapshots.ServerNeedsUpdate
                ? "The server service is too old for this console. Update the server."
                : "The server service did not answer.";
            // When an older snapshot and a check time exist, the detail tells the user how old the
            // shown data is; otherwise it says the product will retry.
            ConnectionErrorDetail = snapshot is not null && _snapshots.CheckedAtUtc is { } checkedAt
                ? " The data below is from " + TimeText.DateTime(checkedAt, _settings.TimeDisplay) + "."
                : " " + ProductNaming.ProductName() + " tries again by itself.";
        }

        if (snapshot is null)
        {
            // With no snapshot, a reachable server keeps the loading text and an unreachable one
            // shows that no data exists yet.
            EmptyText = _snapshots.IsReachable ? LoadingText : "No protection data yet.";
            return;
        }

        // The comparison is by reference, so a new snapshot object with equal content is still
        // rebuilt. The connection fields above are refreshed even when this returns early.
        if (ReferenceEquals(snapshot, _applied)) return;   // same snapshot: nothing to rebuild
        _applied = snapshot;

        HasSnapshot = true;
        EmptyText = null;

        ApplyStatus(snapshot);
        Components = MapComponents(snapshot.Components ?? NoComponents);
        ComponentsEmptyText = Components.Count == 0 ? "The server reported no endpoint protection services." : null;
        // A null module list maps the same way as an empty one, giving no rows and the empty-text
        // message.
        Modules = MapModules(snapshot.Modules ?? new List<GuiModule>(), snapshot.Engine);
        HasModules = Modules.Count > 0;
        ModulesEmptyText = HasModules ? null : "The endpoint protection reported no modules.";
        // BuildIssues maps the components again itself, so it does not depend on the Components
        // property set above.
        ApplyIssues(BuildIssues(snapshot));
    }

    private void ApplyStatus(GuiSnapshot snapshot)
    {
        GuiProtection? protection = snapshot.Protection;
        ProtectionStatus = UiStatusMap.From(protection?.Status);
        // The label follows the mapped status, so any value other than Ok, Warn or Err reads
        // "Unknown".
        ProtectionStatusText = ProtectionStatus switch
        {
            UiStatus.Ok => "OK",
            UiStatus.Warn => "Attention",
            UiStatus.Err => "Problem",
            _ => "Unknown"
        };
        StatusRows = MapStatusRows(protection);

        (ActivationText, ActivationStatus) = snapshot.Activation?.Activated switch
        {
            true => ("Activated", UiStatus.Ok),
            false => ("Not activated", UiStatus.Err),
            _ => ("Unknown", UiStatus.Neutral)
        };
        // See LicenseLine for how tier and validity date are combined.
        LicenseText = LicenseLine(snapshot.License);

        // A matching component whose version is null or empty, or no matching component, gives
        // "Unknown".
        string? version = (snapshot.Components ?? NoComponents)
            .FirstOrDefault(c => string.Equals(c.Name, EndpointProtection, StringComparison.OrdinalIgnoreCase))?.Version;
        ProductVersion = string.IsNullOrEmpty(version) ? "Unknown" : version;
    }

    private void ApplyIssues(List<ProtectionIssue> issues)
    {
        Issues = issues;
        FirstIssue = issues.FirstOrDefault();
        var more = issues.Count - 1;
        // Example: 3 issues give more = 2 and " And 2 more items."; 2 issues give " And 1 more
        // item."; 0 or 1 issue give null for both texts.
        MoreIssuesText = more > 0 ? $" And {more} more item{(more > 1 ? "s" : "")}." : null;
        ShowAllText = more > 0 ? "Show all" : null;
    }

    // ---- row builders (pure: easy to test) -----------------------------------

    /// <summary>
    /// One "Checks by subsystem" row per status check. Falls back to the aggregate
    /// status alone when the server sent no per-subsystem statuses.
    /// </summary>
    public static List<ProtectionStatusRow> MapStatusRows(GuiProtection? protection)
    {
        // A null protection still gives one neutral row, so this method never returns an empty
        // list.
        if (protection is null)
            return new List<ProtectionStatusRow> { new(UiStatus.Neutral, "The server did not report a protection status.") };

        var rows = (protection.Statuses ?? NoStatuses)
            .Select(s => new ProtectionStatusRow(UiStatusMap.From(s.Status), Text(s.Description, "Status without a description.")))
            .ToList();
        if (rows.Count > 0) return rows;

        UiStatus status = UiStatusMap.From(protection.Status);
        // An OK aggregate with no description reads "No problems reported."; any other state says
        // the description is missing.
        string fallback = status == UiStatus.Ok ? "No problems reported." : "The server did not describe the status.";
        return new List<ProtectionStatusRow> { new(status, Text(protection.Description, fallback)) };
    }

    /// <summary>The "Endpoint protection" group. Running wins over stopped; a reported version is shown.</summary>
    public static List<ProtectionComponentRow> MapComponents(IEnumerable<GuiComponent> components) =>
        components
            .Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .Select(c =>
            {
                // A reported Installed flag wins. Without it, a running component or one with a
                // version counts as installed. Example: Installed null, not running, version "1.0"
                // gives installed, which maps to Warn "Stopped".
                bool installed = c.Installed ?? (c.Running || !string.IsNullOrEmpty(c.Version));
                (UiStatus status, string state) = (c.Running, installed) switch
                {
                    (true, _) => (UiStatus.Ok, "Running"),
                    (false, false) => (UiStatus.Neutral, "Not installed"),
                    (false, true) => (UiStatus.Warn, "Stopped")
                };
                // The Where above already dropped null or blank names. An empty version becomes
                // null so the row shows no version.
                return new ProtectionComponentRow(c.Name!, status, state,
                    string.IsNullOrEmpty(c.Version) ? null : c.Version);
            })
            .ToList();

    /// <summary>"Modules" group: name, version, and matching date when the server reported one.</summary>
    public static List<ProtectionModuleRow> MapModules(IEnumerable<GuiModule> modules, GuiEngine? engine)
    {
        // A module is kept if it has either a name or a version; a blank name becomes "Unnamed
        // module".
        var source = modules.Where(m => !string.IsNullOrWhiteSpace(m.Name) || !string.IsNullOrWhiteSpace(m.Version)).ToList();
        GuiModule? engineModule = FindEngineModule(source, engine);
        // The engine status goes only to the single module FindEngineModule picks; every other
        // module row is Ok.
        UiStatus engineStatus = IsEngineBehind(engine) ? UiStatus.Warn : UiStatus.Ok;

        return source.Select(m => new ProtectionModuleRow(Text(m.Name, "Unnamed module"),
            VersionText(m.Version, m.Date),
            ReferenceEquals(m, engineModule) ? engineStatus : UiStatus.Ok)).ToList();
    }

    /// <summary>
    /// Actionable problems, per cause: protection status, activation, engine freshness,
    /// stopped components. Problems first, each once (a problem reported by both the
    /// aggregate status and a check is shown a single time).
    /// </summary>
    public static List<ProtectionIssue> BuildIssues(GuiSnapshot snapshot)
    {
        var result = new List<ProtectionIssue>();
        GuiProtection? protection = snapshot.Protection;
        List<GuiProtectionStatus> statuses = protection?.Statuses ?? NoStatuses;

        foreach (GuiProtectionStatus status in statuses)
        {
            UiStatus s = UiStatusMap.From(status.Status);
            // Every check that is not Ok becomes an issue, and Issue turns anything other than Err
            // into Warn, so neutral checks show as warnings.
            if (s != UiStatus.Ok) result.Add(WithAction(Issue(s, Text(status.Description, "The endpoint protection reports a problem."))));
        }

        // The aggregate problem line is only needed when no check explains it further.
        if (statuses.Count == 0)
        {
            // Only Warn and Err aggregates produce an issue; OK and unknown add nothing.
            UiStatus aggregate = UiStatusMap.From(protection?.Status);
            if (aggregate is UiStatus.Warn or UiStatus.Err)
                result.Add(WithAction(Issue(aggregate, Text(protection?.Description, "The endpoint protection reports a problem."))));

            // The activation and engine issues sit inside this no-checks branch. When checks
            // exist, WithAction gives matching check texts the same targets instead.
            if (snapshot.Activation?.Activated == false)
                result.Add(new ProtectionIssue(UiStatus.Err, "Endpoint protection is not activated", "Support contacts", PageKey.About));
            if (IsEngineBehind(snapshot.Engine))
            {
                // A missing age or one below 1 becomes 0 and the "newer engine" text. An age of 1
                // gives "1 day old", and 5 gives "5 days old".
                int days = snapshot.Engine!.AgeDays is int age && age >= 1 ? age : 0;
                string text = days < 1 ? "A newer detection engine is available" : $"Detection engine is {days} day{(days > 1 ? "s" : "")} old";
                result.Add(new ProtectionIssue(UiStatus.Warn, text, "Open Updates", PageKey.Updates));
            }
        }

        // Only Warn rows, meaning stopped components, become issues. Running and not-installed
        // components add none.
        foreach (ProtectionComponentRow component in MapComponents(snapshot.Components ?? NoComponents)
                     .Where(c => c.Status == UiStatus.Warn))
            result.Add(new ProtectionIssue(UiStatus.Warn, $"{component.Name} service is stopped"));

        // Problems (Err) before notes, keeping the order inside each group.
        return result.OrderBy(i => i.Status == UiStatus.Err ? 0 : 1).ToList();
    }

    /// <summary>
    /// Removes every trailing period, so "Disk full." becomes "Disk full". ShowAllIssues can then
    /// join texts and add one final period.
    /// </summary>
    private static ProtectionIssue Issue(UiStatus status, string text) =>
        new(status == UiStatus.Err ? UiStatus.Err : UiStatus.Warn, text.TrimEnd('.'));

    /// <summary>
    /// The first match wins, checked in this order. "RMM" is case-sensitive, while "activat" covers
    /// both activated and activation. A text mentioning both activation and the engine therefore
    /// gets the support target.
    /// </summary>
    private static ProtectionIssue WithAction(ProtectionIssue issue)
    {
        if (issue.Text.Contains("RMM", StringComparison.Ordinal))
            return issue with { ActionText = "Connection test", Target = PageKey.Tools };
        if (issue.Text.Contains("activat", StringComparison.OrdinalIgnoreCase))
            return issue with { ActionText = "Support contacts", Target = PageKey.About };
        if (issue.Text.Contains("engine", StringComparison.OrdinalIgnoreCase))
            return issue with { ActionText = "Open Updates", Target = PageKey.Updates };
        return issue;
    }

    // ---- small helpers --------------------------------------------------------

    public static bool IsEngineBehind(GuiEngine? engine) => EngineVersion.IsBehind(engine) == true;

    /// <summary>
    /// Finds the detection engine's module row by the reported installed engine version.
    /// Ambiguous matches go to the module whose name is about the engine.
    /// </summary>
    private static GuiModule? FindEngineModule(List<GuiModule> modules, GuiEngine? engine)
    {
        // Without a reported installed version, no module is treated as the engine and all modules
        // stay Ok.
        string? installed = engine?.Installed?.Trim();
        if (string.IsNullOrEmpty(installed)) return null;
        List<GuiModule> matches = modules
            .Where(m => string.Equals(m.Version?.Trim(), installed, StringComparison.OrdinalIgnoreCase)).ToList();
        // Example: modules "Core" and "Scan engine" both at the installed version give "Scan
        // engine". If no matching name mentions the engine, the first match is used.
        return matches.FirstOrDefault(m => m.Name?.Contains("engine", StringComparison.OrdinalIgnoreCase) == true)
               ?? matches.FirstOrDefault();
    }

    /// <summary>"1.2.3.4" or "1.2.3.4 (20250101)" when the server reported a matching date.</summary>
    public static string VersionText(string? version, string? date)
    {
        // A blank version becomes "Unknown". A date in either accepted format is rewritten in the
        // compact yyyyMMdd form, and an unparsable date is appended trimmed as it is.
        string v = string.IsNullOrWhiteSpace(version) ? "Unknown" : version.Trim();
        if (string.IsNullOrWhiteSpace(date)) return v;

        string d = date.Trim();
        if (DateTime.TryParseExact(d, new[] { "yyyyMMdd", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
            d = parsed.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        return v + " (" + d + ")";
    }

    /// <summary>"Tier, valid until date", or whichever of the two the server reported.</summary>
    public static string LicenseLine(GuiLicense? license)
    {
        // Either part may be missing; an empty tier counts as missing, the same as null.
        string? tier = LicenseTierText.Display(license?.Tier);
        string? until = LicenseDate(license?.ValidUntil);
        if (!string.IsNullOrEmpty(tier) && until is not null) return tier + ", valid until " + until;
        if (!string.IsNullOrEmpty(tier)) return tier;
        if (until is not null) return "Valid until " + until;
        return "Unknown";
    }

    private static string? LicenseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string v = value.Trim();
        string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-dd HH:mm:ss" };
        // The fixed formats run first, so day-first strings such as dd/MM/yyyy are read as
        // day-first before the general invariant parse is tried. Both paths treat values without a
        // zone as UTC.
        if (DateTime.TryParseExact(v, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed)
            || DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
            return TimeText.Date(parsed);   // validity dates use the date format only, never the clock
        // A string neither parse accepts is shown trimmed and otherwise unchanged.
        return v;   // already a formatted date
    }

    /// <summary>
    /// Null, empty and whitespace-only values all fall back; other values are trimmed.
    /// </summary>
    private static string Text(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    // ---- screen actions -------------------------------------------------------

    [RelayCommand]
    private void RunIssueAction()
    {
        // Issues without a Target do nothing when this command runs.
        if (FirstIssue?.Target is { } key) Navigator.Navigate(key);
    }

    [RelayCommand]
    private void ShowAllIssues()
    {
        if (Issues.Count == 0) return;
        // Texts built through Issue carry no trailing period, so the joined line ends with a
        // single period. Nothing is shown when there are no issues.
        _toast.Show(string.Join(" · ", Issues.Select(i => i.Text)) + ".");
    }

    public override void Dispose()
    {
        // Without this, the store would keep calling Apply on a disposed page and keep this
        // instance reachable through the handler.
        _snapshots.Changed -= OnSnapshotChanged;
        base.Dispose();
    }
}
