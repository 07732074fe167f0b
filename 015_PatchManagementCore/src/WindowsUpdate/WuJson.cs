using System.Globalization;
using System.Text.Json;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>Null-returning readers of JSON members: a malformed member costs only that member.</summary>
internal static class WuJson
{
    public static JsonElement? Get(JsonElement? element, string name, JsonValueKind kind) =>
        element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var value) && value.ValueKind == kind
            ? value : null;

    public static string? String(JsonElement? element, string name) => Get(element, name, JsonValueKind.String)?.GetString();

    public static long? Long(JsonElement? element, string name) =>
        Get(element, name, JsonValueKind.Number) is { } value && value.TryGetInt64(out var result) ? result : null;

    public static int? Int(JsonElement? element, string name, int min, int max) =>
        Long(element, name) is { } value && value >= min && value <= max ? (int)value : null;

    public static bool? Bool(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

    public static DateTimeOffset? Time(JsonElement? element, string name) =>
        DateTimeOffset.TryParse(String(element, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToUniversalTime() : null;

    public static DateOnly? Date(string? text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;

    /// <summary>The objects of an array member, at most <paramref name="max"/>.</summary>
    public static IEnumerable<JsonElement> Objects(JsonElement? element, string name, int max) =>
        Items(element, name).Where(e => e.ValueKind == JsonValueKind.Object).Take(max);

    /// <summary>The strings of an array member, at most <paramref name="max"/>.</summary>
    public static IReadOnlyList<string> Strings(JsonElement? element, string name, int max) =>
        [.. Items(element, name).Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).Take(max)];

    /// <summary>The items of an array member; none when the member is not an array.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement? element, string name) =>
        Get(element, name, JsonValueKind.Array) is { } array ? array.EnumerateArray() : [];
}
