namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// What the pending file renames hold: <see cref="Agent"/> when the agent's own staged files are
/// among them, <see cref="Other"/> when anything else is.
/// </summary>
public sealed record WuRenameScan(bool Agent, bool Other);
