namespace Patch.Management.Server.Auth;

/// <summary>
/// A LAN route that only answers requests signed with the site LAN key (<c>X-PM-Lan-Auth</c>).
/// While the server holds no key to check with, the route answers 503 with
/// <see cref="UnavailableError"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
public sealed class LanSignatureRequiredAttribute(string unavailableError) : Attribute
{
    public string UnavailableError { get; } = unavailableError;
}

/// <summary>Marks a route whose own authentication spends the request nonce; the LAN layer leaves it unspent.</summary>
public interface ILanNonceOwner;

/// <summary>The LAN signature of a request, as <see cref="LanAuthMiddleware"/> verified it.</summary>
public interface ILanVerifiedRequest
{
    string Kid { get; }
    /// <summary>The request's signed time, Unix seconds.</summary>
    long Timestamp { get; }
    string Nonce { get; }
    /// <summary>Lower-case hex SHA-256 of the request body as received.</summary>
    string BodyHash { get; }
    /// <summary>True when the route owns the nonce (<see cref="ILanNonceOwner"/>) and must spend it itself.</summary>
    bool NonceDeferred { get; }
    /// <summary>The time the answer is signed with, Unix milliseconds.</summary>
    long ResponseTimestamp { get; }
}
