namespace IRIS.Clients
{
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// HTTP access to the IRIS scan API; respath is appended to the configured endpoint.
    /// </summary>
    public interface IApiClient
    {
        Task<TResp> RequestContent<TResp, TReq>(HttpMethod method, string respath, TReq request);

        Task<TResp> Upload<TResp>(string respath, string filePath);
    }
}
