namespace Guardian.Core.Helpers.Arp;

/// <summary>
/// Starts at 1 to match the numeric row types found in dwType.
/// </summary>
public enum MibIpNetType
{
    /// <summary>
    /// Represents the Other.
    /// </summary>
    Other = 1,

    /// <summary>
    /// Represents the Invalid.
    /// </summary>
    Invalid = 2,

    /// <summary>
    /// Represents the Dynamic.
    /// </summary>
    Dynamic = 3,

    /// <summary>
    /// Represents the Static.
    /// </summary>
    Static = 4
}
