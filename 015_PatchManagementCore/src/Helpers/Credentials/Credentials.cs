namespace Patch.Management.Core.Helpers.Credentials;

/// <summary>What a request to the platform authenticates with.</summary>
public sealed class Credentials
{
    public CredentialScheme Scheme { get; init; }
    /// <summary>The secret the scheme sends (a bearer token for <see cref="CredentialScheme.ServiceSecret"/>).</summary>
    public string? Secret { get; init; }
}

public enum CredentialScheme
{
    /// <summary>A service secret, sent as a bearer token.</summary>
    ServiceSecret
}

/// <summary>The platform backends a server talks to; each may have its own credentials.</summary>
public enum PmBackendRole
{
    Api,
    Package,
    WuCloud
}
