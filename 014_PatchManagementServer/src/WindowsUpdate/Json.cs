using System.Globalization;
using System.Text.Json;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// Small helpers for the JSON status messages the Windows Update downloader prints. Every accessor
/// returns null rather than throwing, so a malformed line costs only that line.
/// </summary>
internal static class Json {
  /// <summary>The named JSON object's property, or null when the object, property or value kind is off.</summary>
  public static JsonElement? Property(JsonElement element, string name, JsonValueKind kind) =>
    element.ValueKind == JsonValueKind.Object
      && element.TryGetProperty(name, out var property)
      && property.ValueKind == kind
      ? property
      : null;

  /// <summary>The named JSON object's string property, or null when it is not present.</summary>
  public static string? String(JsonElement element, string name) => Property(element, name, JsonValueKind.String)?.GetString();

  /// <summary>The named JSON object's boolean property, or null when it is not present.</summary>
  public static bool? Bool(JsonElement element, string name) {
    // Property cannot serve here because a boolean has two value kinds, True and False, rather
    // than one, so the object and property checks are repeated inline.
    var property = element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : (JsonElement?)null;

    // Any other kind, including a string such as "true" or a JSON null, yields null instead of
    // throwing from GetBoolean.
    return property?.ValueKind is JsonValueKind.True or JsonValueKind.False ? property.Value.GetBoolean() : null;
  }

  /// <summary>The named JSON object's integer property, or null when it is not present.</summary>
  public static long? Long(JsonElement element, string name) =>
    Property(element, name, JsonValueKind.Number) is { } value && value.TryGetInt64(out var result) ? result : null;

  /// <summary>The named JSON object's numeric property, or null when it is not present.</summary>
  public static double? Double(JsonElement element, string name) =>
    Property(element, name, JsonValueKind.Number) is { } value && value.TryGetDouble(out var result) ? result : null;

  /// <summary>The named timestamp, read as UTC when it carries no offset, or null.</summary>
  public static DateTimeOffset? Time(JsonElement element, string name) =>
    DateTimeOffset.TryParse(String(element, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at.ToUniversalTime() : null;

  /// <summary>A "yyyy-MM-dd" date, or null when the text is not one.</summary>
  public static DateOnly? Date(string? text) =>
    DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;
}
