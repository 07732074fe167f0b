/*
 * Groups three optional header strings: vessel name, computer name and install type.
 */
namespace Guardian.Clients.GuardianServerService.Models.Dashboard;

public class HeaderData
{
    public string? VesselName
    {
        get;
        set;
    }

    public string? ComputerName
    {
        get;
        set;
    }

    public string? InstallType
    {
        get;
        set;
    }
}
