/*
 * Holds a download progress snapshot: the current file name, plus byte and file counts each split
 * into a total and an already downloaded part.
 */
namespace Guardian.Server.Service.Models.EsetUpdate
{
    public class DownloadState
    {
        public string CurrentDownloadingFileName { get; set; }
        public long TotalDownloadSize { get; set; }
        public long AlreadyDownloadedSize { get; set; }
        public long TotalDownloadFiles { get; set; }
        public long AlreadyDownloadedFiles { get; set; }

        public bool RmmEnabled { get; set; }
    }
}
