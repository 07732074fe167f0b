/*
 * Four System.Text.Json converters for DateTime, DateTimeOffset and their nullable forms. Each
 * reads a string token with TryParse under the invariant culture, treats text without a zone as
 * UTC, and throws JsonException when the text does not parse. Tokens that are not strings go to
 * the reader's own GetDateTime or GetDateTimeOffset. The nullable forms also read a JSON null or
 * an empty string as null and write null back. All four write the round-trip "o" format: the
 * DateTime forms convert to UTC first, and the DateTimeOffset forms keep their offset.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Helpers;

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
            // AssumeUniversal gives text without a zone Kind Utc and leaves its clock value alone.
            // AdjustToUniversal shifts text with an offset, so "10:00+02:00" comes back as 08:00
            // with Kind Utc.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                return parsed;

            throw new JsonException($"'{text}' is not a valid DateTime.");
        }

        return reader.GetDateTime();
    }

    /// <summary>
    /// ToUniversalTime shifts a value of Kind Local or Unspecified by the machine's offset. A Utc
    /// value, which is what Read returns, is written unchanged.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
}

/// Reads nullable DateTime values loosely: a JSON null or an empty string
/// becomes null, any other string goes through DateTime.TryParse and is read
/// as UTC. Writes as a round-trip ISO string in UTC.
///
/// A string that does not parse still throws a JsonException.
public sealed class PermissiveNullableDateTimeConverter : JsonConverter<DateTime?>
{
    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.String)
        {
            string text = reader.GetString();
            // An empty string is read as null rather than raising a parse error.
            if (string.IsNullOrEmpty(text))
                return null;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime conv))
                return conv;
            throw new JsonException("'" + text + "' is not a valid DateTime.");
        }

        return reader.GetDateTime();
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (value.HasValue)
        {
            writer.WriteStringValue(value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}

public sealed class PermissiveDateTimeOffsetConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            string text = reader.GetString();
            // Without AdjustToUniversal, text with an offset keeps it: "10:00+02:00" stays at
            // +02:00. Text without a zone gets offset zero.
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset conv))
                return conv;
            throw new JsonException("'" + text + "' is not a valid DateTimeOffset.");
        }
        return reader.GetDateTimeOffset();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
    {
        // The offset is written as it is, so a value read with +02:00 is written back with +02:00.
        writer.WriteStringValue(value.ToString("o", CultureInfo.InvariantCulture));
    }
}

public sealed class PermissiveNullableDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
{
    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;

        if (reader.TokenType == JsonTokenType.String)
        {
            string text = reader.GetString();
            if (string.IsNullOrEmpty(text))
                return null;
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset conv))
                return conv;
            throw new JsonException("'" + text + "' is not a valid DateTimeOffset.");
        }

        return reader.GetDateTimeOffset();
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value.HasValue)
            writer.WriteStringValue(value.Value.ToString("o", CultureInfo.InvariantCulture));
        else
            writer.WriteNullValue();
    }
}
