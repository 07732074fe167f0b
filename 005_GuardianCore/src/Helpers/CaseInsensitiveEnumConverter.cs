using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Helpers;

/// <summary>
/// Reads an enum from its number or from its name in any letter case ("imap", "IMAP", "3"), and
/// writes it as its number. A name the enum does not define throws a JsonException.
/// </summary>
public sealed class CaseInsensitiveEnumConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter)Activator.CreateInstance(typeof(EnumConverter<>).MakeGenericType(typeToConvert))!;

    private sealed class EnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                return (T)Enum.ToObject(typeof(T), reader.GetInt64());
            }

            if (reader.TokenType == JsonTokenType.String)
            {
                var text = reader.GetString()?.Trim();
                if (!string.IsNullOrEmpty(text) && Enum.TryParse<T>(text, ignoreCase: true, out var value))
                {
                    return value;
                }
                throw new JsonException($"'{text}' is not a value of {typeof(T).Name}.");
            }

            throw new JsonException($"Unexpected token {reader.TokenType} for {typeof(T).Name}.");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            => writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
    }
}
