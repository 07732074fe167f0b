/*
 * Represents one structured log record: message, request id, process id, timestamp, level, logger,
 * location, thread and an exception rendered as text.
 */
namespace Guardian.Clients.GuardianServerService.Models.Logs;

public class LoggingModel
{
    public string? Message
    {
        get;
        set;
    }

    public string? RequestId
    {
        get;
        set;
    }

    /// <summary>
    /// A plain int, so an absent value reads as 0.
    /// </summary>
    public int Pid
    {
        get;
        set;
    }

    public DateTime Timestamp
    {
        get;
        set;
    }

    public string? Level
    {
        get;
        set;
    }

    public string? Logger
    {
        get;
        set;
    }

    public string? Location
    {
        get;
        set;
    }

    public string? Thread
    {
        get;
        set;
    }

    public string? ExceptionObjectString
    {
        get;
        set;
    }
}
