/*
 * Result returned by IWuHostInventoryRepository.UpsertAsync: Stored, Stale or Full.
 */
namespace Patch.Management.EFCore.WindowsUpdate
{
    public enum WuUpsertOutcome
    {
        Stored,
        Stale,
        Full
    }
}
