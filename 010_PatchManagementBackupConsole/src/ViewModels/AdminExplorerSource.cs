using System.Security.Cryptography;
using System.Text;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Models;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The operator build of the Explorer: one device's backup as the PM server holds it, read over the admin
/// pipe; a restore is sent to the device (<c>operator_restore</c>) with the administrator's reason, and the
/// device runs it at its next contact.
/// </summary>
public sealed class AdminExplorerSource(AdminClient admin, DeviceRow device, IConsoleDialogs dialogs, Action<string> said)
    : ExplorerSource
{
    public override bool IsOperator => true;
    public override string SourceText => device.Name;
    public override string AccountText => device.Id;
    public override string RootsTitle => "Backed-up folders";
    public override string TreeFoot => "The device's folders as its last backup left them on the PM server.";
    public override string CopyText => "Restore a copy";
    public override string CopyHint => "The device restores a copy under a new name beside the file. The file on the device stays as it is.";
    public override string DeletedHint => "A deleted file comes back on the device from its last backup, under its own name.";
    public override string CrumbPrefix => device.Name + " › ";

    /// <summary>The server takes a replace as well as a copy for an operator restore.</summary>
    public override bool CanReplace => true;

    public override Task<Fetched<List<ExplorerRoot>>> RootsAsync()
        => PagesAsync(_ => AdminRequests.DeviceRoots(device.Id), a => (a.Roots, (string?)null),
            r => new ExplorerRoot(r.RootId, (r.DisplayName ?? r.RootId) + (r.OwnerName is { } owner ? " (" + owner + ")" : string.Empty),
                r.Kind, null));

    /// <summary>The folder's files and subfolders, from the root's files (each path below the root, joined by <c>\</c>).</summary>
    public override async Task<Fetched<List<ExplorerEntry>>> ListAsync(ExplorerFolder folder)
    {
        var files = await PagesAsync(after => AdminRequests.DeviceFiles(device.Id, folder.RootId, long.Parse(after ?? "0")),
            a => (a.Files, a.NextAfter?.ToString()), f => f);
        if (!files.Ok)
            return new(null, files.Error, files.Code);
        var prefix = folder.Path.Length == 0 ? string.Empty : folder.Path + "\\";
        var inside = files.Value!.Where(f => f.Path!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(f => (Below: f.Path!.Substring(prefix.Length), File: f)).ToList();
        var folders = inside.Where(x => x.Below.Contains('\\'))
            .GroupBy(x => x.Below.Substring(0, x.Below.IndexOf('\\')), StringComparer.OrdinalIgnoreCase)
            .Select(g => new ExplorerEntry(g.Key, true, FolderId(prefix + g.Key), null, null, 0, 0, null, string.Empty, "dir", g.Count()));
        return new([.. folders, .. inside.Where(x => !x.Below.Contains('\\')).Select(x => new ExplorerEntry(x.Below, false,
            x.File.FileId, x.File.FileId, null, x.File.Size, x.File.MtimeMs, null, string.Empty, "synced", 0))]);
    }

    public override Task<Fetched<List<ExplorerVersion>>> VersionsAsync(ExplorerEntry file)
        => PagesAsync(cursor => AdminRequests.FileRevisions(device.Id, file.FileId ?? file.EntryId, cursor), a => (a.Revisions, a.Next),
            v => new ExplorerVersion(v.RevisionId, v.Seq, v.Size, v.MtimeMs, v.CommittedMs, v.Location ?? string.Empty));

    public override Task<Fetched<List<ExplorerDeleted>>> DeletedAsync(string rootId)
        => PagesAsync(cursor => AdminRequests.DeletedFiles(device.Id, rootId, cursor), a => (a.Deleted, a.Next),
            d => new ExplorerDeleted(d.FileId, d.Path ?? string.Empty, d.DeletedMs, d.RevisionId, d.Size));

    public override Task RestoreAsync(ExplorerEntry file, ExplorerVersion version, bool replace)
        => SendAsync(file.Name, version.RevisionId, replace);

    public override Task RestoreDeletedAsync(ExplorerDeleted item)
        => SendAsync(DeletedRow.NameOf(item.Path), item.RevisionId, false);

    /// <summary>Asks the reason, then sends the restore; a cancelled reason sends nothing.</summary>
    private async Task SendAsync(string name, long revisionId, bool replace)
    {
        var reason = dialogs.AskReason((replace ? "Replace " : "Restore ") + name + " on " + device.Name,
            "The device restores the file at its next contact and tells its user why.", replace ? "Replace" : "Restore",
            required: true, danger: replace);
        if (reason is null)
            return;
        await admin.RequireAsync(AdminRequests.OperatorRestore(device.Id, replace, [revisionId], reason));
        said("The restore of " + name + " is sent to " + device.Name + ". The device runs it at its next contact.");
    }

    /// <summary>A whole list, page by page on the server's cursor, at most <see cref="ExplorerSource.MaxPages"/> pages.</summary>
    private async Task<Fetched<List<TItem>>> PagesAsync<TWire, TItem>(Func<string?, AdminRequest> request,
        Func<BackupAdminResponse, (List<TWire>? Items, string? Next)> page, Func<TWire, TItem> map)
    {
        var list = new List<TItem>();
        string? cursor = null;
        for (var turn = 0; turn < MaxPages; turn++)
        {
            var fetched = await admin.SendAsync(request(cursor));
            if (!fetched.Ok)
                return new(null, fetched.Error, fetched.Code);
            var (items, next) = page(fetched.Value!);
            list.AddRange((items ?? []).Select(map));
            if ((cursor = next) is null)
                break;
        }
        return new(list);
    }

    /// <summary>A folder has no id in the store: one is made of its path, the same on every read.</summary>
    private static long FolderId(string path)
        => BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(BackupPathRules.KeyForm(path))), 0);
}
