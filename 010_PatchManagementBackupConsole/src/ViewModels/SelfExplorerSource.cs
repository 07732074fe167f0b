using Patch.Management.BackupConsole.Pipes;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Models;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The self build of the Explorer: the signed-in person's own backup, read and restored through the
/// backup commands of this PC's client service.
/// </summary>
public sealed class SelfExplorerSource(TrayClient tray, ConsoleContext context, Action<BackupTrayRestore, string> asked)
    : ExplorerSource
{
    /// <summary>The restore modes the device's policy allows, as the last status gave them.</summary>
    public IReadOnlyList<string> RestoreModes { get; set; } = [];

    public override bool IsOperator => false;
    public override string SourceText => "This PC";
    public override string AccountText => context.UserName;
    public override string RootsTitle => "Backed-up folders";
    public override string TreeFoot => "Your folders as the last backup saw them.";
    public override string CopyText => "Restore a copy";
    public override string CopyHint => "A copy is restored under a new name beside the file. Your file stays as it is.";
    public override string DeletedHint => "A deleted file comes back from its last backup, under its own name.";
    public override bool CanReplace => RestoreModes.Contains("replace");

    public override async Task<Fetched<List<ExplorerRoot>>> RootsAsync()
    {
        var fetched = await tray.SendAsync(TrayRequests.Roots());
        if (!fetched.Ok)
            return new(null, fetched.Error, fetched.Code);
        return new([.. fetched.Value!.Roots!
            .Where(r => !context.OwnFilesOnly || r.Kind != "fixed")
            .Select(r => new ExplorerRoot(r.RootId, r.DisplayName ?? r.RootId, r.Kind, r.State))]);
    }

    public override Task<Fetched<List<ExplorerEntry>>> ListAsync(ExplorerFolder folder)
        => PagesAsync(cursor => TrayRequests.List(folder.RootId, folder.EntryId, cursor), a => a.Entries,
            e => new ExplorerEntry(e.Name, e.Dir, e.EntryId, null, null, e.Size ?? 0, e.MtimeMs, null, string.Empty,
                e.State ?? string.Empty, 0));

    public override Task<Fetched<List<ExplorerVersion>>> VersionsAsync(ExplorerEntry file)
        => PagesAsync(cursor => TrayRequests.Versions(file.EntryId, cursor), a => a.Versions,
            v => new ExplorerVersion(v.RevisionId, v.Seq, v.Size, v.MtimeMs, v.CommittedMs, v.Location ?? string.Empty));

    public override Task<Fetched<List<ExplorerDeleted>>> DeletedAsync(string rootId)
        => PagesAsync(cursor => TrayRequests.Deleted(rootId, cursor), a => a.Deleted,
            d => new ExplorerDeleted(d.FileId, d.Path ?? string.Empty, d.DeletedMs, d.RevisionId, d.Size));

    public override async Task RestoreAsync(ExplorerEntry file, ExplorerVersion version, bool replace)
    {
        var answer = await tray.RequireAsync(TrayRequests.Restore(version.RevisionId, replace ? "replace" : "copy"));
        asked(answer.Restore!, file.Name);
    }

    public override async Task RestoreDeletedAsync(ExplorerDeleted item)
    {
        var answer = await tray.RequireAsync(TrayRequests.RestoreDeleted(item.FileId));
        asked(answer.Restore!, DeletedRow.NameOf(item.Path));
    }

    /// <summary>A whole list, page by page on the service's cursor, at most <see cref="ExplorerSource.MaxPages"/> pages.</summary>
    private async Task<Fetched<List<TItem>>> PagesAsync<TWire, TItem>(Func<string?, string?> line,
        Func<BackupTrayResponse, List<TWire>?> items, Func<TWire, TItem> map)
    {
        var list = new List<TItem>();
        string? cursor = null;
        for (var page = 0; page < MaxPages; page++)
        {
            var fetched = await tray.SendAsync(line(cursor));
            if (!fetched.Ok)
                return new(null, fetched.Error, fetched.Code);
            list.AddRange((items(fetched.Value!) ?? []).Select(map));
            if ((cursor = fetched.Value!.Next) is null)
                break;
        }
        return new(list);
    }
}
