namespace Patch.Management.Core.Models;

/// <summary>What a fetch brought: the value, or the user's text of why not (and the answer's code).
/// Also built for net48 (the backup client).</summary>
public sealed record Fetched<T>(T? Value, string? Error = null, string? Code = null)
{
    public bool Ok => Error is null;
}
