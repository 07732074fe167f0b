using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The server mode of the console: the Backup pages (<see cref="AdminPage"/>) over the PM server's admin
/// pipe, the one on show, and the service restart several of them offer. The shell keeps the bands and
/// the footer.
/// </summary>
public sealed class AdminConsoleViewModel : ObservableObject
{
    private AdminPageViewModel _current;

    public AdminConsoleViewModel(ShellViewModel shell)
    {
        Shell = shell;
        Client = new AdminClient(shell.Context.Admin ?? throw new ArgumentException("The server mode needs the admin pipe.", nameof(shell)));
        Overview = new OverviewPageViewModel(this);
        Devices = new DevicesPageViewModel(this);
        Device = new DevicePageViewModel(this);
        Holds = new HoldsPageViewModel(this);
        Store = new SettingsPageViewModel(this, AdminPage.Store, "Store", SettingsPageViewModel.StoreNames);
        Cloud = new CloudPageViewModel(this);
        Audit = new AuditPageViewModel(this);
        Settings = new SettingsPageViewModel(this, AdminPage.Settings, "Settings", SettingsPageViewModel.SettingsNames);
        Rail = [Overview, Devices, Holds, Store, Cloud, Audit, Settings];
        _current = Overview;
        RestartCommand = new AsyncCommand(_ => RestartAsync());
    }

    public ShellViewModel Shell { get; }
    public AdminClient Client { get; }
    public OverviewPageViewModel Overview { get; }
    public DevicesPageViewModel Devices { get; }
    public DevicePageViewModel Device { get; }
    public HoldsPageViewModel Holds { get; }
    public SettingsPageViewModel Store { get; }
    public CloudPageViewModel Cloud { get; }
    public AuditPageViewModel Audit { get; }
    public SettingsPageViewModel Settings { get; }

    /// <summary>The pages of the rail; one device's page opens from Devices.</summary>
    public IReadOnlyList<AdminPageViewModel> Rail { get; }

    public AdminPageViewModel Current => _current;

    /// <summary>The rail's entry of the page on show; choosing one opens it.</summary>
    public AdminPageViewModel? Selected
    {
        get => _current == Device ? Devices : _current;
        set
        {
            if (value is not null && value != Selected)
                _ = OpenAsync(value);
        }
    }

    /// <summary>Restarts the PM server service, which reads the backup settings only at its start.</summary>
    public AsyncCommand RestartCommand { get; }

    public Task StartAsync() => _current.RefreshAsync();

    /// <summary>Shows a page and reads its data.</summary>
    public Task OpenAsync(AdminPageViewModel page)
    {
        _current = page;
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(Selected));
        return page.RefreshAsync();
    }

    public Task OpenAsync(AdminPage page) => OpenAsync(page == AdminPage.Device ? Device : Rail.First(p => p.Page == page));

    /// <summary>The page of one device.</summary>
    public Task OpenDeviceAsync(DeviceRow row)
    {
        Device.Show(row);
        return OpenAsync(Device);
    }

    private async Task RestartAsync()
    {
        var reason = Shell.Context.Dialogs.AskReason("Restart the PM server service",
            "The service stops and starts again, and reads the backup settings at its start. Devices and consoles "
            + "lose the server for a moment.", "Restart", required: false, danger: true);
        if (reason is null)
            return;
        try
        {
            await Client.RequireAsync(AdminRequests.Restart(reason));
            Shell.Say("The PM server service restarts. Refresh in a moment.", Tone.Ok);
        }
        catch (ConsoleRequestException ex)
        {
            Shell.Say(ex.Message, Tone.Error);
        }
    }
}

/// <summary>A page of the server mode: its place in the rail, and the failure of its last read.</summary>
public abstract class AdminPageViewModel(AdminConsoleViewModel console, AdminPage page, string title)
    : PageViewModel(console.Shell)
{
    protected AdminConsoleViewModel Console { get; } = console;
    protected AdminClient Client => Console.Client;
    protected IConsoleDialogs Dialogs => Shell.Context.Dialogs;

    public AdminPage Page { get; } = page;
    public string Title { get; } = title;
    public bool IsBusy { get; private set; }
    public string? Error { get; private set; }
    public bool HasError => Error is not null;

    /// <summary>Reads the page's data; a failed request ends the read and shows on the page.</summary>
    protected async Task ReadAsync(Func<Task> read)
    {
        (IsBusy, Error) = (true, null);
        OnPropertyChanged(string.Empty);
        try
        {
            await read();
        }
        catch (ConsoleRequestException ex)
        {
            Error = ex.Message;
        }
        IsBusy = false;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Runs a change the administrator confirmed, says it and reads the page again.</summary>
    protected Task ChangeAsync(AdminRequest request, string said) => TryAsync(async () =>
    {
        await Client.RequireAsync(request);
        Shell.Say(said, Tone.Ok);
        await RefreshAsync();
    });

    public override string ToString() => Title;
}
