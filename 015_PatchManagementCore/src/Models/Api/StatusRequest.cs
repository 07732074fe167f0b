namespace Patch.Management.Core.Models.Api;

/// <summary>A status report: package results of one or more runs.</summary>
public class StatusRequest
{
    public List<ClientResult> ClientResults { get; set; } = new();
}
