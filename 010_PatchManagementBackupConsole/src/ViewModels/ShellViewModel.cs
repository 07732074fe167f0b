using System.Collections.ObjectModel;
using System.Windows.Input;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>A page of the console.</summary>
public abstract class PageViewModel(ShellViewModel shell) : ObservableObject
{
    protected ShellViewModel Shell { get; } = shell;

    /// <summary>Reads the page's data again.</summary>
    public abstract Task RefreshAsync();

    /// <summary>Runs a command of the page; a refusal is said in the footer.</summary>
    protected async Task TryAsync(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (ConsoleRequestException ex)
        {
            Shell.Say(ex.Message, Tone.Error);
        }
    }
}

/// <summary>A notice across the window: what happened, and the button's text and command.</summary>
public sealed record Band(Tone Tone, string Lead, string Text, string? ActionText = null, ICommand? Action = null)
{
    public bool HasAction => Action is not null;
}

/// <summary>
/// The console's frame: its pages, the backup status of this PC that they share (read from the client
/// service on each tick), the person's restores and the administrator's restore notices, the bands and
/// the footer.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    private readonly MyFilesPageViewModel _files;
    private readonly RestoresPageViewModel _restores;
    private Band? _noticeBand;
    private int? _unreadSeen;
    private bool _statusFailed, _ticking;

    public ShellViewModel(ConsoleContext context, ConsoleMode mode, IConsolePreferences? preferences)
    {
        Context = context;
        _files = new MyFilesPageViewModel(this);
        _restores = new RestoresPageViewModel(this);
        CurrentPage = _files;
    }

    public ConsoleContext Context { get; }
    public PageViewModel? CurrentPage { get; private set; }
    public ObservableCollection<Band> Bands { get; } = [];
    public ObservableCollection<CrewRestoreRow> Restores { get; } = [];
    public IReadOnlyList<BackupTrayNotice> Notices { get; private set; } = [];

    /// <summary>The backup status of this PC for the signed-in person; null while backup is not active here.</summary>
    public BackupTrayStatus? CrewStatus { get; private set; }

    public string FootText { get; private set; } = string.Empty;
    public Tone FootTone { get; private set; }

    public async Task StartAsync()
    {
        await RefreshSharedAsync();
        if (CurrentPage is not null)
            await CurrentPage.RefreshAsync();
    }

    /// <summary>The timer's refresh; a tick while the last one still waits for the service is skipped.</summary>
    public async Task TickAsync()
    {
        if (_ticking)
            return;
        _ticking = true;
        try
        {
            await RefreshSharedAsync();
        }
        finally
        {
            _ticking = false;
        }
    }

    /// <summary>Shows the page "files" or "restores".</summary>
    public void NavigateTo(string page)
    {
        CurrentPage = page switch
        {
            "files" => _files,
            "restores" => _restores,
            _ => CurrentPage
        };
        OnPropertyChanged(nameof(CurrentPage));
    }

    /// <summary>The status, the restores still running and, when their count moved, the notices.</summary>
    public async Task RefreshSharedAsync()
    {
        if (Context.Tray is not { } tray)
            return;
        var fetched = await tray.SendAsync(TrayRequests.Status());
        CrewStatus = fetched.Value?.Status;
        OnPropertyChanged(nameof(CrewStatus));
        if (CrewStatus is null)
        {
            _statusFailed = true;
            Say(fetched.Error ?? ConsoleText.Refusal("backup_unavailable"),
                fetched.Code == "backup_unavailable" ? Tone.Neutral : Tone.Error);
            return;
        }
        if (_statusFailed)
        {
            _statusFailed = false;
            Say(string.Empty, Tone.Neutral);
        }
        if (CrewStatus.Restore is { } current)
            Track(current, null);
        foreach (var row in Restores.Where(r => !r.Ended).ToList())
        {
            var restore = await tray.SendAsync(TrayRequests.RestoreStatus(row.RestoreId));
            if (restore.Value?.Restore is { } now)
                Track(now, null);
        }
        if (CrewStatus.Licensed && CrewStatus.NoticesUnread != _unreadSeen)
            await RefreshNoticesAsync();
    }

    /// <summary>The administrator's restore notices for this person.</summary>
    public async Task RefreshNoticesAsync()
    {
        if (Context.Tray is not { } tray)
            return;
        var fetched = await tray.SendAsync(TrayRequests.Notices());
        if (!fetched.Ok)
        {
            Say(fetched.Error!, Tone.Error);
            return;
        }
        Notices = fetched.Value!.Notices ?? [];
        var unread = Notices.Count(n => n.ReadMs is null);
        if (unread > (_unreadSeen ?? 0))
            _noticeBand = Show(new Band(Tone.Info, "Restores by an administrator",
                unread == 1 ? "An administrator restored files for you. See Restores." : unread + " restores by an administrator are new. See Restores.",
                "OK"), _noticeBand);
        _unreadSeen = unread;
        _restores.Take(Notices);
        OnPropertyChanged(nameof(Notices));
    }

    /// <summary>Keeps a restore of this person in the list, and bands its end.</summary>
    public void Track(BackupTrayRestore restore, string? name)
    {
        var row = Restores.FirstOrDefault(r => r.RestoreId == restore.RestoreId);
        if (row is null)
            Restores.Insert(0, row = new CrewRestoreRow(restore.RestoreId, name));
        var ended = row.Ended;
        row.Update(restore);
        if (name is not null)
            Say("The restore of " + name + " is asked. It shows under Restores.", Tone.Ok);
        if (!ended && row.Ended)
            Show(restore.State == "done"
                ? new Band(Tone.Ok, "Restored", row.Name + (row.Detail is { Length: > 0 } where ? ": " + where : string.Empty), "OK")
                : new Band(Tone.Error, "Restore failed", row.Name + ": " + row.Detail, "OK"), null);
    }

    /// <summary>The footer line.</summary>
    public void Say(string text, Tone tone)
    {
        (FootText, FootTone) = (text, tone);
        OnPropertyChanged(nameof(FootText));
        OnPropertyChanged(nameof(FootTone));
    }

    private Band Show(Band band, Band? replaces)
    {
        if (replaces is not null)
            Bands.Remove(replaces);
        // The band's button puts it away.
        band = band with { Action = new AsyncCommand(_ => Task.FromResult(Bands.Remove(band))) };
        Bands.Add(band);
        return band;
    }
}
