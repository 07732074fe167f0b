namespace Guardian.Server.Service.Models.TaskManager;

/// <summary>
/// Schedule and outcome of one server task, as the console lists it.
/// </summary>
public class TaskInformation
{
    public TaskEnum TaskName { get; set; }
    public DateTimeOffset? LastStarted { get; set; }
    public DateTimeOffset? LastFinished { get; set; }
    public DateTimeOffset? NextStart { get; set; }
    public bool? LastFailed { get; set; }
    public string? Route { get; set; }
    public DateTimeOffset? LastSucceeded { get; set; }
}
