namespace Patch.Management.Core.Models.Api;

/// <summary>Which clients a package's install, update and remove lists apply to.</summary>
public class Clients
{
    public Host? install { get; set; }
    public Host? update { get; set; }
    public Host? remove { get; set; }
}

/// <summary>
/// The clients one list applies to. Its fields are read by the client's eligibility check, which is
/// not in the build yet.
/// </summary>
public class Host
{
}
