using System.Text.Json;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// A research run: everything the endpoint product tells about its state (application, licence,
/// protection, activation, updates, components, scans), written to one file that goes to the
/// server.
/// </summary>
public class ResearchProcessor(IEsetInformation eset, IServerWireProcessor wire, IPathHelper paths) : IResearchProcessor
{
    private string ResearchFile => Path.Combine(paths.GetResourcePath(FolderStructure.DataFolder), "research.json");

    public async Task RunResearch()
    {
        var research = new
        {
            CollectedAtUtc = DateTime.UtcNow,
            Application = await eset.GetApplicationInfoAsync(),
            License = await eset.GetLicenseInfoAsync(),
            Protection = await eset.GetStatusProtectionAsync(),
            Activation = await eset.GetStatusActivationAsync(),
            Update = await eset.GetUpdateStatusAsync(),
            KernelRunning = eset.CheckEkrnAvailability(),
            Components = eset.GetInstalledComponents(),
            Scans = await eset.GetScanLogsAsync(),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(ResearchFile)!);
        await File.WriteAllTextAsync(ResearchFile, JsonSerializer.Serialize(research));
    }

    public async Task SendResearchFile(CancellationToken ct = default)
    {
        if (File.Exists(ResearchFile) && await wire.DispatchAsync(ResearchFile, ConnectionEnum.SyncResearchFile, ct))
        {
            File.Delete(ResearchFile);
        }
    }
}
