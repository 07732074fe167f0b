using Patch.Management.Core.Models;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>A file or folder in the mirrored tree.</summary>
public sealed record ExplorerEntry(string Name, bool Dir, long EntryId, long? FileId,
    long? RevisionId, long Size, long MtimeMs, long? CommittedMs, string Location,
    string State, long Files);

/// <summary>One version of a file.</summary>
public sealed record ExplorerVersion(long RevisionId, int Seq, long Size,
    long MtimeMs, long CommittedMs, string Location);

/// <summary>A file no longer on disk, restorable from its last backup.</summary>
public sealed record ExplorerDeleted(long FileId, string Path, long DeletedMs,
    long RevisionId, long Size);

/// <summary>
/// Where the Explorer gets its data, and how it answers — the one seam the
/// operator and self builds differ on.
/// </summary>
public abstract class ExplorerSource
{
    /// <summary>
    /// Protected so each derived source can share the same page limit; the base class itself never
    /// reads it.
    /// </summary>
    protected const int MaxPages = 20;

    /// <summary>
    /// True for the operator build and false for the self build, the two variants this class is
    /// split between.
    /// </summary>
    public abstract bool IsOperator { get; }
    /// <summary>The source line.</summary>
    public abstract string SourceText { get; }
    /// <summary>The account line under it.</summary>
    public abstract string AccountText { get; }
    public abstract string RootsTitle { get; }
    public abstract string TreeFoot { get; }
    public abstract string CopyText { get; }
    public abstract string CopyHint { get; }
    public abstract string DeletedHint { get; }
    /// <summary>
    /// Virtual rather than abstract, so a source that does not override it returns null.
    /// </summary>
    public virtual string CrumbPrefix { get; }
    public abstract bool CanReplace { get; }

    /// <summary>
    /// Each fetch comes back wrapped in Fetched rather than as a bare list.
    /// </summary>
    public abstract Task<Fetched<List<ExplorerRoot>>> RootsAsync();
    public abstract Task<Fetched<List<ExplorerEntry>>> ListAsync(ExplorerFolder folder);
    public abstract Task<Fetched<List<ExplorerVersion>>> VersionsAsync(ExplorerEntry file);
    /// <summary>
    /// Deleted files are listed per root, keyed by the root's id.
    /// </summary>
    public abstract Task<Fetched<List<ExplorerDeleted>>> DeletedAsync(string rootId);
    /// <summary>
    /// The replace flag is passed through even when CanReplace is false; the base class does not
    /// check it.
    /// </summary>
    public abstract Task RestoreAsync(ExplorerEntry file, ExplorerVersion version, bool replace);
    public abstract Task RestoreDeletedAsync(ExplorerDeleted item);

    /// <summary>The folder one level down from the parent, for the given entry.</summary>
    public static ExplorerFolder Child(ExplorerFolder parent, ExplorerEntry entry) => new(
        parent.RootId, entry.EntryId,
        string.IsNullOrEmpty(parent.Path) ? entry.Name : parent.Path + "\\" + entry.Name,
        entry.Name);
}
