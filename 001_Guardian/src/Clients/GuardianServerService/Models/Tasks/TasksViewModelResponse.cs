/*
 * Wraps the list of TaskInformation records returned for a tasks view.
 */
namespace Guardian.Clients.GuardianServerService.Models.Tasks;

public class TasksViewModelResponse
{
    public List<TaskInformation> Tasks
    {
        get;
        set;
    }
}
