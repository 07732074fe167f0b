using System.Text.RegularExpressions;

namespace Guardian.Server.Service.Helpers;

/// <summary>Rewrites backup-failure texts that name the vendor of the backup engine.</summary>
public static class VendorText
{
    /// <summary>Matches the vendor's name as its own word, in any letter case.</summary>
    private static readonly Regex VendorWord = new(@"\bESET\b[\s\-:]*", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Runs of blanks the removal leaves behind.</summary>
    private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>True when the text names the vendor and therefore needs cleaning.</summary>
    public static bool Mentions(string? text) =>
        !string.IsNullOrEmpty(text) && VendorWord.IsMatch(text);

    /// <summary>
    /// Removes the vendor's name, keeping the rest of the text whole.
    /// A text that is the name and nothing else becomes null; a text that is left
    /// starts with a capital letter.
    /// </summary>
    public static string? Strip(string? text)
    {
        // Texts without the name are returned unchanged, even their spacing and case.
        if (string.IsNullOrEmpty(text) || !VendorWord.IsMatch(text))
        {
            return text;
        }

        // Separators that follow the name are removed with it; collapsing to one space repairs the
        // gap left in mid-text. "Backup ESET - failed" becomes "Backup failed".
        string cleaned = Spaces.Replace(VendorWord.Replace(text, string.Empty), " ").Trim();
        // cleaned[1..] is empty for a one-character result, so a single letter is just
        // upper-cased.
        return cleaned.Length == 0
            ? null
            : char.ToUpperInvariant(cleaned[0]) + cleaned[1..];
    }
}
