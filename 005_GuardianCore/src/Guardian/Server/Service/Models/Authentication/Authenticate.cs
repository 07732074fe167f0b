using Guardian.Core.Options;

namespace Guardian.Server.Service.Models.Authentication;

public class Authenticate
{
    public string? Vessel_name { get; set; }
    public string? Expire_date { get; set; }
    /// <summary>
    /// Defaults to Entry when the payload carries no license type.
    /// </summary>
    public LicenseTypeEnum License_type { get; set; } = LicenseTypeEnum.Entry;

    /// <summary>
    /// Null when the payload has no subscription object.
    /// </summary>
    public Utm_Subscription? Utm_subscription { get; set; }
}
public class Utm_Subscription
{
    public string? Name { get; set; }
    public string? License_type { get; set; }
}
