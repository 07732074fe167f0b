// Stands in for Windows Installer (004 Guardian.Client.Service.Helpers.AgentMsi: msi.dll and msiexec)
// off Windows. A "package" is a JSON file {"ProductVersion": "...", "UpgradeCode": "..."}; an install
// records the package's version under its upgrade code in "<folder>/installed.json" (what
// GetInstalledVersion reads), writes the log file, and appends "install\t<package>" to
// "<folder>/actions.log". There is no msiexec here, so no install is ever pending.
using System.Text.Json;
using Guardian.Client.Service.Helpers;

namespace Guardian.Stubs;

public sealed class AgentMsiStandIn : IAgentMsi
{
    private readonly string _folder;
    private string Installed => Path.Combine(_folder, "installed.json");

    public AgentMsiStandIn(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    public Version GetProductVersion(string msiPath) => Version.Parse(Package(msiPath).ProductVersion!);

    public string? GetUpgradeCode(string msiPath) => Package(msiPath).UpgradeCode;

    public Version? GetInstalledVersion(string upgradeCode)
        => InstalledProducts().TryGetValue(upgradeCode, out string? version) ? Version.Parse(version) : null;

    public int? Install(string msiPath, string logPath)
    {
        PackageInfo package = Package(msiPath);
        Dictionary<string, string> installed = InstalledProducts();
        installed[package.UpgradeCode!] = package.ProductVersion!;
        File.WriteAllText(Installed, JsonSerializer.Serialize(installed));
        File.WriteAllText(logPath, $"Installed {msiPath} {package.ProductVersion}{Environment.NewLine}");
        File.AppendAllText(Path.Combine(_folder, "actions.log"), $"install\t{msiPath}{Environment.NewLine}");
        return 0;
    }

    public PendingAgentInstall PendingInstall() => PendingAgentInstall.None;

    public PendingAgentInstall FindRunningInstall(IEnumerable<string> msiPaths) => PendingAgentInstall.None;

    private static PackageInfo Package(string msiPath) => JsonSerializer.Deserialize<PackageInfo>(File.ReadAllText(msiPath))!;

    private Dictionary<string, string> InstalledProducts() => File.Exists(Installed)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Installed))!
        : new();

    private sealed record PackageInfo(string? ProductVersion, string? UpgradeCode);
}
