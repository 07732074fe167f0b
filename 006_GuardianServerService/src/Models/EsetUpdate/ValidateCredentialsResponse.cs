using Guardian.Core.Options;

namespace Guardian.Server.Service.Models.EsetUpdate;

/// <summary>The outcome of one update-method test of the console; the names are the wire's.</summary>
public class ValidateCredentialsResponse
{
    public bool issuccessful { get; set; }
    public string? message { get; set; }
    public int indexcount { get; set; }
    public LicenseTypeEnum? licenseType { get; set; }
}
