namespace Patch.Management.Core.Models;

/// <summary>Where one package stands on this client, as the tray shows it.</summary>
public class PackageActivity
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public PackageStatus Status { get; set; }
}

/// <summary>The content of json/packages.json: every package of the last sync.</summary>
public class PackagesActivities
{
    public List<PackageActivity>? Packages { get; set; }
}

/// <summary>The steps a package goes through on a client, in the order they happen.</summary>
public enum PackageStatus
{
    New,
    ReadyToDownload,
    DownloadSucceed,
    DownloadProcessFailed,
    ReadyToInstall,
    AlreadyInstalled,
    Failed
}
