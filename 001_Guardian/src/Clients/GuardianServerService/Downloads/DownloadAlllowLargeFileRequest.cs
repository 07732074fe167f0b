/*
 * Carries one boolean, ShouldAllowLargefiles, as the whole content of this download request.
 */
namespace Guardian.Clients.GuardianServerService.Downloads;

public class DownloadAlllowLargeFileRequest
{
    public bool ShouldAllowLargefiles { get; set; }
}
