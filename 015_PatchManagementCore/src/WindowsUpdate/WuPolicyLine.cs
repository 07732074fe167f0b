namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// One OS line (e.g. Windows 11 24H2 x64): the builds that belong to it with their installation
/// types, edition families and ESU need (three lists by member index), its end-of-support dates,
/// and how its releases are serviced.
/// </summary>
public class WuPolicyLine
{
    public string Code { get; init; } = string.Empty;
    public string? Arch { get; init; }
    public IReadOnlyList<(int Build, IReadOnlyList<string> Types)> Members { get; init; } = [];
    public IReadOnlyList<IReadOnlyList<string>> MemberEditionFamilies { get; init; } = [];
    public IReadOnlyList<bool> MemberRequiresEsu { get; init; } = [];
    /// <summary>Builds the line's packages carry besides the member builds.</summary>
    public IReadOnlyList<int> PackageBuilds { get; init; } = [];
    public IReadOnlyList<WuPolicyLineEol> Eol { get; init; } = [];
    public string? Installer { get; init; }
    public bool SsuFirst { get; init; }
    public string? VerifyMethod { get; init; }
    public int? DismTimeoutMinutes { get; init; }
    public int? ServicingCapMinutes { get; init; }
    public long? RequiredFreeBytes { get; init; }
    public IReadOnlyList<WuExitCodeRule> ExitCodes { get; init; } = [];
}

/// <summary>The end of support of one build for one edition family, and the ends of its ESU years.</summary>
public sealed class WuPolicyLineEol
{
    public int Build { get; init; }
    public string EditionFamily { get; init; } = string.Empty;
    public DateOnly EolDate { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<DateOnly>> EsuYearEnds { get; init; } =
        new Dictionary<string, IReadOnlyList<DateOnly>>();
}

/// <summary>A line as the signed envelope carries it.</summary>
public sealed class WuEnvelopeLine : WuPolicyLine
{
    /// <summary>The member builds, each once.</summary>
    public IReadOnlyList<int> Builds => [.. Members.Select(m => m.Build).Distinct()];

    /// <summary>
    /// Null while the build is supported for the family; past its end of support only a member
    /// serviced under ESU stays supported, up to the last ESU year end of the family.
    /// </summary>
    public string? EndOfSupport(int index, int build, string? family, DateOnly today)
    {
        var eol = Eol.FirstOrDefault(e => e.Build == build && string.Equals(e.EditionFamily, family, StringComparison.OrdinalIgnoreCase));
        if (eol is null || today <= eol.EolDate) return null;
        var esu = index >= 0 && index < MemberRequiresEsu.Count && MemberRequiresEsu[index];
        return esu && family is not null && eol.EsuYearEnds.TryGetValue(family, out var ends) && ends.Count > 0 && today <= ends.Max()
            ? null
            : "end_of_support";
    }
}

/// <summary>How a host's facts matched the lines: no line, exactly one, or several.</summary>
public enum WuEnvelopeLineMatch
{
    None,
    Matched,
    Ambiguous,
}
