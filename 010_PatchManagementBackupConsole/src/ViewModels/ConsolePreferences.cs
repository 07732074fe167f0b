namespace Patch.Management.BackupConsole.ViewModels;

public enum Appearance
{
    System,
    Light,
    Dark
}

// What this console shows. Server mode is the full administrative surface;
// MyFiles mode is the small per-user surface.
public enum ConsoleMode
{
    Server,
    /// <summary>
    /// Only the user's own files, for a signed-in user without admin rights.
    /// </summary>
    MyFiles
}
