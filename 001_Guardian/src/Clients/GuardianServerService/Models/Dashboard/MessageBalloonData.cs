/*
 * Holds flags and one string for dashboard message balloons. Each bool? has three states, so null
 * means not reported rather than false.
 */
namespace Guardian.Clients.GuardianServerService.Models.Dashboard;

public class MessageBalloonData
{
    public bool? RogueNodesPresent
    {
        get;
        set;
    }

    /// <summary>
    /// NewUpdates is text rather than a flag, so its content is passed on as received.
    /// </summary>
    public string? NewUpdates
    {
        get;
        set;
    }

    public bool? NodeOutOfDate
    {
        get;
        set;
    }

    public bool? RmmDisabled
    {
        get;
        set;
    }

    public bool? IsEsetInstalled
    {
        get;
        set;
    }

    public bool? DoesHaveMultipleServerInstalled
    {
        get;
        set;
    }

    public bool? ShowNoLicenseMessage
    {
        get;
        set;
    }
}
