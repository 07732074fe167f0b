using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Helpers;

/// <summary>
/// Reads the date-time strings the service sends, with or without a zone: a value without one is
/// taken as UTC, and every value comes back adjusted to UTC. Writes the round-trip UTC form.
/// </summary>
public sealed class PermissiveDateTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString()!;
            // A value without a zone is taken as UTC, and one with an offset is converted. For
            // example, 10:00+02:00 comes back as 08:00 with Kind Utc.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed;

            throw new JsonException($"'{text}' is not a valid DateTime.");
        }

        return reader.GetDateTime();
    }

    /// <summary>
    /// Values read here are already UTC. An Unspecified value is treated as local by
    /// ToUniversalTime.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
}
