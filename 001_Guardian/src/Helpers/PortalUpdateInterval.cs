using System;

namespace Guardian.Helpers;

/// <summary>
/// The periodic-update method the portal dialogue names: <c>"Daily"</c> or <c>"Weekly"</c> from
/// the server; Elite is always daily.
/// </summary>
public static class PortalUpdateInterval
{
    /// <summary>
    /// The portal line the console copies from the server's setting, or null when the server has
    /// not said anything, so the caller keeps whatever it already has.
    /// </summary>
    public static string? OnlineMethod(bool elite, string? serverMethod, string? storedMethod)
    {
        // Elite downloads daily, and the schedule is not adjustable on that product.
        if (elite)
            return "Daily";

        // The server's value wins over the stored one. Matching ignores case and surrounding
        // spaces, and the result is the canonical spelling, so " weekly " gives "Weekly".
        if (Is(serverMethod, "Daily") || Is(serverMethod, "Weekly"))
            return Is(serverMethod, "Daily") ? "Daily" : "Weekly";

        // The stored value counts only when the server gave neither recognised word.
        if (Is(storedMethod, "Daily") || Is(storedMethod, "Weekly"))
            return Is(storedMethod, "Daily") ? "Daily" : "Weekly";

        // Any other value, null included, gives null.
        return null;
    }

    /// <summary>
    /// What the schedule says, as a plain statement.
    /// </summary>
    public static string FinishText(bool elite, string? serverMethod)
    {
        // Unlike OnlineMethod, this never looks at the stored value.
        if (elite)
            return "Every day (Elite)";

        if (Is(serverMethod, "Daily"))
            return "Every day (portal setting)";

        if (Is(serverMethod, "Weekly"))
            return "Every week (portal setting)";

        return "Set by the portal";
    }

    private static bool Is(string? method, string name) => string.Equals(method?.Trim(), name, StringComparison.OrdinalIgnoreCase);
}
