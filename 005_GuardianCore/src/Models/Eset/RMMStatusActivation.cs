/*
 * Response envelope holding a request id, a result with a status string, and an error object.
 */
namespace Guardian.Core.Models.Eset
{
    public class RMMStatusActivation
    {
        public int id { get; set; }
        public RMMActivationDetail result { get; set; }
        public RMMApplicationStatusError error { get; set; }
    }

    public class RMMActivationDetail
    {
        public string status { get; set; }
    }
}
