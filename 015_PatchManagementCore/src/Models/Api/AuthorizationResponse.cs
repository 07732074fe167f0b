namespace Patch.Management.Core.Models.Api;

/// <summary>The platform's answer to <c>/authorize</c>. No caller reads a field of it yet.</summary>
public class AuthorizationResponse
{
}
