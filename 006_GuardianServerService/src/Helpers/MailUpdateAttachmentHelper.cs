using Guardian.Core.Helpers;
using MimeKit;

namespace Guardian.Server.Service.Helpers;

/// <summary>Finds the update archives among a mail's attachments and where each is saved.</summary>
public static class MailUpdateAttachmentHelper
{
    /// <summary>The attachments, with those of attached (forwarded) mails in place of the mails.</summary>
    public static IEnumerable<MimeEntity> Flatten(IEnumerable<MimeEntity> attachments)
    {
        foreach (MimeEntity attachment in attachments)
        {
            if (attachment is MessagePart { Message: not null } attached)
            {
                foreach (MimeEntity inner in Flatten(attached.Message.Attachments))
                    yield return inner;
            }
            else
            {
                yield return attachment;
            }
        }
    }

    /// <summary>
    /// The path in <paramref name="folder"/> for an update archive (a .zip part, by its file name
    /// without any folder); false with the reason for anything else.
    /// </summary>
    public static bool TryGetTargetPath(MimeEntity attachment, string folder, out string path, out string reason)
    {
        path = string.Empty;
        string? name = (attachment as MimePart)?.FileName;
        name = name?[(name.LastIndexOfAny(['/', '\\']) + 1)..];
        if (string.IsNullOrWhiteSpace(name))
        {
            reason = "no file name";
            return false;
        }
        if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            reason = "not an update archive (.zip)";
            return false;
        }
        if (!ContainedPath.TryResolve(folder, name, out path))
        {
            reason = "not a file name";
            return false;
        }
        reason = string.Empty;
        return true;
    }
}
