using System.Text.Json;

namespace Patch.Management.Core.Json;

/// <summary>JSON options shared by the Patch Management parts.</summary>
public static class JsonOptions
{
    /// <summary>
    /// Web defaults: camelCase names on write, names matched without regard to case on read, numbers
    /// also read from strings.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new(JsonSerializerDefaults.Web);
}
