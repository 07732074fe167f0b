namespace Patch.Management.Core.Models.Api;

/// <summary>Which clients a package's install, update and remove lists apply to.</summary>
public class Clients
{
    public Host? install { get; set; }
    public Host? update { get; set; }
    public Host? remove { get; set; }
}

/// <summary>The kinds of Windows one list applies to; a list applies to none unless it names them.</summary>
public class Host
{
    /// <summary>Workstation Windows.</summary>
    public bool client { get; set; }
    /// <summary>Windows Server.</summary>
    public bool server { get; set; }
}
