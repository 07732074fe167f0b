using System.Buffers;
using System.IO.Pipes;
using System.Security;
using System.Security.Principal;
using Patch.Management.Core.Backup;

namespace Patch.Management.BackupConsole.Pipes;

// Two named pipes of the Backup module: the administrative console flow
// (Albetro.PatchManagement.ServerAdmin) and the HKU tray flow
// (Albetro.PatchManagement.ClientTray). They are kept apart by design. The
// transport sends a request and reads an answer. It shapes no data.

// Typed errors of the pipe transport. Nothing in this namespace writes UI.
public enum PipeFailure
{
    NotRunning,     // no pipe instance, wait failed, busy instance
    AccessDenied,   // the ACL refused this user
    UntrustedServer,// the pipe instance is not held by the expected service
    Timeout,        // the caller left before the answer
    BadAnswer       // the peer closed or sent an empty or over-sized message
}


/// <summary>
/// Carries a PipeFailure so callers pick the user text by kind and not by message; the message is
/// for logs.
/// </summary>
public sealed class PipeTransportException : Exception
{
    public PipeTransportException(PipeFailure failure, string message,
        Exception? inner = null) : base(message, inner)
    {
        Failure = failure;
    }


    public PipeFailure Failure { get; }
}


// User-English text of a failure. Two audiences.
public static class PipeFailureText
{
    // The administrator console: services names must appear.
    public static string Admin(PipeFailure failure)
    {
        // Every value outside the four named cases, BadAnswer included, falls to the last arm, so
        // a new failure kind shows as an invalid answer until it gets its own text.
        return failure switch
        {
            PipeFailure.NotRunning =>
                "The PM server service does not answer. Make sure that it runs.",
            PipeFailure.AccessDenied =>
                "The PM server refused this console. Open the server console "
                + "as an administrator.",
            PipeFailure.UntrustedServer =>
                "The admin pipe is not held by the PM server service. Nothing was sent.",
            PipeFailure.Timeout =>
                "The PM server service did not answer in time.",
            _ => "The answer of the PM server service is not valid."
        };
    }


    // The user tray.
    public static string Client(PipeFailure failure)
    {
        // Same mapping as Admin in the words of a user, with the client service named instead of
        // the server.
        return failure switch
        {
            PipeFailure.NotRunning => "The PM client service on this PC does not answer.",
            PipeFailure.AccessDenied => "The PM client service refused this request.",
            PipeFailure.UntrustedServer =>
                "The status pipe is not held by the PM client service. Nothing was sent.",
            PipeFailure.Timeout => "The PM client service did not answer in time.",
            _ => "The answer of the PM client service is not valid."
        };
    }
}


// Builder and checker of the tray command lines of the Backup module. Every
// line is checked against the shared contract BackupTrayContract; a line the
// contract rejects gives null.
public static class TrayRequests
{
    public static string Status()
    {
        return "BK_STATUS";
    }


    // Syncs the home library of the signed-in user on the service now.
    public static string SyncNow()
    {
        return "BK_SYNC_NOW";
    }


    public static string Roots()
    {
        return "BK_ROOTS";
    }


    public static string Notices()
    {
        return "BK_NOTICES";
    }


    public static string List(string rootId, long folderEntryId, string? cursor = null)
    {
        // Segments join with ':'; a rootId or cursor that holds ':' shifts the fields, and it is
        // the contract check that decides whether such a line gives null.
        return Checked("BK_LIST:" + rootId + ":" + Id(folderEntryId)
            + ":" + (cursor ?? "0"));
    }


    public static string Versions(long entryId, string? cursor = null)
    {
        return Checked("BK_VERSIONS:" + Id(entryId) + ":" + (cursor ?? "0"));
    }


    public static string Deleted(string rootId, string? cursor = null)
    {
        return Checked("BK_DELETED:" + rootId + ":" + (cursor ?? "0"));
    }


    public static string Restore(long revisionId, string mode)
    {
        // The mode is not checked here; only the contract decides which modes pass.
        return Checked("BK_RESTORE:" + Id(revisionId) + ":" + mode);
    }


    public static string RestoreDeleted(long fileId)
    {
        return Checked("BK_RESTORE_DELETED:" + Id(fileId));
    }


    public static string RestoreStatus(string restoreId)
    {
        return Checked("BK_RESTORE_STATUS:" + restoreId);
    }


    public static string NoticeAck(string noticeId)
    {
        return Checked("BK_NOTICE_ACK:" + noticeId);
    }


    public static string Pause(int minutes)
    {
        // Invariant culture keeps the digits and minus sign free of the user's locale, so the
        // contract sees one form.
        return Checked("BK_PAUSE:" + minutes.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
    }


    public static string Resume()
    {
        return "BK_RESUME";
    }


    public static string Exclude(long entryId)
    {
        return Checked("BK_EXCLUDE:" + Id(entryId));
    }


    public static string Include(long entryId)
    {
        return Checked("BK_INCLUDE:" + Id(entryId));
    }


    private static string Id(long id)
    {
        // Invariant culture for the same reason: -5 is always "-5", never a locale-specific sign.
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }


    /// <summary>
    /// Returns the line unchanged when the contract parses it, else null; callers must test for
    /// null before sending.
    /// </summary>
    private static string? Checked(string line)
    {
        var ok = BackupTrayContract.TryParse(line, out _);
        return ok ? line : null;
    }
}
