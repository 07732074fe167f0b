/*
 * Describes a subscription by a name and a license type, kept as a string rather than
 * LicenseTypeEnum.
 */
namespace Guardian.Clients.GuardianServerService.Models.Tools;

/// <summary>
///  Represent guardians subscriptions
/// </summary>
public class UtmSubscription
{
    public string? Name
    {
        get;
        set;
    }

    public string? LicenseType
    {
        get;
        set;
    }
}
