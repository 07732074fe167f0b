/*
 * Licence and login settings with nested sections, plus extensions that pick a portal login.
 * PortalLogin chooses username and password separately, preferring download credentials and
 * falling back to the top-level pair. HasPortalLogin needs both results to be non-blank.
 */
namespace Guardian.Core.Options;

public class CredentialOptions
{
    public string VesselName { get; set; } = null!;
    public string Username { get; set; } = null!;
    public string Password { get; set; } = null!;
    public string ExpireDate { get; set; } = null!;
    public LicenseTypeEnum? LicenseType { get; set; }
    public UtmSubscription UtmSubscription { get; set; } = null!;
    public AntiVirusOptions AntiVirusUpdateEmailSettings { get; set; } = null!;
}

public class UtmSubscription
{
    public string Name { get; set; } = null!;
    public string LicenseType { get; set; } = null!;
}

public static class CredentialOptionsExtensions
{
    /// <summary>
    /// Null options are tolerated because PortalLogin then returns (null, null), which gives false.
    /// </summary>
    public static bool HasPortalLogin(this CredentialOptions options)
    {
        var (username, password) = options.PortalLogin();
        return !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password);
    }

    /// <summary>The portal login as <see cref="HasPortalLogin"/> reads it; either part may be null.</summary>
    public static (string? Username, string? Password) PortalLogin(this CredentialOptions? options)
    {
        var id = options?.AntiVirusUpdateEmailSettings?.IdentificationSettings?.DownloadCredentials;
        // Example: download Username "ops" with a blank Password and top-level Password "x" yields
        // ("ops", "x"), mixing both sources.
        var username = !string.IsNullOrWhiteSpace(id?.Username) ? id!.Username : options?.Username;
        var password = !string.IsNullOrWhiteSpace(id?.Password) ? id!.Password : options?.Password;
        return (username, password);
    }
}
