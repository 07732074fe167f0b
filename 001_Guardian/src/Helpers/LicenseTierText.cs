namespace Guardian.Helpers;

/// <summary>
/// The tray's display text of the server's license tiers. The server's tier vocabulary is
/// Entry and Elite plus the full-access catch-all "Full"; the window calls that last tier
/// Standard, so the tray's license line says it the same way. An unknown tier echoes verbatim.
/// </summary>
public static class LicenseTierText
{
    /// <summary>The tray reading of a server tier name; null for an empty tier.</summary>
    public static string? Display(string? tier)
    {
        // The trim comes first, so " elite " still matches.
        var value = tier?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;
        if (string.Equals(value, "Full", StringComparison.OrdinalIgnoreCase))
            return "Standard"; // the server's full-access catch-all, called what the window calls it
        // Known tiers come back in their canonical spelling whatever the input case: "ELITE" gives
        // "Elite". Unknown tiers come back trimmed and otherwise unchanged.
        if (string.Equals(value, "Entry", StringComparison.OrdinalIgnoreCase))
            return "Entry";
        if (string.Equals(value, "Elite", StringComparison.OrdinalIgnoreCase))
            return "Elite";
        return value;
    }
}
