/*
 * Describes one log entry by pairing a timestamp with a location string.
 */
namespace Guardian.Clients.GuardianServerService.Models.Logs;

public class LogInformation
{
    public DateTime LogTime
    {
        get;
        set;
    }

    public string? LogLocation
    {
        get;
        set;
    }
}
