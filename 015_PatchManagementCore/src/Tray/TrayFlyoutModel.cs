namespace Patch.Management.Core.Tray;

// What the PM tray shows, built by TrayFlyoutView from the client service's status: the icon's badge and
// tooltip, the menu's status lines, the flyout and the details window. Plain classes with setters: the
// net48 tray builds them too.

/// <summary>The small mark drawn over the tray icon.</summary>
public enum TrayBadge
{
    /// <summary>Connected, nothing waiting.</summary>
    None,
    /// <summary>Looking for the server, or something running.</summary>
    Busy,
    /// <summary>The user is asked for something: a restart, a notice, a failed package.</summary>
    Attention,
    /// <summary>No service or no server.</summary>
    Error
}

/// <summary>The colour a status is shown in.</summary>
public enum TrayTone
{
    Neutral,
    Ok,
    Busy,
    Warning,
    Error
}

/// <summary>A short status word and its colour.</summary>
public sealed class TrayTag
{
    public string Text { get; set; } = string.Empty;
    public TrayTone Tone { get; set; }
}

public sealed class TrayFlyoutModel
{
    public TrayBadge Badge { get; set; }
    public string Tooltip { get; set; } = string.Empty;
    /// <summary>The menu's status line; the three lines below it are hidden while null.</summary>
    public string MenuStatus { get; set; } = string.Empty;
    public string? MenuServer { get; set; }
    public string? MenuWu { get; set; }
    public string? MenuReboot { get; set; }
    public bool Connected { get; set; }
    /// <summary>The service runs and has not yet decided whether the server answers.</summary>
    public bool Connecting { get; set; }
    public string ConnectionText { get; set; } = string.Empty;
    /// <summary>The PM server's address as the service knows it; empty when not known.</summary>
    public string ServerAddress { get; set; } = string.Empty;
    public TrayWuSection Wu { get; set; } = new();
    public TrayRebootSection Reboot { get; set; } = new();
    public TrayBackupSection Backup { get; set; } = new();
    public TrayPackages Packages { get; set; } = new();
}

public sealed class TrayWuSection
{
    public bool Visible { get; set; }
    public TrayTag Tag { get; set; } = new();
    public string Headline { get; set; } = string.Empty;
    /// <summary>False when the headline says no more than the tag.</summary>
    public bool HeadlineVisible { get; set; }
    public string? Detail { get; set; }
    /// <summary>The marker the WU commands name: the cycle the user was shown.</summary>
    public string? Marker { get; set; }
    public bool CanRestartNow { get; set; }
    public bool CanDefer { get; set; }
}

/// <summary>An administrator's restart request.</summary>
public sealed class TrayRebootSection
{
    public bool Visible { get; set; }
    public string Headline { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public bool CanRestartNow { get; set; }
    public bool CanPostpone { get; set; }
    /// <summary>The postpone lengths on offer, in minutes.</summary>
    public List<int> PostponeSteps { get; set; } = new();
}

public sealed class TrayBackupSection
{
    public bool Visible { get; set; }
    public TrayTag Tag { get; set; } = new();
    public string Headline { get; set; } = string.Empty;
    public string? Detail { get; set; }
    /// <summary>The backup client (008) can be opened.</summary>
    public bool OpenBackup { get; set; }
    /// <summary>The backup console (009) can be opened.</summary>
    public bool OpenConsole { get; set; }
    /// <summary>A notice is shown and can be dismissed.</summary>
    public bool Notice { get; set; }
}

public sealed class TrayPackages
{
    public int Installed { get; set; }
    public int Pending { get; set; }
    public int Failed { get; set; }
    public IReadOnlyList<TrayPackageRow> Rows { get; set; } = new TrayPackageRow[0];
}

public sealed class TrayPackageRow
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public TrayTone Tone { get; set; }
}
