/*
 * Holds one restore request's revision, optional file, root, mode and requester details.
 */
namespace Patch.Management.Client.Backup.Restore
{
    /// <summary>
    /// Being a record, two tickets with equal fields compare equal; FileId may be null.
    /// </summary>
    public sealed record BackupRestoreTicket(
        long RevisionId,
        long? FileId,
        string RootId,
        string Mode,
        string RequesterSid,
        int SessionId,
        bool Administrator
    );
}
