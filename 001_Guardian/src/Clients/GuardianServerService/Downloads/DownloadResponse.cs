/*
 * Holds download state: which update method applies, three version strings, start, finish and
 * next-run times, a total size and an RMM flag. Every member except UpdateType is nullable, so a
 * consumer must treat null as not reported.
 */
using Guardian.Models.Settings;

namespace Guardian.Clients.GuardianServerService.Downloads;

public class DownloadResponse
{
    public UpdateSettings UpdateType
    {
        get;
        set;
    }

    public string? LatestVersion
    {
        get;
        set;
    }

    public string? DownloadedVersion
    {
        get;
        set;
    }

    public string? InstalledVersion
    {
        get;
        set;
    }

    public DateTimeOffset? DownloadStarted
    {
        get;
        set;
    }

    public DateTimeOffset? DownloadFinished
    {
        get;
        set;
    }

    /// <summary>
    /// DateTimeOffset keeps the offset, so comparisons between these times use the same instant
    /// whatever zone they were written in.
    /// </summary>
    public DateTimeOffset? NextTimeDownload
    {
        get;
        set;
    }

    public long? TotalDownloadSize
    {
        get;
        set;
    }

    public bool? RmmEnabled { get; set; }
}
