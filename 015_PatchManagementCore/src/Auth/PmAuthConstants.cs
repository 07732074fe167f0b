namespace Patch.Management.Core.Auth;

/// <summary>Time limits of the LAN authentication.</summary>
public static class PmAuthConstants
{
    /// <summary>How long a spent nonce is remembered; a replay within it is refused.</summary>
    public static readonly TimeSpan NonceLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How far a signed timestamp may be from the receiver's clock. At most half the nonce lifetime,
    /// so a nonce is only forgotten once its timestamp fails this check.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);
}
