/*
 * Turns a policy response body into an immutable document. Parse reads the root and its "policy"
 * object once. It hands them to the content, cache and assignment parsers, which share one
 * problems list, and fills the remaining fields through small typed accessors that yield null when
 * a property is missing or has the wrong kind. A blank, unparseable or non-object body gives null
 * instead of a partial document, while a malformed inner property only leaves its own field at the
 * default. InventoryPhaseOn works on raw phases JSON such as PhasesJson, without a parsed
 * document.
 */
namespace Patch.Management.Server.WindowsUpdate;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Patch.Management.Core.WindowsUpdate;

/// Reads the server-published policy JSON into the values the agent uses.
public sealed class WuPolicyDocument
{
    /// <summary>
    /// Applied after filtering and de-duplication, so up to 200 valid distinct entries are kept;
    /// any further ones are dropped without adding a problem.
    /// </summary>
    const int MaxListEntries = 200;
    /// <summary>
    /// Anchored to the whole string: "KB" alone and "KB50" match, "KB123456789" and "KB12A" do not.
    /// Input is upper-cased before matching, and the 100 ms timeout bounds each match.
    /// </summary>
    static readonly Regex KbPrefix = new("\\AKB[0-9]{0,8}\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public string? Etag { get; private init; }
    public DateTimeOffset? ServerTime { get; private init; }
    public bool GlobalDisabled { get; private init; }
    public string? SiteRef { get; private init; }
    public bool Enabled { get; private init; }
    public string? PhasesJson { get; private init; }
    public IReadOnlyList<string> HotfixWatch { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<WuEsuActivationId> EsuActivationIds { get; private init; } = Array.Empty<WuEsuActivationId>();
    public IReadOnlyList<string> OtOemList { get; private init; } = Array.Empty<string>();
    public WuCachePolicy Cache { get; private init; } = WuCachePolicy.Empty;
    public WuAssignmentPolicy Assignment { get; private init; } = WuAssignmentPolicy.Empty;
    public IReadOnlyList<WuPolicyRelease> Releases { get; private init; } = Array.Empty<WuPolicyRelease>();
    public IReadOnlyList<long> Withdrawn { get; private init; } = Array.Empty<long>();
    public IReadOnlyList<WuPolicyLine> Lines { get; private init; } = Array.Empty<WuPolicyLine>();
    /// Properties present but malformed: the policy is still used, the bad part is not.
    public IReadOnlyList<string> ContentProblems { get; private init; } = Array.Empty<string>();

    /// Null when the body is empty or not a readable JSON object.
    public static WuPolicyDocument? Parse(string? body) => Parse(body, WuContentHostPolicy.Default);

    /// The publish host list decides which content URLs count; without one the
    /// default list is used.
    public static WuPolicyDocument? Parse(string? body, WuContentHostPolicy hosts)
    {
        // Whitespace-only bodies count as empty and return null before any parsing.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A missing or non-object "policy" gives null here, so every field derived from it
            // falls back to its default.
            var policyProperty = Property(root, "policy", JsonValueKind.Object);
            var phases = policyProperty is { } p
                ? Property(p, "phases", JsonValueKind.Object) : null;
            // The top-level hotfix_watch array takes precedence; the policy's
            // hotfix_watch_prefixes is read only when the top-level one is missing or not an
            // array.
            var hotfix = Property(root, "hotfix_watch", JsonValueKind.Array)
                ?? (policyProperty is { } p2
                    ? Property(p2, "hotfix_watch_prefixes", JsonValueKind.Array) : null);

            // The content and assignment parsers append to this list directly, while the cache
            // parser's problems are copied in after it returns.
            var problems = new List<string>();
            // A null host policy still falls back to the default list.
            var releases = WuPolicyContentParser.Releases(root, hosts ?? WuContentHostPolicy.Default, problems);
            var cache = WuCachePolicy.Parse(policyProperty, phases);
            problems.AddRange(cache.Problems);
            var assignment = WuAssignmentPolicy.Parse(root, policyProperty, phases, problems);
            // Flags need a literal JSON true: a string "true" or a missing property reads as
            // false.
            return new WuPolicyDocument
            {
                Cache = cache,
                Assignment = assignment,
                Releases = releases,
                Withdrawn = WuPolicyContentParser.Withdrawn(root),
                Lines = WuPolicyContentParser.Lines(root),
                ContentProblems = problems,
                Etag = String(root, "policy_etag"),
                ServerTime = Time(root, "server_time"),
                GlobalDisabled = Bool(root, "global_disabled") == true,
                SiteRef = String(root, "site_ref"),
                Enabled = policyProperty is { } q && Bool(q, "enabled") == true,
                PhasesJson = phases is { } ph ? ph.GetRawText() : null,
                HotfixWatch = hotfix is { } h ? HotfixPrefixes(h) : Array.Empty<string>(),
                EsuActivationIds = policyProperty is { } q2 ? EsuIds(q2) : Array.Empty<WuEsuActivationId>(),
                OtOemList = policyProperty is { } q3 ? OemList(q3) : Array.Empty<string>(),
            };
        }
        catch (JsonException) { return null; }
    }

    /// True when the stored phases are unreadable or do not switch the
    /// inventory scan off. Only an explicit "inventory": false withholds it.
    public static bool InventoryPhaseOn(string? phasesJson)
    {
        // No stored phases keeps the inventory scan on. For example, {"inventory":false} returns
        // false, but {"inventory":"no"} returns true because Bool yields null for anything that is
        // not a boolean.
        if (string.IsNullOrWhiteSpace(phasesJson)) return true;
        try
        {
            using var doc = JsonDocument.Parse(phasesJson);
            return doc.RootElement.ValueKind != JsonValueKind.Object
                || Bool(doc.RootElement, "inventory") != false;
        }
        catch (JsonException) { return true; }
    }

    /// <summary>
    /// Non-string entries are skipped, and the rest are trimmed and upper-cased before matching, so
    /// " kb50 " becomes "KB50". Duplicates are removed only after this normalizing.
    /// </summary>
    static IReadOnlyList<string> HotfixPrefixes(JsonElement array)
        => array.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!.Trim().ToUpperInvariant())
            .Where(p => KbPrefix.IsMatch(p))
            .Distinct(StringComparer.Ordinal)
            .Take(MaxListEntries).ToArray();

