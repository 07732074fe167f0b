using System.Collections.ObjectModel;
using Patch.Management.BackupConsole.States;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// The Explorer: the backed-up folders as a tree, the open folder's files and folders (or a root's
/// deleted files), and the versions of the selected file with their restores.
/// </summary>
public sealed class ExplorerViewModel : ObservableObject
{
    private readonly IConsoleDialogs _dialogs;
    private readonly Dictionary<string, TreeNode> _nodes = [];
    private readonly Dictionary<string, List<ExplorerEntry>> _subfolders = [];
    private List<ExplorerRoot> _roots = [];
    // The open folder and the folders above it, from its root's top level down.
    private List<ExplorerFolder> _path = [];
    // The root whose deleted files are shown instead of the open folder.
    private string? _deletedRoot;
    private EntryRow? _file;
    private VersionRow? _version;
    private int _viewTurn, _fileTurn;

    public ExplorerViewModel(ExplorerSource source, IConsoleDialogs dialogs)
    {
        Source = source;
        _dialogs = dialogs;
        UpCommand = new AsyncCommand(_ => OpenAsync(_path.Take(_path.Count - 1).ToList()),
            _ => _path.Count > 1 && _deletedRoot is null);
        CopyCommand = new AsyncCommand(_ => RestoreAsync(false), _ => HasFile && _version is not null);
        ReplaceCommand = new AsyncCommand(_ => RestoreAsync(true), _ => HasFile && _version is not null && Source.CanReplace);
    }

    public ExplorerSource Source { get; }
    public ObservableCollection<TreeNode> Tree { get; } = [];
    public ObservableCollection<EntryRow> Entries { get; } = [];
    public ObservableCollection<DeletedRow> Deleted { get; } = [];
    public ObservableCollection<VersionRow> Versions { get; } = [];
    public AsyncCommand UpCommand { get; }
    public AsyncCommand CopyCommand { get; }
    public AsyncCommand ReplaceCommand { get; }

    public bool IsBusy { get; private set; }
    public string? Error { get; private set; }
    public bool HasError => Error is not null;
    public bool ShowsEntries => _deletedRoot is null;
    public bool ShowsDeleted => _deletedRoot is not null;
    public bool ShowsReplace => Source.CanReplace;

    public string Crumb => Source.CrumbPrefix + string.Join(" › ", _path.Select(f => f.Name))
        + (ShowsDeleted ? " › Deleted files" : string.Empty);

    public string ItemsText => ShowsDeleted ? Count(Deleted.Count, "deleted file") : Count(Entries.Count, "item");

    public bool HasFile => _file is not null;
    public string? FileName => _file?.Name;
    public string? FileSize => _file?.Size;
    public bool CloudOnly => _version?.Version.Location == "cloud";
    public bool ChangedSinceBackup => _file?.Entry.State is "pending" or "changing" && Versions.Count > 0;
    public bool NotBackedUp => HasFile && Versions.Count == 0 && !IsBusy;
    public string FootHint => Source.CopyHint;

    public TreeNode? SelectedNode
    {
        get => Tree.FirstOrDefault(node => node.IsSelected);
        set
        {
            if (value is null || value.IsSelected)
                return;
            _ = value.Kind == TreeNodeKind.Deleted ? OpenDeletedAsync(value.Chain) : OpenAsync(value.Chain);
        }
    }

    public EntryRow? SelectedEntry
    {
        get => _file;
        set
        {
            if (value is { IsDir: true })
                _ = OpenAsync([.. _path, ExplorerSource.Child(_path[_path.Count - 1], value.Entry)]);
            else if (value is not null && !ReferenceEquals(value, _file))
                _ = OpenFileAsync(value);
        }
    }

    public VersionRow? SelectedVersion
    {
        get => _version;
        set
        {
            _version = value;
            foreach (var row in Versions)
                row.IsSelected = ReferenceEquals(row, value);
            Changed();
        }
    }

    /// <summary>Reads the roots again, then the folder or deleted files on show (the first root's top at first).</summary>
    public async Task RefreshAsync()
    {
        var turn = Begin(ref _viewTurn);
        var roots = await Source.RootsAsync();
        if (turn != _viewTurn)
            return;
        if (!roots.Ok)
        {
            _roots = [];
            _path = [];
            Entries.Clear();
            Deleted.Clear();
            End(roots.Error);
            return;
        }
        _roots = roots.Value!;
        var open = _path.Count > 0 && _roots.Any(r => r.RootId == _path[0].RootId)
            ? _path
            : _roots.Select(r => new List<ExplorerFolder> { Top(r) }).FirstOrDefault() ?? [];
        if (open.Count == 0)
            End(null);
        else if (_deletedRoot is not null)
            await OpenDeletedAsync(open.Take(1).ToList());
        else
            await OpenAsync(open);
    }

