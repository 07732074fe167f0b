namespace Patch.Management.Core.Models;

/// <summary>The client service's settings, bound from the "AppSettings" section.</summary>
public class AppSettings
{
    public ClientSettings ClientSettings { get; set; } = new();
}

/// <summary>The client's own settings.</summary>
public class ClientSettings
{
    /// <summary>Seconds between two package syncs, as the server's settings store it.</summary>
    public int SyncFilesJobsInterval { get; set; }

    /// <summary>The tray program; a relative path is taken from the service's folder.</summary>
    public string? ClientSystemTrayExe { get; set; }
}
