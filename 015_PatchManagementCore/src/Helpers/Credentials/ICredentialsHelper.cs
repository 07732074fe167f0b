namespace Patch.Management.Core.Helpers.Credentials;

/// <summary>Hands out the credentials for the platform.</summary>
public interface ICredentialsHelper
{
    /// <summary>The credentials for <paramref name="role"/>, or null when none are stored.</summary>
    Credentials? GetCredentials(PmBackendRole role = PmBackendRole.Api);
}
