/*
 * Wrapper whose single Credentials property holds the whole CredentialOptions tree.
 */
namespace Guardian.Core.Options;

public class CredentialsRoot
{
    public CredentialOptions Credentials { get; set; } = null!;
}
