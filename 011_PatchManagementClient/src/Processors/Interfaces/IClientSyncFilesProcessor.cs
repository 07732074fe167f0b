namespace Patch.Management.Client.Processors.Interfaces;

/// <summary>The package sync: fetches the assigned packages and runs their install, update and remove steps.</summary>
public interface IClientSyncFilesProcessor
{
    Task SyncPackages();
}
