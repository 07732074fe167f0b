using System.Text.Json;
using System.Text.Json.Serialization;

namespace Patch.Management.Core.Backup;

/// <summary>
/// The one JSON encoding of the backup protocol: the wire between the client's backup engine and the
/// server, the tray contract and the files the backup keeps. Member names are snake_case, nulls are left
/// out when written, and names are matched exactly on read. Also built for net48 (the trays).
/// </summary>
public static class BackupJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 32
    };

    /// <summary>The UTF-8 JSON of <paramref name="value"/>; as <c>object</c> it writes the runtime type's members.</summary>
    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>The value in <paramref name="utf8"/>; null for a JSON null. Malformed JSON throws <see cref="JsonException"/>.</summary>
    public static T? Deserialize<T>(byte[] utf8) => JsonSerializer.Deserialize<T>(utf8, Options);
}
