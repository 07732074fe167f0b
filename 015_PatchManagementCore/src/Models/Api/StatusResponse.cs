using System.Text.Json;
using Patch.Management.Core.Json;

namespace Patch.Management.Core.Models.Api;

/// <summary>The platform's answer to a posted package status. No caller reads a field of it yet.</summary>
public class StatusResponse
{
    /// <summary>The answer in <paramref name="body"/>, or null when the body is empty or not JSON of this shape.</summary>
    public static StatusResponse? Parse(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            return JsonSerializer.Deserialize<StatusResponse>(body, JsonOptions.Default);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
