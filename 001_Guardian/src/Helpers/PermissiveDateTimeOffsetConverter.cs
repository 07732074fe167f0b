/*
 * System.Text.Json converters for DateTimeOffset and DateTimeOffset?. A string token is parsed
 * with the invariant culture, and a value with no offset is taken as UTC. Any other token is left
 * to the reader's own DateTimeOffset handling. Both converters write the round-trip "o" form with
 * the value's own offset.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Helpers;

/// <summary>
/// Same idea as <see cref="PermissiveDateTimeConverter"/> for <see cref="DateTimeOffset"/>:
/// accepts a missing trailing zone (read as UTC).
/// </summary>
public sealed class PermissiveDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString()!;
            // AssumeUniversal only fills in a missing offset, so "+02:00" in the text is kept as
            // +02:00; unlike the DateTime converter, nothing is shifted to UTC.
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed;

            // Text that does not parse fails the whole deserialisation rather than turning into a
            // default value.
            throw new JsonException($"'{text}' is not a valid DateTimeOffset.");
        }

        // Tokens other than strings are left to the reader's GetDateTimeOffset to accept or
        // reject.
        return reader.GetDateTimeOffset();
    }

    /// <summary>
    /// The value is written with the offset it carries, not converted to UTC.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("o", CultureInfo.InvariantCulture));
}

/// <summary>
/// The nullable counterpart of <see cref="PermissiveDateTimeOffsetConverter"/>, for the server's
/// optional dates.
/// </summary>
public sealed class PermissiveNullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            // An empty string also reads as no value, the same as a JSON null.
            if (string.IsNullOrEmpty(text))
                return null;

            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed;

            throw new JsonException($"'{text}' is not a valid DateTimeOffset.");
        }

        return reader.GetDateTimeOffset();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        // No value is written as a JSON null, so it reads back as null.
        if (value.HasValue)
            writer.WriteStringValue(value.Value.ToString("o", CultureInfo.InvariantCulture));
        else
            writer.WriteNullValue();
    }
}