    private async Task OpenAsync(List<ExplorerFolder> path)
    {
        var turn = Begin(ref _viewTurn);
        var folder = path[path.Count - 1];
        var listed = await Source.ListAsync(folder);
        if (turn != _viewTurn)
            return;
        (_path, _deletedRoot) = (path, null);
        ClearFile();
        Deleted.Clear();
        Fill(Entries, listed.Value?.OrderBy(e => !e.Dir).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Select(e => new EntryRow(e)));
        if (listed.Ok)
            _subfolders[Key(folder)] = listed.Value!.Where(e => e.Dir).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        End(listed.Error);
    }

    private async Task OpenDeletedAsync(List<ExplorerFolder> path)
    {
        var turn = Begin(ref _viewTurn);
        var rootId = path[0].RootId;
        var listed = await Source.DeletedAsync(rootId);
        if (turn != _viewTurn)
            return;
        (_path, _deletedRoot) = (path, rootId);
        ClearFile();
        Entries.Clear();
        Fill(Deleted, listed.Value?.OrderByDescending(d => d.DeletedMs).Select(d => new DeletedRow(d, RestoreDeletedAsync)));
        End(listed.Error);
    }

    private async Task OpenFileAsync(EntryRow file)
    {
        var turn = Begin(ref _fileTurn);
        ClearFile();
        _file = file;
        var versions = await Source.VersionsAsync(file.Entry);
        if (turn != _fileTurn || !ReferenceEquals(file, _file))
            return;
        var ordered = (versions.Value ?? []).OrderByDescending(v => v.Seq).ToList();
        Fill(Versions, ordered.Select((v, i) => new VersionRow(v, i == 0)));
        _version = Versions.FirstOrDefault();
        if (_version is not null)
            _version.IsSelected = true;
        End(versions.Ok || versions.Code == "not_found" ? null : versions.Error);
    }

    private async Task RestoreAsync(bool replace)
    {
        var (file, version) = (_file!, _version!);
        if (replace && !_dialogs.Confirm("Replace " + file.Name,
                "The file on " + (Source.IsOperator ? Source.SourceText : "this PC") + " is replaced by " + version.Title.ToLowerInvariant() + " of " + version.Sub
                + ". Changes made after it are lost.", "Replace", danger: true))
            return;
        await TryAsync(() => Source.RestoreAsync(file.Entry, version.Version, replace));
    }

    private Task RestoreDeletedAsync(ExplorerDeleted item) => TryAsync(() => Source.RestoreDeletedAsync(item));

    private async Task TryAsync(Func<Task> work)
    {
        try
        {
            Error = null;
            await work();
        }
        catch (ConsoleRequestException ex)
        {
            Error = ex.Message;
        }
        Changed();
    }

    private int Begin(ref int turn)
    {
        IsBusy = true;
        Changed();
        return ++turn;
    }

    private void End(string? error)
    {
        IsBusy = false;
        Error = error;
        BuildTree();
        Changed();
    }

    private void ClearFile()
    {
        (_file, _version) = (null, null);
        Versions.Clear();
    }

    private void Changed()
    {
        OnPropertyChanged(string.Empty);
        UpCommand.NotifyCanExecuteChanged();
        CopyCommand.NotifyCanExecuteChanged();
        ReplaceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Every root; the roots and folders on the open path unfold to their subfolders, and an open root shows its deleted files.</summary>
    private void BuildTree()
    {
        var nodes = new List<TreeNode>();
        void Add(List<ExplorerFolder> chain, TreeNodeKind kind)
        {
            var folder = chain[chain.Count - 1];
            var open = _path.Count >= chain.Count && Key(_path[chain.Count - 1]) == Key(folder);
            var node = Node(Key(folder), kind, chain, folder.Name);
            node.Chevron = open ? "▾" : "▸";
            node.IsSelected = open && _deletedRoot is null && _path.Count == chain.Count;
            nodes.Add(node);
            if (!open)
                return;
            if (_subfolders.TryGetValue(Key(folder), out var subfolders))
                foreach (var sub in subfolders)
                    Add([.. chain, ExplorerSource.Child(folder, sub)], TreeNodeKind.Folder);
            if (kind == TreeNodeKind.Root)
            {
                var deleted = Node("deleted:" + folder.RootId, TreeNodeKind.Deleted, chain, "Deleted files");
                (deleted.Depth, deleted.IsSelected) = (1, _deletedRoot == folder.RootId);
                nodes.Add(deleted);
            }
        }
        foreach (var root in _roots)
            Add([Top(root)], TreeNodeKind.Root);
        if (!Tree.SequenceEqual(nodes))
            Fill(Tree, nodes);
    }

    private TreeNode Node(string key, TreeNodeKind kind, List<ExplorerFolder> chain, string name)
    {
        if (!_nodes.TryGetValue(key, out var node))
            _nodes[key] = node = new TreeNode(kind, name);
        (node.Chain, node.Depth, node.Name) = (chain, chain.Count - 1, name);
        return node;
    }

    private static ExplorerFolder Top(ExplorerRoot root) => new(root.RootId, 0, string.Empty, root.Name);

    private static string Key(ExplorerFolder folder) => folder.RootId + ":" + folder.EntryId;

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T>? rows)
    {
        target.Clear();
        foreach (var row in rows ?? [])
            target.Add(row);
    }

