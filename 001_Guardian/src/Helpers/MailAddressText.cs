using System.Net.Mail;

namespace Guardian.Helpers;

/// <summary>
/// The Advanced tab's mail address outlets (Sender, Copy to): these helpers carry the format
/// check and the warning text, so the window can mark a field while it is invalid.
/// </summary>
public static class MailAddressText
{
    /// <summary>
    /// True when the text is one mail address <see cref="MailAddress"/> accepts. Surrounding
    /// whitespace around the address is tolerated.
    /// </summary>
    public static bool IsValid(string? text) => !string.IsNullOrWhiteSpace(text) && MailAddress.TryCreate(text.Trim(), out _);

    /// <summary>
    /// The Sender outlet's problem line: an empty sender is a problem only when
    /// <paramref name="required"/>; a non-empty sender that is not a valid address names the
    /// offending value. Null when there is no problem.
    /// </summary>
    public static string? SenderProblem(string? sender, bool required)
    {
        // A whitespace-only sender counts as empty.
        if (string.IsNullOrWhiteSpace(sender))
            return required
                ? "Sender is empty. Fill in the mail address the client states are sent from."
                : null; // empty is permitted when not required
        // MailAddress also accepts a display-name form with the address in angle brackets. The
        // message quotes the trimmed value.
        return IsValid(sender) ? null : $"Sender \"{sender.Trim()}\" is not a valid mail address.";
    }

    /// <summary>The Copy to outlet's problem line; empty is never an error.</summary>
    public static string? CopyToProblem(string? copyTo) => string.IsNullOrWhiteSpace(copyTo) || IsValid(copyTo) ? null : $"Copy to \"{copyTo.Trim()}\" is not a valid mail address.";
}
