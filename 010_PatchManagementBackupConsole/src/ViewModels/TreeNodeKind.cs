namespace Patch.Management.BackupConsole.ViewModels;

// Tree node flavor for the restore tree.
public enum TreeNodeKind
{
    /// <summary>
    /// Top-level backed-up folders of the user.
    /// </summary>
    Root,    // Desktop, Documents
    Folder,
    /// <summary>
    /// Entry point into deleted files, restored by file id rather than revision.
    /// </summary>
    Deleted  // the deleted files view
}
