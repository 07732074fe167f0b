using Microsoft.Extensions.Configuration;

namespace Patch.Management.Core.Helpers.Credentials;

/// <summary>
/// The platform credentials from settings: the service secret of a role is <c>PmCredentials:&lt;role&gt;</c>
/// (Api, Package, WuCloud); a role without its own secret uses the Api one. Read on every call, so a
/// changed secret is used from the next request on.
/// </summary>
public sealed class CredentialsHelper : ICredentialsHelper
{
    public const string SectionName = "PmCredentials";

    private readonly IConfiguration _configuration;

    public CredentialsHelper(IConfiguration configuration) =>
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

    public Credentials? GetCredentials(PmBackendRole role = PmBackendRole.Api)
    {
        var secret = Secret(role) ?? (role == PmBackendRole.Api ? null : Secret(PmBackendRole.Api));
        return secret is null ? null : new Credentials { Scheme = CredentialScheme.ServiceSecret, Secret = secret };
    }

    private string? Secret(PmBackendRole role)
    {
        var value = _configuration[SectionName + ":" + role];
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
