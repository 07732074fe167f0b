/*
 * Records schedule and outcome for one task named by TaskEnum: last start, finish and success
 * times, next start, a failure flag and a route string.
 */
namespace Guardian.Clients.GuardianServerService.Models.Tasks;

public class TaskInformation
{
    public TaskEnum TaskName
    {
        get;
        set;
    }

    public DateTimeOffset? LastStarted
    {
        get;
        set;
    }

    public DateTimeOffset? LastFinished
    {
        get;
        set;
    }

    public DateTimeOffset? NextStart
    {
        get;
        set;
    }

    /// <summary>
    /// bool?, so null stays distinct from a recorded success or failure.
    /// </summary>
    public bool? LastFailed
    {
        get;
        set;
    }

    public string? Route
    {
        get;
        set;
    }

    public DateTimeOffset? LastSucceeded
    {
        get;
        set;
    }
}
