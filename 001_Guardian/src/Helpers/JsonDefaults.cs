using System.Text.Json;
using System.Text.Json.Serialization;

namespace Guardian.Helpers;

/// <summary>
/// Deserialization tolerance for server payloads: case-insensitive property names, trailing
/// commas, comments, numbers as strings, and the lenient enum and date converters (see
/// <see cref="CaseInsensitiveEnumConverter"/>).
/// </summary>
public static class JsonDefaults
{
    /// <summary>
    /// One shared instance. Once it has been used for serialization the options are locked, and
    /// adding converters later throws. NumberHandling also accepts "NaN" and "Infinity".
    /// </summary>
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
}
