using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Core.Helpers
{
    /// <summary>JSON options shared by the services.</summary>
    public static class JsonDefaults
    {
        /// <summary>Deserializing. Comments and trailing commas are allowed because hand-written
        /// JSON files carry them by habit.</summary>
        public static readonly JsonSerializerOptions CaseInsensitive = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters =
            {
                new CaseInsensitiveEnumConverter(),
                new PermissiveDateTimeConverter(),
                new PermissiveNullableDateTimeConverter(),
                new PermissiveDateTimeOffsetConverter(),
                new PermissiveNullableDateTimeOffsetConverter()
            }
        };

        /// <summary>
        /// Like <see cref="CaseInsensitive"/>, with the lenient string converter added.
        /// </summary>
        public static readonly JsonSerializerOptions LenientStrings =
            new(CaseInsensitive) { Converters = { new LenientStringConverter() } };

        /// <summary>The resulting value, or <paramref name="problem"/> naming why the text is absent or malformed, for the log.</summary>
        public static bool TryDeserialize<T>(string json, out T value, out string problem)
        {
            value = default;
            // Null, empty and whitespace-only text all report an empty body.
            if (string.IsNullOrWhiteSpace(json))
            {
                problem = "empty response body";
                return false;
            }
            try
            {
                // Always uses CaseInsensitive, never LenientStrings; a JSON null yields true with
                // a default value.
                value = JsonSerializer.Deserialize<T>(json, CaseInsensitive);
            }
            catch (JsonException exception)
            {
                // Only the first 120 characters go to the log, so a large body does not flood it.
                var start = json.Length > 120 ? json[..120] + "..." : json;
                problem = exception.Message + " (body started with: " + start + ")";
                return false;
            }

            problem = null;
            return true;
        }
    }
}
