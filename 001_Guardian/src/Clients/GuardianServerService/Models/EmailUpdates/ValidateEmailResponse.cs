/*
 * Holds an email check outcome as just a success flag and an optional message.
 */
namespace Guardian.Clients.GuardianServerService.Models.EmailUpdates;

public class ValidateEmailResponse
{
    public bool issuccessful
    {
        get;
        set;
    }

    public string? message
    {
        get;
        set;
    }
}
