/*
 * Carries update status: the update settings, the latest, downloaded and installed versions, and
 * the download start, finish and next times and total size, each of which may be null.
 */
using System;
using Guardian.EfCore.Models.Settings;

namespace Guardian.Server.Service.Models.EsetUpdate;

public class EsetUpdateViewModel
{
    public UpdateSettings UpdateType { get; set; }
    public string LatestVersion { get; set; }
    public string DownloadedVersion { get; set; }
    public string InstalledVersion { get; set; }
    public DateTimeOffset? DownloadStarted { get; set; }
    public DateTimeOffset? DownloadFinished { get; set; }
    public DateTimeOffset? NextTimeDownload { get; set; }
    public long? TotalDownloadSize { get; set; }
}
