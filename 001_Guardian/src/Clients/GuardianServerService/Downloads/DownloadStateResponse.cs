/*
 * Records download progress both by size and by file count. Unlike DownloadResponse, the counters
 * are non-nullable longs that read as 0 when absent.
 */
namespace Guardian.Clients.GuardianServerService.Downloads;

public class DownloadStateResponse
{
    public string? CurrentDownloadingFileName
    {
        get;
        set;
    }

    public long TotalDownloadSize
    {
        get;
        set;
    }

    public long AlreadyDownloadedSize
    {
        get;
        set;
    }

    public long TotalDownloadFiles
    {
        get;
        set;
    }

    public long AlreadyDownloadedFiles
    {
        get;
        set;
    }
}
