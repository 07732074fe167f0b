namespace Patch.Management.Core.Capabilities;

/// <summary>
/// Capability ids and their header form: a comma-separated list of ids such as
/// <c>wu-inventory-v1,backup-v1</c>, as the <c>AlbetroPmCapabilities</c> header carries it.
/// </summary>
public static class PmCapabilities
{
    public const string WuInventory = "wu-inventory-v1";
    public const string Backup = "backup-v1";

    /// <summary>The ids of a header value, trimmed, lower-case, without blanks or repeats, in order.</summary>
    public static IReadOnlyList<string> Parse(string? header)
    {
        var ids = new List<string>();
        if (string.IsNullOrWhiteSpace(header)) return ids;
        foreach (var part in header.Split(','))
        {
            var id = part.Trim().ToLowerInvariant();
            if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
        }
        return ids;
    }

    /// <summary>The header value of <paramref name="ids"/>.</summary>
    public static string Format(IEnumerable<string> ids) => string.Join(",", ids);
}
