using Patch.Management.Core.Backup;

namespace Patch.Management.Core.Tray;

/// <summary>A notice about a restore an operator ran, as the tray's balloon and flyout show it.</summary>
public sealed class BackupNoticeToast
{
    public string Title { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;

    public static BackupNoticeToast From(BackupTrayNotice notice)
    {
        var files = notice.Restores?.Count(r => r is not null) ?? 0;
        var by = string.IsNullOrEmpty(notice.Operator) ? "your IT administrator" : notice.Operator;
        var text = notice.State switch
        {
            "done" => (files == 1 ? "1 file was" : files + " files were") + " restored by " + by + ".",
            "partial" => "Some files restored by " + by + " could not be written.",
            "failed" => "The files " + by + " restored could not be written.",
            "waiting_owner" => "Files restored by " + by + " are written when you sign in.",
            _ => "Files restored by " + by + ": " + (notice.State ?? "queued").Replace('_', ' ') + "."
        };
        return new BackupNoticeToast
        {
            Title = notice.State is "failed" or "partial" ? "Restore not complete" : "Files restored",
            Text = string.IsNullOrEmpty(notice.Reason) ? text : text + " Reason: " + notice.Reason
        };
    }
}

/// <summary>
/// When the tray asks the service for the backup notices (BK_NOTICES), and which it has shown: each
/// notice once per outcome.
/// </summary>
public sealed class BackupNoticeToasts
{
    /// <summary>While the unread count stays the same, the notices are fetched again at most this often.</summary>
    public const long RefetchMs = 60000;

    readonly HashSet<string> _shown = new(StringComparer.Ordinal);
    int _unread;
    long? _fetchedMs;

    /// <summary>
    /// True when the status counts unread notices and they were not fetched for that count within
    /// <see cref="RefetchMs"/>. An elevated tray shows no notices (they belong to the signed-in user).
    /// </summary>
    public bool ShouldFetch(BackupTrayStatus? status, bool elevated, long nowMs)
    {
        if (elevated || status is not { NoticesUnread: > 0 })
        {
            _unread = 0;
            return false;
        }
        if (status.NoticesUnread == _unread && _fetchedMs is { } at && nowMs - at < RefetchMs) return false;
        _unread = status.NoticesUnread;
        _fetchedMs = nowMs;
        return true;
    }

    /// <summary>The newest unread notice not yet shown with its current outcome; null when none.</summary>
    public BackupNoticeToast? Next(List<BackupTrayNotice>? notices)
    {
        if (notices is null) return null;
        foreach (var notice in notices.Where(n => n is { ReadMs: null }).OrderByDescending(n => n.UpdatedMs))
        {
            if (_shown.Add(notice.NoticeId + "|" + notice.State + "|" + notice.UpdatedMs))
                return BackupNoticeToast.From(notice);
        }
        return null;
    }
}
