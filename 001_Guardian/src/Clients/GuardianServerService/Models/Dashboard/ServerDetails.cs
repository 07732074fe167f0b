/*
 * Holds a single optional IP address for the server, kept as an unparsed string.
 */
namespace Guardian.Clients.GuardianServerService.Models.Dashboard;

public class ServerDetails
{
    public string? IpAddress
    {
        get;
        set;
    }
}
