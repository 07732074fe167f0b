using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Helpers;

/// <summary>
/// Reads a string property whose wire value may be a JSON number, boolean or null and
/// renders it as text - some string fields arrive numerically when they hold a pure number.
/// Without this converter the plain <see cref="string"/> contract fails with "The JSON value
/// could not be converted to System.String".
/// </summary>
public sealed class LenientStringConverter : JsonConverter<string>
{
    /// <summary>
    /// Makes the serializer call Read for a JSON null as well, not only for values.
    /// </summary>
    public override bool HandleNull => true;

    /// <summary>
    /// Whole numbers keep their exact digits. Fractions and numbers too large for long go through
    /// double, so 1e20 reads as "1E+20". Objects and arrays throw.
    /// </summary>
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.String => reader.GetString()?.Trim(),
            JsonTokenType.Number => reader.TryGetInt64(out var whole) ? whole.ToString(CultureInfo.InvariantCulture) : reader.GetDouble().ToString(CultureInfo.InvariantCulture),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            _ => throw new JsonException($"Unexpected token {reader.TokenType} for a string value.")
        };

    /// <summary>
    /// Always writes a JSON string, so a value that arrived as a number goes back out as text.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value == null)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value);
    }
}
