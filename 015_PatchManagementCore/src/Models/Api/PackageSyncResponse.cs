namespace Patch.Management.Core.Models.Api;

/// <summary>The platform's answer to a posted package catalogue. No caller reads a field of it yet.</summary>
public class PackageSyncResponse
{
}
