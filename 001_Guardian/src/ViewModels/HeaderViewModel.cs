/*
 * Feeds the header banner. The constructor applies branding, computes the status chip from the
 * snapshot store, subscribes to snapshot and license-type changes, and starts loading the vessel
 * and computer names without waiting for them. The status text prefers a server-state chip and
 * otherwise falls back to the current snapshot's overall status. A license-type change reapplies
 * branding and reloads the header data on the application dispatcher. Dispose detaches both
 * handlers.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

//Header banner: logo, product name, vessel name, computer name, and status chip
public sealed partial class HeaderViewModel : ViewModelBase
{
    private readonly IStartupService _startupService;
    private readonly ISnapshotStore _snapshots;

    [ObservableProperty]
    private string _productName = null!;

    [ObservableProperty]
    private string? _logoSource;

    [ObservableProperty]
    private string? _vesselName;

    [ObservableProperty]
    private string? _computerText;

    [ObservableProperty]
    private UiStatus _overallStatus;

    [ObservableProperty]
    private string _overallText = "Checking";

    public NotificationMuteViewModel Mute { get; }

    public HeaderViewModel(
        IStartupService startupService,
        ISnapshotStore snapshots,
        NotificationMuteViewModel mute)
    {
        _startupService = startupService;
        _snapshots = snapshots;
        Mute = mute;

        ApplyBranding();
        UpdateStatus();

        _snapshots.Changed += OnSnapshotChanged;
        LicenseTypeService.Instance.PropertyChanged += LicenseService_PropertyChanged;

        // This load is not awaited: the constructor returns before the names arrive, and an
        // exception from GetHeaderData is not observed here.
        _ = LoadHeaderDataAsync();
    }

    private void ApplyBranding()
    {
        ProductName = ProductNaming.ProductName();
        LogoSource = "pack://application:,,,/Resources/fse_mark.png";
    }

    private async Task LoadHeaderDataAsync()
    {
        var data = await _startupService.GetHeaderData();
        VesselName = string.IsNullOrWhiteSpace(data?.VesselName) ? null : data.VesselName;
        // Uses the machine name when no computer name is given, and "Server" when no install type
        // is given. For example, computer "C1" with no install type gives "C1 · Server".
        ComputerText = string.IsNullOrWhiteSpace(data?.ComputerName)
            ? Environment.MachineName + " · " + (string.IsNullOrWhiteSpace(data?.InstallType) ? "Server" : data.InstallType)
            : data.ComputerName + " · " + (string.IsNullOrWhiteSpace(data?.InstallType) ? "Server" : data.InstallType);
    }

    private void OnSnapshotChanged(object? sender, EventArgs e) => UpdateStatus();

    private void UpdateStatus()
    {
        // A non-null chip from ServerState overrides the snapshot-based text, so server-level
        // conditions take precedence over the snapshot result.
        string? chip = ServerState.Chip(_snapshots);
        if (chip != null)
        {
            OverallStatus = ServerState.Status(_snapshots);
            OverallText = chip;
            return;
        }

        GuiSnapshot? snap = _snapshots.Current;
        if (snap == null)
        {
            // With no snapshot yet, the chip stays neutral with "Checking", matching the field's
            // initial value.
            OverallStatus = UiStatus.Neutral;
            OverallText = "Checking";
            return;
        }
        OverallStatus = UiStatusMap.From(snap.Overall);
        // Any other status, such as Neutral, shows "Status unknown".
        OverallText = OverallStatus switch
        {
            UiStatus.Ok => "Protected",
            UiStatus.Warn => "Items to check",
            UiStatus.Err => "Not protected",
            _ => "Status unknown"
        };
    }

    private void LicenseService_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LicenseTypeService.LicenseType))
            return;

        // Runs the update through the application dispatcher, so the bound properties change on
        // the UI thread whichever thread raised the event.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            ApplyBranding();
            _ = LoadHeaderDataAsync();
        });
    }

    public override void Dispose()
    {
        _snapshots.Changed -= OnSnapshotChanged;
        // Instance is static and outlives this view model. Without this line it would keep this
        // object reachable and keep calling its handler after disposal.
        LicenseTypeService.Instance.PropertyChanged -= LicenseService_PropertyChanged;
        base.Dispose();
    }
}
