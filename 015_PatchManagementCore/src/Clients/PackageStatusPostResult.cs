using Patch.Management.Core.Models.Api;

namespace Patch.Management.Core.Clients;

/// <summary>The HTTP status and the parsed answer of a posted package status.</summary>
public sealed record PackageStatusPostResult(int StatusCode, StatusResponse? Response)
{
    /// <summary>Nothing was sent, or the platform could not be reached.</summary>
    public static readonly PackageStatusPostResult NoAnswer = new(0, null);
}
