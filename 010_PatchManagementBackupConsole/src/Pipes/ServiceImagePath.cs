/*
 * Pulls the executable path out of a service command line and checks it against an image path.
 * Matches runs Executable on the command line, passes both sides through Normalize, then requires
 * a case-insensitive equal path whose final segment equals the given executable name. Normalize
 * returns null for anything that is not a drive-letter absolute path, or that contains \..\ or \.\
 * segments.
 */
namespace Patch.Management.BackupConsole.Pipes;

/// <summary>Extracts and compares an executable path from an SCM command line.</summary>
public static class ServiceImagePath
{
    /// <summary>Returns the unquoted executable, without the arguments that follow it.</summary>
    public static string? Executable(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return null;
        }

        var line = commandLine.Trim();
        if (line[0] == '"')
        {
            var end = line.IndexOf('"', 1);
            // For "C:\a b\x.exe" -k this returns C:\a b\x.exe; empty quotes give end 1 and no
            // closing quote gives -1, both null.
            return end is > 1 ? line[1..end] : null;
        }

        var exeEnd = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // The first ".exe" must end the line or precede a space, so C:\Program Files\x.exe -k
        // keeps its embedded space; otherwise the first space splits.
        if (exeEnd > 0 && (exeEnd + 4 == line.Length || line[exeEnd + 4] == ' '))
        {
            return line[..(exeEnd + 4)];
        }

        var firstSpace = line.IndexOf(' ');
        return firstSpace < 0 ? line : line[..firstSpace];
    }

    /// <summary>Compares a service command with an image while being path- and case-insensitive.</summary>
    public static bool Matches(string? commandLine, string? image, string executableName)
    {
        var command = Normalize(Executable(commandLine));
        var actual = Normalize(image);
        if (command is null || actual is null || !string.Equals(command, actual, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Normalize guarantees a backslash at index 2, so LastIndexOf never returns -1 here.
        var fileName = actual[(actual.LastIndexOf('\\') + 1)..];
        return string.Equals(fileName, executableName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Normalizes a simple local Windows path for comparison.</summary>
    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var normalized = path.Trim().Replace('/', '\\');
        if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // Dropping the extended-length prefix lets \\?\C:\x.exe match C:\x.exe.
            normalized = normalized[4..];
        }

        if (normalized.Length < 4 || !char.IsAsciiLetter(normalized[0]) || normalized[1] != ':' || normalized[2] != '\\')
        {
            return null;
        }

        if (normalized.Contains(@"\..\", StringComparison.Ordinal) || normalized.Contains(@"\.\", StringComparison.Ordinal))
        {
            return null;
        }

        return normalized;
    }
}
