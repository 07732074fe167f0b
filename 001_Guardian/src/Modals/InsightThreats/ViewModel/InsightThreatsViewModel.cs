using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Clients.GuardianServerService;
using Guardian.Helpers;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Models.Insight;
using Guardian.Services.Interfaces;
using Guardian.ViewModels;

namespace Guardian.Modals.InsightThreats.ViewModel;

/// <summary>
/// Modal ViewModel for the dialog that lists the EDR events recorded for one computer, read through
/// <see cref="IInsightService"/>. The view only binds.
/// </summary>
/// <remarks>
/// Load (<see cref="LoadAsync"/>): fills <see cref="Events"/> on success; a failed read sets <see cref="ErrorText"/>.
/// Closing the window cancels the load.
/// </remarks>
public sealed partial class InsightThreatsViewModel : ViewModelBase
{
    private readonly IInsightService _insightService;
    private readonly int _clientId;
    private readonly CancellationTokenSource _lifetime = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTable), nameof(ShowEmpty))]
    private List<EdrEventRow> _events = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTable), nameof(ShowEmpty), nameof(ShowLoading))]
    private bool _isLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading))]
    private string? _errorText;

    public InsightThreatsViewModel(InsightData computer, IInsightService insightService)
    {
        _insightService = insightService;
        _clientId = computer.ClientId;
        // A blank name falls back to "Unknown computer", so the title is never "EDR events on ".
        ClientName = string.IsNullOrWhiteSpace(computer.ClientName)
            ? "Unknown computer"
            : computer.ClientName.Trim();
    }

    public string ClientName { get; }

    /// <summary>The dialog title, naming the computer whose events are listed.</summary>
    public string Title => "EDR events on " + ClientName;

    public bool ShowTable => IsLoaded && Events.Count > 0;

    public bool ShowEmpty => IsLoaded && Events.Count == 0;

    /// <summary>
    /// After a cancelled load, neither IsLoaded nor ErrorText is set, so this stays true. The
    /// window is already closed then.
    /// </summary>
    public bool ShowLoading => !IsLoaded && ErrorText is null;

    /// <summary>
    /// Read the EDR events recorded for this computer. The call is cancelled when the window closes, so a
    /// fast close does not announce "could not answer" afterwards. An unreachable server service or a
    /// failed read sets <see cref="ErrorText"/>.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            var events = await _insightService.GetInsightThreatsAsync(_clientId, _lifetime.Token);
            Events = events.Select(EdrEventRow.From).ToList();
            // Events is set before IsLoaded. In the reverse order, ShowEmpty would briefly be true
            // for a non-empty result.
            IsLoaded = true;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The user closed the window; no placeholder to show.
        }
        catch (Exception e) when (e is ServerUnreachableException or HttpRequestException
                                       or JsonException or TaskCanceledException)
        {
            // A cancellation while the window is still open, such as a timeout, fails the filter
            // above and lands here.
            ErrorText = e is ServerUnreachableException ? e.Message : "The server service did not answer. Close this window and try again.";
        }
    }

    public override void Dispose()
    {
        // Cancelling ends a pending read through the first catch, which sets no error text.
        _lifetime.Cancel();
        base.Dispose();
    }
}
