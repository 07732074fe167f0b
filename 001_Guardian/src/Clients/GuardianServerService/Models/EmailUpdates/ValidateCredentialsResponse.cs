/*
 * Holds a credentials check outcome: success flag, message, an index count and, when returned, a
 * LicenseTypeEnum from the Tools models.
 */
using Guardian.Clients.GuardianServerService.Models.Tools;

namespace Guardian.Clients.GuardianServerService.Models.EmailUpdates;

public class ValidateCredentialsResponse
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

    public int indexcount
    {
        get;
        set;
    }

    public LicenseTypeEnum? licenseType
    {
        get;
        set;
    }
}
