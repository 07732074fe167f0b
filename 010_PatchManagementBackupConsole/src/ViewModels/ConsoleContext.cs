using Patch.Management.BackupConsole.Pipes;

namespace Patch.Management.BackupConsole.ViewModels;

/// <summary>What the view models are given by the program that shows them.</summary>
public sealed class ConsoleContext
{
    /// <summary>The server's admin pipe; null where the console is run as the person it is about.</summary>
    public IAdminTransport? Admin { get; init; }

    /// <summary>The backup commands of this PC's client service.</summary>
    public TrayClient? Tray { get; init; }

    public IConsoleDialogs Dialogs { get; init; } = null!;

    public string ConsoleVersion { get; init; } = "-";

    public bool ServerOnThisPc { get; init; }

    /// <summary>Only the person's own folders: the machine's fixed folders are left out of the tree.</summary>
    public bool OwnFilesOnly { get; init; }

    public string UserName { get; init; } = Environment.UserName;

    public string MachineName { get; init; } = Environment.MachineName;
}
