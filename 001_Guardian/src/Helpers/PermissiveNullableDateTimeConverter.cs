/*
 * Reads and writes DateTime? over JSON. A null token or an empty string gives null. Any other
 * string is parsed with the invariant culture: it is read as UTC when it has no zone and shifted
 * to UTC when it has one.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Helpers;

/// <summary>
/// The nullable counterpart of <see cref="PermissiveDateTimeConverter"/> &#8212; the same wire
/// shapes, with an empty value reading as null for the server's undated timestamps.
/// </summary>
public sealed class PermissiveNullableDateTimeConverter : JsonConverter<DateTime?>
{
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            if (string.IsNullOrEmpty(text))
                return null;

            // For example, 12:00+02:00 comes back as 10:00 with Kind Utc.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed;

            throw new JsonException($"'{text}' is not a valid DateTime.");
        }

        return reader.GetDateTime();
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        // ToUniversalTime treats an Unspecified value as local time, so only values that are
        // already Utc are written unchanged; the text ends in "Z".
        if (value.HasValue)
            writer.WriteStringValue(value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        else
            writer.WriteNullValue();
    }
}
