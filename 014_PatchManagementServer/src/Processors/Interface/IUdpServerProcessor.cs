namespace Patch.Management.Server.Processors.Interface;

/// <summary>The UDP discovery answer on :8815.</summary>
public interface IUdpServerProcessor
{
    /// <summary>Starts answering discovery probes in the background; returns once listening.</summary>
    void UdpConnection();
}
