using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Helpers;

/// <summary>
/// Reads any enum from its name in any letter case, from its number, or from a number written as a
/// string. Writes the number, as the default converter does.
/// </summary>
public sealed class CaseInsensitiveEnumConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(EnumConverter<>).MakeGenericType(typeToConvert))!;

    private sealed class EnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var number))
                return (T)Enum.ToObject(typeof(T), number);

            if (reader.TokenType == JsonTokenType.String
                && Enum.TryParse<T>(reader.GetString()?.Trim(), ignoreCase: true, out var value))
                return value;

            throw new JsonException($"The value cannot be read as {typeof(T).Name}.");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WriteNumberValue(Convert.ToInt64(value));
    }
}
