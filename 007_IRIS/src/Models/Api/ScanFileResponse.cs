namespace IRIS.Models.Api
{
    public class ScanFileResponse
    {
        public bool result { get; set; }

        public string outcome { get; set; }
    }
}
