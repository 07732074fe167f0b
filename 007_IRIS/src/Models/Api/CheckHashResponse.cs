namespace IRIS.Models.Api
{
    public class CheckHashResponse
    {
        public bool result { get; set; }

        public string outcome { get; set; }
    }
}
