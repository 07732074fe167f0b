using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface INetworkScanProcessor
{
    TaskInformation GetTaskInformation();
    /// <summary>Pings the found and custom ranges and records what answers (NetworkScan).</summary>
    Task ScanNetwork(CancellationToken ct = default);
    /// <summary>The found ranges the scan covers: the /24 network of each installed client's address.</summary>
    Task<List<string>> GetFoundRanges();
}
