namespace IRIS.Clients
{
    using IRIS.Helpers;
    using System.IO;
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Threading.Tasks;

    /// <summary>
    /// Sends JSON requests and raw file uploads to the endpoint stored in the settings
    /// (IrisEndpointUrl), read on every call so a saved preference applies at once. A failed
    /// request throws; IrisService turns that into an outcome.
    /// </summary>
    public class ApiClient : IApiClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public async Task<TResp> RequestContent<TResp, TReq>(HttpMethod method, string respath, TReq request)
        {
            using var message = new HttpRequestMessage(method, Url(respath)) { Content = JsonContent.Create(request) };
            using var response = await Http.SendAsync(message);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<TResp>();
        }

        public async Task<TResp> Upload<TResp>(string respath, string filePath)
        {
            using var file = File.OpenRead(filePath);
            using var response = await Http.PostAsync(Url(respath), new StreamContent(file));
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<TResp>();
        }

        private static string Url(string respath) => SettingsHelper.GetSettings()?.IrisEndpointUrl?.TrimEnd('/') + respath;
    }
}
