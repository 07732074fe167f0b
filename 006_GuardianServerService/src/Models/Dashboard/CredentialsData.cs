/*
 * Extends the credential options with a flag for ignoring the proxy.
 */
using Guardian.Core.Options;

namespace Guardian.Server.Service.Models.Dashboard;

public class CredentialsData : CredentialOptions
{
    public bool EnableIgnoreProxy { get; set; }
}
