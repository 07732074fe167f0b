namespace Guardian.Server.Service.Models.TaskManager;

/// <summary>
/// All scheduled tasks the console shows.
/// </summary>
public class TaskManagerViewModel
{
    public List<TaskInformation> Tasks { get; set; }
}
