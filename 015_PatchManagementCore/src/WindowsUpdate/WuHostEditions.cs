namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The edition family of an <c>EditionID</c>: the unit the OS lines and their end of support are published for.</summary>
public static class WuHostEditions
{
    /// <summary>Longest prefix first: IoTEnterpriseS is not IoTEnterprise, EnterpriseS is not Enterprise.</summary>
    private static readonly (string Prefix, string Family)[] Families = new (string Prefix, string Family)[]
    {
        ("IoTEnterpriseS", "iot_enterprise_ltsc"),
        ("IoTEnterprise", "iot_enterprise"),
        ("EnterpriseS", "enterprise_ltsc"),
        ("Enterprise", "enterprise"),
        ("Education", "education"),
        ("ProfessionalEducation", "education"),
        ("ProfessionalWorkstation", "professional"),
        ("Professional", "professional"),
        ("ServerRdsh", "enterprise"),
        ("Server", "server"),
        ("Core", "home"),
    }.OrderByDescending(f => f.Prefix.Length).ToArray();

    /// <summary>
    /// "EnterpriseSN" gives "enterprise_ltsc", "CoreSingleLanguage" gives "home", "ServerDatacenter"
    /// gives "server". An edition outside the table is its own family (lower case); blank gives null.
    /// </summary>
    public static string? EditionFamily(string? editionId)
    {
        if (string.IsNullOrWhiteSpace(editionId)) return null;
        var edition = editionId.Trim();
        foreach (var (prefix, family) in Families)
        {
            if (edition.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return family;
        }
        return edition.ToLowerInvariant();
    }
}
