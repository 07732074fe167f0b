namespace Guardian.Client.Service.Helpers;

/// <summary>
/// An install of the management agent that is under way, or <see cref="None"/>. A new install
/// waits while one is pending: Windows Installer runs one install at a time.
/// </summary>
public sealed record PendingAgentInstall(bool IsPending, string? CommandLine = null, DateTime? Since = null)
{
    public static readonly PendingAgentInstall None = new(false);
}
