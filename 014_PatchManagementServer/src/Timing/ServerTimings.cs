using Quartz;

namespace Patch.Management.Server.Timing;

/// <summary>The server's job keys and timings.</summary>
public static class ServerTimings
{
    /// <summary>The job that uploads the client catalogue to the cloud.</summary>
    public static readonly JobKey ClientDataUploadJob = new("client-data-upload", "cloud");
}
