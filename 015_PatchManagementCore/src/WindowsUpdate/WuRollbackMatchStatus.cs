namespace Patch.Management.Core.WindowsUpdate;

/// <summary>How the search for the rollup to remove ended: exactly one, none, or more than one.</summary>
public enum WuRollbackMatchStatus
{
    NotFound,
    Matched,
    Ambiguous,
}
