namespace IRIS.Models.Api
{
    public class ScanFileRequest
    {
        public string hash { get; set; }

        public string filesize { get; set; }

        public string filename { get; set; }

        public string path { get; set; }
    }
}
