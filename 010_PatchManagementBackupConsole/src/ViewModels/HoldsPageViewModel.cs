using System.Collections.ObjectModel;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// Deletions the server held instead of applying (many files gone at once, or a whole backed-up folder
/// missing): each waits for the administrator to release it (the files leave the backup as deleted
/// files) or reject it (the backup keeps them).
/// </summary>
public sealed class HoldsPageViewModel : AdminPageViewModel
{
    public HoldsPageViewModel(AdminConsoleViewModel console) : base(console, AdminPage.Holds, "Holds")
    {
        ReleaseCommand = new AsyncCommand(row => DecideAsync((HoldRow)row!, true), row => row is HoldRow);
        RejectCommand = new AsyncCommand(row => DecideAsync((HoldRow)row!, false), row => row is HoldRow);
    }

    public ObservableCollection<HoldRow> Holds { get; } = [];
    public AsyncCommand ReleaseCommand { get; }
    public AsyncCommand RejectCommand { get; }
    public bool IsEmpty => Holds.Count == 0 && !IsBusy && !HasError;

    public override Task RefreshAsync() => ReadAsync(async () =>
    {
        var holds = await ListAsync(null);
        Holds.Clear();
        foreach (var row in holds)
            Holds.Add(row);
    });

    /// <summary>The open holds, of one device or of all, with the names of their devices.</summary>
    internal async Task<List<HoldRow>> ListAsync(string? deviceId)
    {
        var holds = (await Client.RequireAsync(AdminRequests.Holds())).Holds ?? [];
        var names = (await Console.Devices.ListAsync()).ToDictionary(d => d.Id, d => d.Name);
        return [.. holds.Where(h => deviceId is null || h.DeviceId == deviceId)
            .Select(h => new HoldRow(h, names.GetValueOrDefault(h.DeviceId) ?? "A removed device"))];
    }

    internal Task DecideAsync(HoldRow row, bool release, PageViewModel? then = null)
    {
        var reason = release
            ? Dialogs.AskReason("Release the deletion",
                "The held files leave the backup of " + row.Device + ". They can still be restored as deleted files "
                + "until retention removes them.", "Release", required: true, danger: true)
            : Dialogs.AskReason("Reject the deletion",
                "The backup of " + row.Device + " keeps the held files as they were backed up.",
                "Reject", required: true);
        return reason is null ? Task.CompletedTask : TryAsync(async () =>
        {
            await Client.RequireAsync(AdminRequests.DecideHold(row.Hold.HoldId, release, reason));
            Shell.Say(release ? "The deletion is released." : "The deletion is rejected; the files stay.", Tone.Ok);
            await (then ?? this).RefreshAsync();
        });
    }
}

/// <summary>One held deletion.</summary>
public sealed class HoldRow(BackupAdminHold hold, string device)
{
    public BackupAdminHold Hold { get; } = hold;
    public string Device { get; } = device;
    /// <summary>The files the folder held when the deletion was held.</summary>
    public string Files => (Hold.LiveCount == 1 ? "1 file" : Hold.LiveCount + " files") + " in the folder then";
    public string Since => ConsoleText.When(Hold.CreatedMs);

    public ToneText Kind => Hold.Kind switch
    {
        "mass_delete" => new("Many files deleted at once", Tone.Warn),
        "root_missing" => new("A backed-up folder is missing", Tone.Error),
        var other => new(other)
    };
}
