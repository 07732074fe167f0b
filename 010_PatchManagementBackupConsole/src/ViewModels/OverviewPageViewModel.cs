using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The Backup module at a glance: whether it runs, the devices and those waiting for approval, the
/// deletions held for a decision, and settings that wait for a service restart.
/// </summary>
public sealed class OverviewPageViewModel : AdminPageViewModel
{
    public OverviewPageViewModel(AdminConsoleViewModel console) : base(console, AdminPage.Overview, "Overview")
    {
        OpenDevicesCommand = new AsyncCommand(_ => Console.OpenAsync(Console.Devices));
        OpenHoldsCommand = new AsyncCommand(_ => Console.OpenAsync(Console.Holds));
    }

    public AsyncCommand OpenDevicesCommand { get; }
    public AsyncCommand OpenHoldsCommand { get; }
    public AsyncCommand RestartCommand => Console.RestartCommand;

    public ToneText Module { get; private set; } = new(null);
    public string? DevicesText { get; private set; }
    public string? PendingText { get; private set; }
    public string? HoldsText { get; private set; }
    public bool HasPending { get; private set; }
    public bool HasHolds { get; private set; }
    public bool RestartRequired { get; private set; }

    public override Task RefreshAsync() => ReadAsync(async () =>
    {
        var devices = (await Client.RequireAsync(AdminRequests.Devices())).Devices ?? [];
        var holds = (await Client.RequireAsync(AdminRequests.Holds())).Holds ?? [];
        var config = await Client.RequireAsync(AdminRequests.Config());
        var enabled = (config.Config ?? []).Select(v => new SettingRow(v)).FirstOrDefault(s => s.Name == "BackupEnabled");
        Module = enabled switch
        {
            { EffectiveNumber: 1 } => new("Backup is on", Tone.Ok),
            { StoredNumber: 1 } => new("Backup is turned on and starts with the next restart of the service", Tone.Warn),
            _ => new("Backup is off", Tone.Neutral)
        };
        var active = devices.Count(d => d.Status == "active");
        var pending = devices.Count(d => d.Status == "pending");
        var revoked = devices.Count(d => d.Status == "revoked");
        DevicesText = Count(active, "device backs", "devices back") + " up to this server"
            + (revoked > 0 ? ", " + revoked + " revoked" : string.Empty) + ".";
        (HasPending, PendingText) = (pending > 0, Count(pending, "device waits", "devices wait") + " for your approval.");
        (HasHolds, HoldsText) = (holds.Count > 0, Count(holds.Count, "deletion waits", "deletions wait") + " for your decision.");
        RestartRequired = config.RestartRequired == true;
    });

    private static string Count(int count, string one, string many) => count + " " + (count == 1 ? one : many);
}
