/*
 * Drives the firewall page. LoadAsync first asks the UTM service for a subscription. Only when one
 * exists does it fetch dashboard data and build a FirewallSummary with the console's time display
 * setting. The result is recorded in State. The OnPropertyChanged override then re-raises the
 * computed Show flags and NoDataText whenever State or ErrorText changes, so the view switches
 * between the loading, dashboard, not-subscribed and no-data panels. Apply keeps Summary and
 * Subtitle in step with each other.
 */
using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Models.Firewall;
using Guardian.Models.Utm;
using Guardian.Services.Interfaces;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;
//Fleet Secure Firewall / UTM tab.
public sealed partial class FirewallViewModel : PageViewModel
{
    /// <summary>
    /// Kept without a trailing period, because Apply appends the optional period text before adding
    /// the period.
    /// </summary>
    private const string BaseSubtitle = "Traffic through the vessel firewall";
    [ObservableProperty]
    private string _subtitle = "Traffic through the vessel firewall.";

    private readonly IUtmService _utm;
    private readonly IConsoleSettingsStore _settings;
    private readonly INotificationService _toast;

    [ObservableProperty]
    private FirewallState _state;

    [ObservableProperty]
    private FirewallSummary? _summary;
    //"Firewall service: <type>" when the vessel has a known service type, otherwise null.
    [ObservableProperty]
    private string? _serviceText;

    //0 is the traffic tab, 1 the blocked threats tab
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrafficTab), nameof(IsBlockedTab))]
    private int _tabIndex;

    public bool IsTrafficTab => TabIndex == 0;
    public bool IsBlockedTab => TabIndex == 1;

    /// <summary>
    /// A load error while State is still Loading hides the spinner and shows the no-data panel
    /// instead. NoDataText then reads as a load failure, because State is not NoData.
    /// </summary>
    public bool ShowLoading => State == FirewallState.Loading && ErrorText == null;
    public bool ShowDashboard => State == FirewallState.Ready;
    public bool ShowNotSubscribed => State == FirewallState.NotSubscribed;
    public bool ShowNoData => State == FirewallState.NoData || (State == FirewallState.Loading && ErrorText != null);

    public string NoDataText => State is FirewallState.NoData
        ? "The portal has no firewall figures for this vessel. It reports the figures of the previous day."
        : "The figures could not be loaded.";

    public FirewallViewModel(IUtmService utm, IConsoleSettingsStore settings, INotificationService toast)
    {
        _utm = utm;
        _settings = settings;
        _toast = toast;
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        UtmSubscription? subscription = await _utm.GetSubscriptionAsync(ct);
        if (subscription == null)
        {
            // Clears any summary from an earlier load, so a lapsed subscription does not keep
            // showing old figures and a stale subtitle.
            Apply(null);
            ServiceText = null;
            State = FirewallState.NotSubscribed;
            return;
        }

        // Both checks are needed. Enum.TryParse also accepts numeric strings that match no member,
        // and IsDefined rejects those. Case is ignored when parsing.
        ServiceText = Enum.TryParse(subscription.LicenseType, true, out UtmType t) && Enum.IsDefined(t)
            ? "Firewall service: " + t
            : null;

        FirewallSummary? summary = FirewallSummary.From(await _utm.GetDashboardDataAsync(ct), _settings.TimeDisplay);
        Apply(summary);
        // A null from FirewallSummary.From means the portal returned no usable figures, which maps
        // to the NoData state.
        State = summary == null ? FirewallState.NoData : FirewallState.Ready;
    }

    private void Apply(FirewallSummary? summary)
    {
        Summary = summary;
        string? period = summary?.PeriodText;
        // For example, a PeriodText of "P" gives "Traffic through the vessel firewall P.", while a
        // null period gives just the base text with a period.
        Subtitle = period != null ? BaseSubtitle + " " + period + "." : BaseSubtitle + ".";
    }

    [RelayCommand]
    private void OpenMoreInfo()
    {
        try
        {
            // UseShellExecute makes the shell open the address with the default handler, rather
            // than trying to start it as an executable.
            Process.Start(new ProcessStartInfo(MoreInfoUrl) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only these two exception types are turned into a notification; any other exception
            // propagates to the command.
            _toast.Show("Windows could not open the web page.");
        }
    }

    private static string MoreInfoUrl => "https://www.fleet-security.example/services/fleet-secure.html";
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // The Show properties and NoDataText are computed rather than stored, so without these
        // notifications the bindings would keep stale values.
        if (e.PropertyName is nameof(State) or nameof(ErrorText))
        {
            OnPropertyChanged(nameof(ShowLoading));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(ShowNotSubscribed));
            OnPropertyChanged(nameof(ShowNoData));
            OnPropertyChanged(nameof(NoDataText));
        }
    }
}
