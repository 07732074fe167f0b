namespace Patch.Management.Core.Backup;

/// <summary>
/// The backup recovery code an operator records outside the site. Its canonical text is eight groups of
/// five Crockford base32 symbols (digits and capitals without I, L, O and U) joined by hyphens:
/// 200 bits, e.g. <c>7K2QW-M9XDR-…</c>.
/// </summary>
public static class RecoveryCode
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int Groups = 8;
    private const int GroupLength = 5;

    /// <summary>True only for the canonical text: right length, hyphens in place, alphabet symbols only.</summary>
    public static bool IsCanonical(string? code)
    {
        if (code is null || code.Length != Groups * (GroupLength + 1) - 1)
            return false;
        for (var i = 0; i < code.Length; i++)
        {
            var hyphen = i % (GroupLength + 1) == GroupLength;
            if (hyphen ? code[i] != '-' : Alphabet.IndexOf(code[i]) < 0)
                return false;
        }
        return true;
    }
}
