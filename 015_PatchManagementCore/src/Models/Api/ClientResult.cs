using Patch.Management.Core.Enums;

namespace Patch.Management.Core.Models.Api;

/// <summary>How one package run went on one client: sent by the client, stored as client history.</summary>
public class ClientResult
{
    /// <summary>The package id.</summary>
    public string? Id { get; set; }
    public string? Hostname { get; set; }
    public string? PackageName { get; set; }
    public StatusResult Result { get; set; }
    public string? Reason { get; set; }
    public DateTime TimeStamp { get; set; }
    /// <summary>Set once per result by the client, so a resent copy carries the same id.</summary>
    public Guid? ResultId { get; set; }
}