    private static string Count(int count, string noun) => count + " " + noun + (count == 1 ? string.Empty : "s");
}

/// <summary>One line of the folder tree.</summary>
public sealed class TreeNode(TreeNodeKind kind, string name) : ObservableObject
{
    private bool _selected;
    private string _chevron = string.Empty;

    public TreeNodeKind Kind { get; } = kind;
    public string Name { get; internal set; } = name;
    public int Depth { get; internal set; }

    /// <summary>The folder and those above it; for the deleted files, the root's top.</summary>
    public List<ExplorerFolder> Chain { get; internal set; } = [];

    public string Chevron
    {
        get => _chevron;
        internal set => SetProperty(ref _chevron, value);
    }

    public bool IsSelected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public override string ToString() => Name;
}

/// <summary>A file or folder of the open folder.</summary>
public sealed class EntryRow(ExplorerEntry entry)
{
    public ExplorerEntry Entry { get; } = entry;
    public string Name => Entry.Name;
    public bool IsDir => Entry.Dir;
    public bool IsFile => !Entry.Dir;
    public string Size => Entry.Dir ? (Entry.Files > 0 ? Entry.Files + " files" : string.Empty) : ConsoleText.Size(Entry.Size);
    public string Modified => Entry.MtimeMs > 0 ? ConsoleText.When(Entry.MtimeMs) : string.Empty;
    public bool Excluded => Entry.State == "excluded";
    public bool NeedsLook => Entry.State is "locked" or "unreadable" or "hard_linked" or "failed";

    public ToneText State => Entry.State switch
    {
        "synced" => new("Backed up", Tone.Ok),
        "pending" or "changing" => new("Waiting for the backup"),
        "locked" => new("In use, not backed up", Tone.Warn),
        "unreadable" or "hard_linked" => new("Cannot be read", Tone.Error),
        "failed" => new("Backup failed", Tone.Error),
        "excluded" => new("Left out"),
        "dir" or "" => new(string.Empty),
        var other => new(other)
    };
}

/// <summary>One version of the selected file.</summary>
public sealed class VersionRow(ExplorerVersion version, bool latest) : ObservableObject
{
    private bool _selected;

    public ExplorerVersion Version { get; } = version;
    public string Title => "Version " + Version.Seq + (latest ? " (latest)" : string.Empty);
    public string Location => Version.Location == "cloud" ? "Cloud copy" : "PM server";
    public string Sub => ConsoleText.When(Version.CommittedMs) + " · " + ConsoleText.Size(Version.Size);

    public bool IsSelected
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }
}

/// <summary>A file deleted from this PC, restorable from its last backup.</summary>
public sealed class DeletedRow(ExplorerDeleted item, Func<ExplorerDeleted, Task> restore)
{
    public ExplorerDeleted Item { get; } = item;
    public string Name => NameOf(Item.Path);
    public string Folder => Item.Path.Length > Name.Length ? Item.Path.Substring(0, Item.Path.Length - Name.Length - 1) : string.Empty;
    public string DeletedText => ConsoleText.When(Item.DeletedMs);
    public string Size => ConsoleText.Size(Item.Size);
    public AsyncCommand RestoreCommand { get; } = new(_ => restore(item));

    /// <summary>The last segment of a path the service gives (backslashes, as on Windows).</summary>
    public static string NameOf(string path) => path.Substring(path.LastIndexOfAny(['\\', '/']) + 1);
}
