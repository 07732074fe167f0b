using System.Collections.ObjectModel;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The devices that enrolled with this server: those waiting first, each approved, revoked or adopted
/// into the device it replaces (a reinstalled PC keeps its backup).
/// </summary>
public sealed class DevicesPageViewModel : AdminPageViewModel
{
    public DevicesPageViewModel(AdminConsoleViewModel console) : base(console, AdminPage.Devices, "Devices")
    {
        ApproveCommand = new AsyncCommand(row => ApproveAsync((DeviceRow)row!), row => row is DeviceRow { IsPending: true });
        RevokeCommand = new AsyncCommand(row => RevokeAsync((DeviceRow)row!), row => row is DeviceRow { IsRevoked: false });
        AdoptCommand = new AsyncCommand(row => AdoptAsync((DeviceRow)row!), row => row is DeviceRow { IsPending: true });
        OpenCommand = new AsyncCommand(row => Console.OpenDeviceAsync((DeviceRow)row!), row => row is DeviceRow);
    }

    public ObservableCollection<DeviceRow> Devices { get; } = [];
    public AsyncCommand ApproveCommand { get; }
    public AsyncCommand RevokeCommand { get; }
    public AsyncCommand AdoptCommand { get; }
    public AsyncCommand OpenCommand { get; }
    public string CountText => Devices.Count + (Devices.Count == 1 ? " device" : " devices");

    public override Task RefreshAsync() => ReadAsync(async () =>
    {
        var devices = await ListAsync();
        Devices.Clear();
        foreach (var row in devices.OrderBy(d => !d.IsPending).ThenBy(d => d.IsRevoked)
                     .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            Devices.Add(row);
    });

    /// <summary>Every device the server holds.</summary>
    internal async Task<List<DeviceRow>> ListAsync() =>
        [.. ((await Client.RequireAsync(AdminRequests.Devices())).Devices ?? []).Select(d => new DeviceRow(d))];

    internal Task ApproveAsync(DeviceRow row, PageViewModel? then = null)
    {
        var reason = Dialogs.AskReason("Approve " + row.Name,
            "The device backs up to this server from its next contact. Approve it only when the key on the device "
            + "reads " + (row.Thumbprint ?? "-") + ".", "Approve", required: false);
        return reason is null ? Task.CompletedTask
            : Change(then, AdminRequests.Approve(row.Id, reason), row.Name + " is approved.");
    }

    internal Task RevokeAsync(DeviceRow row, PageViewModel? then = null)
    {
        var reason = Dialogs.AskReason("Revoke " + row.Name,
            "The device can no longer back up or restore through this server. Its backed-up files stay in the store.",
            "Revoke", required: true, danger: true);
        return reason is null ? Task.CompletedTask
            : Change(then, AdminRequests.Revoke(row.Id, reason), row.Name + " is revoked.");
    }

    /// <summary>A pending device takes over the backup of a device it replaces, chosen from the others.</summary>
    internal async Task AdoptAsync(DeviceRow row, PageViewModel? then = null)
    {
        List<DeviceRow> others;
        try
        {
            others = [.. (await ListAsync()).Where(d => !d.IsPending && d.Id != row.Id)];
        }
        catch (ConsoleRequestException ex)
        {
            Shell.Say(ex.Message, Tone.Error);
            return;
        }
        if (others.Count == 0)
        {
            Shell.Say("There is no other device whose backup " + row.Name + " could take over.", Tone.Warn);
            return;
        }
        var old = Dialogs.Choose("Adopt into another device",
            row.Name + " takes over the backup of the device you choose, with its files and versions, "
            + "and that device's key is replaced by the new one.",
            [.. others.Select(d => new DialogOption(d.Id, d.Name + " · enrolled " + d.Enrolled))]);
        if (old is null)
            return;
        var reason = Dialogs.AskReason("Adopt " + row.Name, "The device takes over the chosen device's backup.",
            "Adopt", required: false, danger: true);
        if (reason is not null)
            await Change(then, AdminRequests.Adopt(row.Id, old, reason), row.Name + " took over the backup of "
                + others.First(d => d.Id == old).Name + ".");
    }

    // The change is said, and the page it was asked from is read again.
    private Task Change(PageViewModel? then, AdminRequest request, string said) => TryAsync(async () =>
    {
        await Client.RequireAsync(request);
        Shell.Say(said, Tone.Ok);
        await (then ?? this).RefreshAsync();
    });
}

/// <summary>One enrolled device.</summary>
public sealed class DeviceRow(BackupAdminDevice device)
{
    public BackupAdminDevice Device { get; } = device;
    public string Id => Device.DeviceId;
    public string Name => string.IsNullOrEmpty(Device.Hostname) ? "Unnamed device" : Device.Hostname;
    public bool IsPending => Device.Status == "pending";
    public bool IsRevoked => Device.Status == "revoked";
    public string? AgentVersion => Device.AgentVersion;
    public string? Thumbprint => Device.KeyThumbprint;
    public string Enrolled => ConsoleText.When(Device.EnrolledMs);
    public string LastSeen => Device.LastSeenMs is { } seen ? ConsoleText.When(seen) : "Never";

    public ToneText State => Device.Status switch
    {
        "active" => new("Approved", Tone.Ok),
        "pending" => new("Waits for approval", Tone.Warn),
        "revoked" => new("Revoked", Tone.Error),
        var other => new(other)
    };
}
