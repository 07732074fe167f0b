namespace Guardian.Helpers;

/// <summary>The console's command-line switches.</summary>
public static class CommandLine
{
    /// <summary>"--experimental" turns on the computer actions for client computers.</summary>
    public static bool IsExperimental { get; } = Environment.GetCommandLineArgs()
        .Skip(1)
        .Any(a => string.Equals(a, "--experimental", StringComparison.OrdinalIgnoreCase));
}
