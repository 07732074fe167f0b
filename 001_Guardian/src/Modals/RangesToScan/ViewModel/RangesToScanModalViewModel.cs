using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using Guardian.Commands;
using Guardian.Modals.RangesToScan.Models;
using Guardian.Services.Interfaces;
using Guardian.ViewModels;

namespace Guardian.Modals.RangesToScan.ViewModel;

public class RangesToScanModalViewModel : ViewModelBase, IDataErrorInfo
{
    private IEnumerable<IpRange>? _foundedRanges;
    private ObservableCollection<IpRange>? _customRanges;
    private string? _addIpRange;
    private readonly INetworkDiscoveryService? _discovery;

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
    /// Both stay null until Cancel or Save is pressed. Each button sets both, then closes the
    /// dialog.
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
    /// An editor over the server's ranges: LoadAsync reads them, SaveAsync sends the custom ones.
    /// </summary>
    public RangesToScanModalViewModel(INetworkDiscoveryService discovery) : this()
    {
        _discovery = discovery;
    }

    /// <summary>Reads the found and the custom ranges together.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (_discovery is null)
        {
            return;
        }

        var found = _discovery.GetFoundRangesAsync(cancellationToken);
        var custom = _discovery.GetCustomRangesAsync(cancellationToken);
        FoundedRanges = await found;
        CustomRanges = new ObservableCollection<IpRange>(await custom);
    }

    /// <summary>Sends the whole list of custom ranges, which replaces the saved one.</summary>
    public Task SaveAsync(CancellationToken cancellationToken = default) =>
        _discovery?.SaveCustomRangesAsync(CustomRanges?.ToList() ?? [], cancellationToken) ?? Task.CompletedTask;


    private void AddIpRangeButton()
    {
        var range = AddIpRange?.Trim();
        if (string.IsNullOrEmpty(range))
        {
            return;
        }

        // This is the same check the box shows as an error, so an invalid or duplicate entry is
        // ignored here.
        if (!string.IsNullOrEmpty(Validate(nameof(AddIpRange))))
        {
            return;
        }

        // CustomRanges is null until assigned or first added to.
        CustomRanges ??= new ObservableCollection<IpRange>();
        CustomRanges.Add(new IpRange { IpAddress = range });
        // Clearing the box also clears its error, since empty text validates as no error.
        AddIpRange = null;
    }

    private void RemoveIpRangeButton(object? parameter)
    {
        var ipRange = parameter as string;

        // Only the first entry with equal text is removed. A non-string parameter becomes null.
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
            // An empty box shows no error; Add ignores it.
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
        // The three-dot rule rejects short forms such as "10.1" that IPAddress.TryParse accepts.
        // More than one '/' is rejected.
        if (parts.Length > 2 || parts[0].Count(ch => ch == '.') != 3)
        {
            return false;
        }

        return IPAddress.TryParse(parts[0], out var address)
            && address.AddressFamily == AddressFamily.InterNetwork
            && (parts.Length == 1 || (int.TryParse(parts[1], out var prefix) && prefix is >= 0 and <= 32));
    }
}