    static IReadOnlyList<WuEsuActivationId> EsuIds(JsonElement policy)
    {
        var properties = Property(policy, "esu_activation_ids", JsonValueKind.Object);
        if (properties is null) return Array.Empty<WuEsuActivationId>();
        var ids = new List<WuEsuActivationId>();
        foreach (var property in properties.Value.EnumerateObject())
        {
            // Only names "y1" through "y9" are read; "y0", "y10" and "Y1" are skipped.
            if (property.Name.Length != 2 || property.Name[0] != 'y'
                || !int.TryParse(property.Name.AsSpan(1), out int year) || year is < 1 or > 9) continue;
            // A year may carry one value or an array of values.
            var values = property.Value.ValueKind == JsonValueKind.Array
                ? property.Value.EnumerateArray().ToArray() : new[] { property.Value };
            foreach (var value in values)
            {
                // Only the hyphenated 36-character GUID form is accepted, and it is stored
                // re-formatted in lower case.
                if (value.ValueKind != JsonValueKind.String
                    || !Guid.TryParseExact(value.GetString(), "D", out var id)) continue;
                ids.Add(new WuEsuActivationId { Year = year, Id = id.ToString("D") });
            }
        }
        // The cap counts ids across all years together, in property order.
        return ids.Take(MaxListEntries).ToArray();
    }

    static IReadOnlyList<string> OemList(JsonElement policy)
    {
        var array = Property(policy, "ot_oem_list", JsonValueKind.Array);
        if (array is null) return Array.Empty<string>();
        // Entries may be strings or objects, where "match" is preferred over "name". Names are
        // trimmed, kept only at 2 to 100 characters, and de-duplicated case-insensitively, keeping
        // the first spelling seen.
        return array.Value.EnumerateArray()
            .Select(e => e.ValueKind == JsonValueKind.Object
                ? String(e, "match") ?? String(e, "name")
                : e.ValueKind == JsonValueKind.String ? e.GetString() : null)
            .Where(s => s is not null)
            .Select(s => s!.Trim())
            .Where(s => s.Length is >= 2 and <= 100)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxListEntries).ToArray();
    }

    static JsonElement? Property(JsonElement element, string name, JsonValueKind kind)
        => element.TryGetProperty(name, out var value) && value.ValueKind == kind ? value : null;

    static string? String(JsonElement element, string name)
        => Property(element, name, JsonValueKind.String) is { } value ? value.GetString() : null;

    /// <summary>
    /// Returns null for a missing property or a non-boolean value, so callers can tell an explicit
    /// false from an absent one.
    /// </summary>
    static bool? Bool(JsonElement element, string name)
        => element.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;

    /// <summary>
    /// A missing or non-string value fails the parse and yields null. A time without an offset is
    /// taken as UTC, and the result is normalized to UTC, so 12:00+02:00 becomes 10:00 UTC.
    /// </summary>
    static DateTimeOffset? Time(JsonElement element, string name)
        => DateTimeOffset.TryParse(String(element, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var at) ? at.ToUniversalTime() : null;
}
