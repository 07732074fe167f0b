namespace Patch.Management.Core.Clients;

/// <summary>
/// A call to the platform failed: it could not be reached (<see cref="IsLinkFailure"/>), or it refused
/// the credentials.
/// </summary>
public class AuthorizeFailedException : Exception
{
    public AuthorizeFailedException(string message, bool isLinkFailure, Exception? inner = null)
        : base(message, inner) => IsLinkFailure = isLinkFailure;

    public bool IsLinkFailure { get; }
}
