using System.Collections.ObjectModel;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>The restores page: the restores an administrator sent to this person (the person's own are the shell's).</summary>
public sealed class RestoresPageViewModel(ShellViewModel shell) : PageViewModel(shell)
{
    public ObservableCollection<NoticeRow> Notices { get; } = [];

    public override Task RefreshAsync() => Shell.RefreshNoticesAsync();

    /// <summary>The rows of the notices the shell read.</summary>
    public void Take(IReadOnlyList<BackupTrayNotice> notices)
    {
        Notices.Clear();
        foreach (var notice in notices)
            Notices.Add(new NoticeRow(notice, AcknowledgeAsync));
        OnPropertyChanged(nameof(Notices));
    }

    private Task AcknowledgeAsync(NoticeRow row) => TryAsync(async () =>
    {
        await Shell.Context.Tray!.RequireAsync(TrayRequests.NoticeAck(row.Notice.NoticeId));
        Shell.Say("Marked as read.", Tone.Neutral);
        await Shell.RefreshNoticesAsync();
    });
}

/// <summary>A restore an administrator ran for this person: who, why, how it went and its files.</summary>
public sealed class NoticeRow(BackupTrayNotice notice, Func<NoticeRow, Task> acknowledge)
{
    public BackupTrayNotice Notice { get; } = notice;
    public string By => (Notice.Operator ?? "An administrator") + " · " + ConsoleText.When(Notice.RequestedMs);
    public string Reason => Notice.Reason ?? string.Empty;
    public bool Unread => Notice.ReadMs is null;

    public ToneText State => Notice.State switch
    {
        "done" => new("Restored", Tone.Ok),
        "failed" => new("Failed", Tone.Error),
        "partial" => new("Partly restored", Tone.Warn),
        _ => new("In progress", Tone.Accent)
    };

    public IReadOnlyList<NoticeFileRow> Files { get; } = [.. (notice.Restores ?? []).OfType<BackupTrayRestore>()
        .Select(r => new NoticeFileRow(r))];

    public AsyncCommand AcknowledgeCommand => field ??= new(_ => acknowledge(this), _ => Unread);
}

/// <summary>One file of an administrator's restore.</summary>
public sealed class NoticeFileRow(BackupTrayRestore restore)
{
    public string Name => restore.FinalName ?? "A file";
    public string? Where => restore.TargetPath;
    public string? Detail => CrewRestoreRow.DetailOf(restore);
    public bool HasDetail => !string.IsNullOrEmpty(Detail) && Detail != Where;
}

/// <summary>A restore this person asked for, updated in place as it goes on.</summary>
public sealed class CrewRestoreRow(string restoreId, string? name) : ObservableObject
{
    private BackupTrayRestore? _restore;

    public string RestoreId { get; } = restoreId;
    public string Name => name ?? _restore?.FinalName ?? "A file";
    public ToneText StateText { get; private set; } = new("Asked");
    public string? Detail => _restore is null ? null : DetailOf(_restore);
    public bool Ended => _restore?.State is "done" or "failed";

    public void Update(BackupTrayRestore restore)
    {
        _restore = restore;
        StateText = restore.State switch
        {
            "queued" => new("Waiting"),
            "fetching" or "downloading" => new("Fetching", Tone.Accent),
            "writing" => new("Writing", Tone.Accent),
            "waiting_owner" => new("Waits for you to sign in", Tone.Warn),
            "done" => new("Restored", Tone.Ok),
            "failed" => new("Failed", Tone.Error),
            var other => new(other)
        };
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Where the file went, why it failed, or how far it is.</summary>
    public static string? DetailOf(BackupTrayRestore restore) => restore.State switch
    {
        "done" => restore.TargetPath + (restore.ConflictKept == true ? " (your changed file was kept as " + restore.ConflictName + ")" : string.Empty),
        "failed" => "The restore stopped (" + (restore.Error ?? "error") + ").",
        _ when restore.BytesTotal > 0 => ConsoleText.Size(restore.BytesDone) + " of " + ConsoleText.Size(restore.BytesTotal),
        _ => null
    };
}
