/*
 * Backs the IP-ranges dialog, which shows the discovered ranges next to an editable list of custom
 * ranges. Text typed into the add box is trimmed and checked by Validate, the same method WPF
 * queries through IDataErrorInfo, so only unique IPv4 addresses or CIDR ranges are added. With a
 * discovery service, both lists load at construction and Save sends the custom list before
 * closing. Without one, Save only closes. IsCanceled and IsSaved tell the caller how the dialog
 * closed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Input;
using Guardian.Clients.GuardianServerService;
using Guardian.Commands;
using Guardian.Modals.RangesToScan.Models;
using Guardian.Services.Interfaces;
using Guardian.ViewModels;

namespace Guardian.Modals.RangesToScan.ViewModel;

public class RangesToScanModalViewModel : ViewModelBase, IDataErrorInfo
{
    /// <summary>
    /// Ranges the server found; only read here, for display and the duplicate check.
    /// </summary>
    private IEnumerable<IpRange>? _foundedRanges;
    private ObservableCollection<IpRange>? _customRanges;
    private string? _addIpRange;
    private readonly INetworkDiscoveryService? _discovery;
    private string? _errorText;
    /// <summary>
    /// Set only after both lists were read; SaveAsync sends nothing while it is false, so a failed
    /// load cannot replace the saved ranges with an empty list.
    /// </summary>
    private bool _loaded;

    public IEnumerable<IpRange>? FoundedRanges
    {
        get => _foundedRanges;
        set
        {
            _foundedRanges = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<IpRange>? CustomRanges
    {
        get => _customRanges;
        set
        {
            _customRanges = value;
            OnPropertyChanged();
        }
    }

    public string? AddIpRange
    {
        get => _addIpRange;
        set
        {
            _addIpRange = value;
            OnPropertyChanged();
        }
    }

    public ICommand AddIpRangeCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand RemoveIpCommand { get; }
    /// <summary>
    /// Both stay null until Cancel or Save closes the dialog; then exactly one of them is true.
    /// </summary>
    public bool? IsCanceled { get; set; }
    public bool? IsSaved { get; set; }

    public RangesToScanModalViewModel()
    {
        AddIpRangeCommand = new ButtonCommandHandler(_ => AddIpRangeButton());

        CancelCommand = new ButtonCommandHandler(_ => CancelButton());

        SaveCommand = new ButtonCommandHandler(_ => SaveButton());
        RemoveIpCommand = new ButtonCommandHandler(RemoveIpRangeButton);
    }

    /// <summary>
    /// An editor over the server's ranges: it reads them at once, and Save sends the custom ones
    /// before it closes.
    /// </summary>
    public RangesToScanModalViewModel(INetworkDiscoveryService discovery) : this()
    {
        _discovery = discovery;
        // Replaces the close-only Save set by the parameterless constructor, so Save first sends
        // the custom ranges.
        SaveCommand = new ButtonCommandHandler(_ => _ = SaveAsync());
        _ = LoadAsync();
    }

    /// <summary>Shown when the server did not answer; the ranges were not read or not saved.</summary>
    public string? ErrorText
    {
        get => _errorText;
        set
        {
            _errorText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Reads the found and the custom ranges together. Until both are read, Save sends nothing.</summary>
    private async Task LoadAsync()
    {
        try
        {
            // Both requests start before either is awaited, so they run at the same time.
            var found = _discovery!.GetFoundRangesAsync();
            var custom = _discovery.GetCustomRangesAsync();
            FoundedRanges = await found;
            CustomRanges = new ObservableCollection<IpRange>(await custom);
            _loaded = true;
        }
        catch (Exception exception) when (IsServerError(exception))
        {
            ErrorText = "The server did not send the current ranges. Close this window and try again.";
        }
    }

    /// <summary>Sends the whole list of custom ranges, which replaces the saved one, then closes as Save.</summary>
    private async Task SaveAsync()
    {
        if (!_loaded)
        {
            return;
        }

        try
        {
            // A null list is sent as empty; the dialog closes only after the send succeeds, and on
            // failure it stays open showing ErrorText.
            await _discovery!.SaveCustomRangesAsync(CustomRanges?.ToList() ?? []);
            SaveButton();
        }
        catch (Exception exception) when (IsServerError(exception))
        {
            ErrorText = "The server did not answer. The IP ranges were not changed.";
        }
    }

    /// <summary>
    /// These failures count as the server not answering; other exceptions are not caught by
    /// LoadAsync or SaveAsync.
    /// </summary>
    private static bool IsServerError(Exception exception) =>
        exception is ServerUnreachableException or HttpRequestException or JsonException or TaskCanceledException;

    private void AddIpRangeButton()
    {
        var range = AddIpRange?.Trim();
        if (string.IsNullOrEmpty(range))
        {
            return;
        }

        // Invalid or duplicate text adds nothing; the indexer reports the same message to the
        // binding.
        if (!string.IsNullOrEmpty(Validate(nameof(AddIpRange))))
        {
            return;
        }

        // Still null when no service was given or loading failed.
        CustomRanges ??= new ObservableCollection<IpRange>();
        CustomRanges.Add(new IpRange { IpAddress = range });
        // Clearing the box also clears its error, since Validate treats empty text as valid.
        AddIpRange = null;
    }

    private void RemoveIpRangeButton(object? parameter)
    {
        // A parameter that is not a string becomes null and matches only an entry whose address is
        // null; only the first exact match is removed.
        var ipRange = parameter as string;

        var item = CustomRanges?.FirstOrDefault(x => x.IpAddress == ipRange);
        if (item != null)
        {
            CustomRanges?.Remove(item);
        }
    }

    private void CancelButton()
    {
        IsCanceled = true;
        IsSaved = false;
        DialogCommands.Close.Execute(null, null);
    }

    private void SaveButton()
    {
        IsCanceled = false;
        IsSaved = true;
        DialogCommands.Close.Execute(null, null);
    }
    
    /// <summary>Required by IDataErrorInfo; errors are reported per property by the indexer below.</summary>
    public string Error => "";

    /// <summary>
    /// WPF asks this indexer for each bound property's error; a non-empty string marks the input
    /// invalid.
    /// </summary>
    public string this[string columnName] => Validate(columnName);

    private string Validate(string propertyName)
    {
        if (propertyName != nameof(AddIpRange))
        {
            return string.Empty;
        }

        var range = AddIpRange?.Trim();
        if (string.IsNullOrEmpty(range))
        {
            return string.Empty;
        }

        if (!IsIpv4Range(range))
        {
            return "Type an IPv4 address or range, for example 192.168.1.0/24.";
        }

        var duplicate = FoundedRanges?.Any(x => x.IpAddress == range) == true
                        || CustomRanges?.Any(x => x.IpAddress == range) == true;
        return duplicate
            ? "This range is already in the list."
            : string.Empty;
    }

    private static bool IsIpv4Range(string range)
    {
        var parts = range.Split('/');
        // The dot count rejects short forms such as 10.1 that IPAddress.TryParse alone would
        // accept; a/b/c fails on having three parts.
        if (parts.Length > 2 || parts[0].Count(ch => ch == '.') != 3)
        {
            return false;
        }

        return IPAddress.TryParse(parts[0], out var address)
            && address.AddressFamily == AddressFamily.InterNetwork
            && (parts.Length == 1 || (int.TryParse(parts[1], out var prefix) && prefix is >= 0 and <= 32));
    }
}
