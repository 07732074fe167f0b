/*
 * Carries one disposable slot handle as a distinct injectable type.
 */
namespace Patch.Management.Server.Backup;

public sealed class BackupIngestSlot(System.IDisposable slot)
{
    public System.IDisposable Slot { get; } = slot;
}
