using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Guardian.Helpers;

/// <summary>
/// Cleans the vendor's wording before anything shows it. The server hands its log lines over
/// as-is, so the word is only ever taken out on display, never in the record.
/// </summary>
public static class VendorText
{
    /// <summary>
    /// The first branch removes the all-caps word with its trailing separators. The second removes
    /// the name when it is glued to a capitalised word, so "EsetUpdate" becomes "Update".
    /// </summary>
    private static readonly Regex VendorWord = new(@"\bESET\b[\s\-:]*|\b(?:ESET|Eset|eset)(?=[A-Z])", RegexOptions.CultureInvariant);
    /// <summary>
    /// This catches the word in any case when it stands alone.
    /// </summary>
    private static readonly Regex VendorWordAnyCase = new(@"\beset\b[\s\-:]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s{2,}", RegexOptions.CultureInvariant);
    /// <summary>
    /// Addresses are set aside first, so a name inside an address is not cut out.
    /// </summary>
    private static readonly Regex MailAddress = new(@"[^\s<>""'(),;:\[\]]+@[^\s<>""'(),;:\[\]]+", RegexOptions.CultureInvariant);
    private const char Hold = '\u0001';

    /// <summary>
    /// The vendor's name is taken out wherever it stands; what is left is readable again. E-mail
    /// addresses are set aside while the name is cut out of the rest of the line, and put back
    /// unchanged.
    /// </summary>
    public static string Strip(string text)
    {
        // Text without the word comes back exactly as given, with its spacing left as it is.
        if (!VendorWord.IsMatch(text) && !VendorWordAnyCase.IsMatch(text))
            return text;

        var addresses = new List<string>();
        var set = MailAddress.Replace(text, m =>
        {
            addresses.Add(m.Value);
            // Each placeholder is the address index between Hold characters, so the second address
            // becomes Hold 1 Hold.
            return $"{Hold}{addresses.Count - 1}{Hold}";
        });

        var stripped = VendorWordAnyCase.Replace(VendorWord.Replace(set, string.Empty), string.Empty);
        // This collapses the runs of whitespace the removal leaves behind.
        stripped = Spaces.Replace(stripped, " ").Trim();

        for (var i = 0; i < addresses.Count; i++)
            stripped = stripped.Replace($"{Hold}{i}{Hold}", addresses[i]);

        return stripped;
    }
}
