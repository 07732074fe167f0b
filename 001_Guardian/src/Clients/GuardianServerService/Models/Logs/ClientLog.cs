/*
 * Groups a client name with its list of log entries, each a time and a location.
 */
namespace Guardian.Clients.GuardianServerService.Models.Logs;

public class ClientLog
{
    public string? ClientName
    {
        get;
        set;
    }

    public List<LogInformation> Logs
    {
        get;
        set;
    }
}
