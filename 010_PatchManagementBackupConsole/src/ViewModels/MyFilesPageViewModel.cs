using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The person's own backup: its state and facts from the last status, the actions the device's
/// policy leaves to the person (back up now, pause, leave out), and the Explorer of the files.
/// </summary>
public sealed class MyFilesPageViewModel : PageViewModel
{
    // The pauses offered, up to the longest the policy allows.
    private static readonly int[] Pauses = [15, 30, 60, 120, 240, 480, 1440];

    private readonly SelfExplorerSource _source;
    private BackupTrayStatus? _status;

    public MyFilesPageViewModel(ShellViewModel shell) : base(shell)
    {
        var tray = shell.Context.Tray!;
        _source = new SelfExplorerSource(tray, shell.Context, shell.Track);
        Explorer = new ExplorerViewModel(_source, shell.Context.Dialogs);
        SyncNowCommand = new AsyncCommand(_ => SendAsync(TrayRequests.SyncNow(),
            answer => answer.RunAtMs is { } at && at > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60_000
                ? "The backup starts at " + ConsoleText.When(at) + "." : "The backup starts now."), _ => ShowsBackUpNow);
        PauseCommand = new AsyncCommand(minutes => SendAsync(TrayRequests.Pause((int)minutes!),
            answer => "The backup is paused until " + ConsoleText.When(answer.PausedUntilMs ?? 0) + "."),
            minutes => ShowsPause && !IsPaused && minutes is int chosen && PauseChoices.Contains(chosen));
        ResumeCommand = new AsyncCommand(_ => SendAsync(TrayRequests.Resume(), _ => "The backup goes on."), _ => IsPaused);
        ExcludeCommand = new AsyncCommand(row => ExcludeAsync((EntryRow)row!), row => ShowsExclusions && row is EntryRow { Excluded: false });
        IncludeCommand = new AsyncCommand(row => RuleAsync(TrayRequests.Include(((EntryRow)row!).Entry.EntryId),
            ((EntryRow)row).Name + " is backed up again from the next backup."), row => ShowsExclusions && row is EntryRow { Excluded: true });
    }

    public ExplorerViewModel Explorer { get; }
    public AsyncCommand SyncNowCommand { get; }
    public AsyncCommand PauseCommand { get; }
    public AsyncCommand ResumeCommand { get; }
    public AsyncCommand ExcludeCommand { get; }
    public AsyncCommand IncludeCommand { get; }

    public ToneText State { get; private set; } = new(null);
    public string? BackedUpText { get; private set; }
    public string? WaitingText { get; private set; }
    public string? StorageText { get; private set; }
    public string? ThisPcText { get; private set; }
    public string? PauseText { get; private set; }
    public string? ControlsOffText { get; private set; }
    public bool ShowsUnlicensed => _status is { Licensed: false };
    public string LicenseText => "Your files are not backed up until it is. Ask your administrator.";
    public bool ShowsBackUpNow => _status?.Policy?.AllowUserBackupNow == true;
    public bool ShowsPause => PauseChoices.Count > 0;
    public bool IsPaused => _status?.PausedUntilMs is not null;
    public bool ShowsExclusions => _status?.Policy?.AllowUserExclusions == true;
    public IReadOnlyList<int> PauseChoices { get; private set; } = [];

    public override Task RefreshAsync() => Explorer.RefreshAsync();

    /// <summary>Shows a status the shell read.</summary>
    public void TakeStatus(BackupTrayStatus status)
    {
        _status = status;
        var policy = status.Policy;
        var max = policy?.AllowUserPauseMaxMin ?? 0;
        PauseChoices = max <= 0 ? [] : [.. Pauses.Where(m => m < max), max];
        _source.RestoreModes = policy?.RestoreModes ?? [];
        State = status.Running ? new("Backing up now", Tone.Accent) : status.State switch
        {
            "not_licensed" => new("Backup is not licensed", Tone.Error),
            "paused" => new("Backup is paused", Tone.Warn),
            "server_unreachable" => new("The PM server cannot be reached", Tone.Warn),
            "quota_exceeded" => new("Your backup space is full", Tone.Error),
            "idle" when status.PendingFiles > 0 => new("Files are waiting for the backup", Tone.Neutral),
            "idle" when status.LastSuccessMs is null => new("Not backed up yet", Tone.Neutral),
            "idle" => new("Your files are backed up", Tone.Ok),
            "no_policy" or "dormant" or "not_enrolled" => new("Backup is not set up on this PC yet", Tone.Neutral),
            _ => new("Backup has a problem on this PC", Tone.Error)
        };
        BackedUpText = status.LastSuccessMs is { } last ? "Last backup " + ConsoleText.When(last) : "No backup yet";
        WaitingText = status.PendingFiles > 0
            ? status.PendingFiles + " files waiting (" + ConsoleText.Size(status.PendingBytes) + ")" : null;
        StorageText = status.QuotaBytes is { } quota
            ? ConsoleText.Size(status.QuotaUsedBytes ?? 0) + " of " + ConsoleText.Size(quota) + " used" : null;
        ThisPcText = status.LockedFiles + status.UnreadableFiles > 0
            ? "On this PC: " + status.LockedFiles + " in use, " + status.UnreadableFiles + " cannot be read" : null;
        PauseText = status.PausedUntilMs is { } until
            ? "Paused until " + ConsoleText.When(until) + ". The backup goes on by itself then." : null;
        var off = new[]
        {
            policy?.AllowUserBackupNow == false ? "back up now" : null,
            policy is not null && max <= 0 ? "pause" : null,
            policy?.AllowUserExclusions == false ? "leaving files out" : null
        }.OfType<string>().ToList();
        ControlsOffText = off.Count > 0 ? "Turned off by your administrator: " + string.Join(", ", off) + "." : null;
        OnPropertyChanged(string.Empty);
        SyncNowCommand.NotifyCanExecuteChanged();
        PauseCommand.NotifyCanExecuteChanged();
        ResumeCommand.NotifyCanExecuteChanged();
        ExcludeCommand.NotifyCanExecuteChanged();
        IncludeCommand.NotifyCanExecuteChanged();
    }

    private Task ExcludeAsync(EntryRow row)
    {
        if (!Shell.Context.Dialogs.Confirm("Leave out of backup", row.Name + " is left out of the next backups. "
                + "Its versions backed up so far stay.", "Leave out"))
            return Task.CompletedTask;
        return RuleAsync(TrayRequests.Exclude(row.Entry.EntryId), row.Name + " is left out from the next backup.");
    }

    private Task RuleAsync(string? line, string said) => TryAsync(async () =>
    {
        await Shell.Context.Tray!.RequireAsync(line);
        Shell.Say(said, Tone.Ok);
        await Explorer.RefreshAsync();
    });

    private Task SendAsync(string? line, Func<BackupTrayResponse, string> said) => TryAsync(async () =>
    {
        var answer = await Shell.Context.Tray!.RequireAsync(line);
        Shell.Say(said(answer), Tone.Ok);
        await Shell.RefreshSharedAsync();
    });
}
