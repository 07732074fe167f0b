namespace IRIS.Models.Api
{
    public class CheckHashRequest
    {
        public string hash { get; set; }
    }
}
