using System.Collections.ObjectModel;
using Patch.Management.BackupConsole.States;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>One device: what the server knows of it, its controls, its held deletions and its backed-up files.</summary>
public sealed class DevicePageViewModel : AdminPageViewModel
{
    private string? _deviceId;

    public DevicePageViewModel(AdminConsoleViewModel console) : base(console, AdminPage.Device, "Device")
    {
        ApproveCommand = new AsyncCommand(_ => Console.Devices.ApproveAsync(Row!, this), _ => Row is { IsPending: true });
        RevokeCommand = new AsyncCommand(_ => Console.Devices.RevokeAsync(Row!, this), _ => Row is { IsRevoked: false });
        AdoptCommand = new AsyncCommand(_ => Console.Devices.AdoptAsync(Row!, this), _ => Row is { IsPending: true });
        ReleaseCommand = new AsyncCommand(row => Console.Holds.DecideAsync((HoldRow)row!, true, this), row => row is HoldRow);
        RejectCommand = new AsyncCommand(row => Console.Holds.DecideAsync((HoldRow)row!, false, this), row => row is HoldRow);
        BackCommand = new AsyncCommand(_ => Console.OpenAsync(Console.Devices));
    }

    /// <summary>The device as last read; null once the server no longer holds it.</summary>
    public DeviceRow? Row { get; private set; }
    public ObservableCollection<HoldRow> Holds { get; } = [];
    /// <summary>The device's backed-up files, restored to it by the administrator (the operator build).</summary>
    public ExplorerViewModel? Explorer { get; private set; }
    public AsyncCommand ApproveCommand { get; }
    public AsyncCommand RevokeCommand { get; }
    public AsyncCommand AdoptCommand { get; }
    public AsyncCommand ReleaseCommand { get; }
    public AsyncCommand RejectCommand { get; }
    public AsyncCommand BackCommand { get; }

    /// <summary>The device the page is about, as the list showed it.</summary>
    public void Show(DeviceRow row)
    {
        (_deviceId, Row) = (row.Id, row);
        Explorer = new ExplorerViewModel(new AdminExplorerSource(Client, row, Dialogs, said => Shell.Say(said, Tone.Ok)), Dialogs);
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
        await Explorer!.RefreshAsync();
    });

    private void Changed()
    {
        OnPropertyChanged(string.Empty);
        ApproveCommand.NotifyCanExecuteChanged();
        RevokeCommand.NotifyCanExecuteChanged();
        AdoptCommand.NotifyCanExecuteChanged();
    }
}
