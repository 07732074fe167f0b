/*
 * Holds the form values for a credentials page. LicenseType starts as LicenseTypeEnum.Entry, so a
 * new instance already carries that license choice.
 */
namespace Guardian.Clients.GuardianServerService.Models.Tools;

/// <summary>
/// Represent all form values required for Tool_Credentials page 
/// </summary>
public class CredentialOptions
{
    public LicenseTypeEnum? LicenseType
    {
        get;
        set;
    } = LicenseTypeEnum.Entry;

    public string? VesselName
    {
        get;
        set;
    }

    public string? Username
    {
        get;
        set;
    }

    public string? Password
    {
        get;
        set;
    }

    public UtmSubscription? UtmSubscription
    {
        get;
        set;
    }

    /// <summary>
    /// A plain bool here, unlike the bool? in Credentials, so it reads as false when not set.
    /// </summary>
    public bool EnableIgnoreProxy
    {
        get; set;
    }
}
