using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Patch.Management.BackupConsole.States;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>One device: what the server knows of it, its controls and its held deletions.</summary>
public sealed class DevicePageViewModel : AdminPageViewModel
{
    private string? _deviceId;

    public DevicePageViewModel(AdminConsoleViewModel console) : base(console, AdminPage.Device, "Device")
    {
        ApproveCommand = new AsyncRelayCommand(() => Console.Devices.ApproveAsync(Row!, this), () => Row is { IsPending: true });
        RevokeCommand = new AsyncRelayCommand(() => Console.Devices.RevokeAsync(Row!, this), () => Row is { IsRevoked: false });
        AdoptCommand = new AsyncRelayCommand(() => Console.Devices.AdoptAsync(Row!, this), () => Row is { IsPending: true });
        ReleaseCommand = new AsyncRelayCommand<HoldRow>(row => Console.Holds.DecideAsync(row!, true, this), row => row is not null);
        RejectCommand = new AsyncRelayCommand<HoldRow>(row => Console.Holds.DecideAsync(row!, false, this), row => row is not null);
        BackCommand = new AsyncRelayCommand(() => Console.OpenAsync(Console.Devices));
    }

    /// <summary>The device as last read; null once the server no longer holds it.</summary>
    public DeviceRow? Row { get; private set; }
    public ObservableCollection<HoldRow> Holds { get; } = [];
    public IAsyncRelayCommand ApproveCommand { get; }
    public IAsyncRelayCommand RevokeCommand { get; }
    public IAsyncRelayCommand AdoptCommand { get; }
    public IAsyncRelayCommand<HoldRow> ReleaseCommand { get; }
    public IAsyncRelayCommand<HoldRow> RejectCommand { get; }
    public IAsyncRelayCommand BackCommand { get; }

    /// <summary>The device the page is about, as the list showed it.</summary>
    public void Show(DeviceRow row)
    {
        (_deviceId, Row) = (row.Id, row);
        Holds.Clear();
        Changed();
    }

    public override Task RefreshAsync() => ReadAsync(async () =>
    {
        Row = (await Console.Devices.ListAsync()).FirstOrDefault(d => d.Id == _deviceId);
        Holds.Clear();
        if (Row is null)
        {
            Changed();
            Shell.Say("The server no longer holds this device.", Tone.Warn);
            return;
        }
        foreach (var hold in await Console.Holds.ListAsync(_deviceId))
            Holds.Add(hold);
        Changed();
    });

    private void Changed()
    {
        OnPropertyChanged(string.Empty);
        ApproveCommand.NotifyCanExecuteChanged();
        RevokeCommand.NotifyCanExecuteChanged();
        AdoptCommand.NotifyCanExecuteChanged();
    }
}
