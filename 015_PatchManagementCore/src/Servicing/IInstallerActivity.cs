namespace Patch.Management.Core.Servicing;

/// <summary>Tells whether an installer outside this service is at work right now.</summary>
public interface IInstallerActivity
{
    /// <summary>Why package steps should wait, or null when no other installer is running.</summary>
    string? BusyReason();
}
