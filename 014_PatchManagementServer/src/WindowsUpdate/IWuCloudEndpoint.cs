namespace Patch.Management.Server.WindowsUpdate;

/// <summary>Where the WU cloud plane is, and whether it has an address (and so an authorization) of its own.</summary>
public interface IWuCloudEndpoint
{
    string ApiBase { get; }

    bool IsSeparate { get; }
}
