namespace Patch.Management.Core.Helpers.IPC;

/// <summary>
/// The Windows Update part of the tray's status. Its fields come with the client's Windows Update
/// tray handler, which fills it, and the tray view that shows it.
/// </summary>
public class WuTrayStatus
{
}
