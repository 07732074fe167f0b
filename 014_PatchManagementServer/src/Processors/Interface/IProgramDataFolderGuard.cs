namespace Patch.Management.Server.Processors.Interface;

/// <summary>Keeps the server's data folders closed to everyone but the service and administrators.</summary>
public interface IProgramDataFolderGuard
{
    /// <summary>Creates the folders when missing and gives them the protected rules; throws when one cannot be protected.</summary>
    void EnsureProtected();
}
