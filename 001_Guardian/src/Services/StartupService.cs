/*
 * Wraps the server's startup endpoints. Most calls catch every exception and return a fallback of
 * false, null or an empty string, so startup can continue when the server fails. Login instead
 * maps status codes to short result strings and retries while the service is unavailable.
 */
using System.Net;
using System.Net.Http;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class StartupService: IStartupService
{
    private IServerServiceClient _client;

    public StartupService(IServerServiceClient client)
    {
        _client = client;
    }
    /// <summary>
    /// Any exception or any non-success status counts as false.
    /// </summary>
    public async Task<bool> CheckCredentials()
    {
        try
        {
            using var response = await _client.Get("StartupGui/CheckCredentials");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns "success", "invalid" for 401, "no-license" for 402, or "error" for any other status.
    /// Exceptions from the request are not caught here.
    /// </summary>
    public async Task<string> Login(string username, string password, bool enableIgnoreProxy)
    {
        const int maxAttempts = 10;
        var attempt = 0;

        while (attempt < maxAttempts)
        {
            // Both values are escaped with Uri.EscapeDataString, so characters such as & or =
            // cannot split the query string.
            using var checkLogin = await _client.Request(HttpMethod.Post, $"StartupGui/Login?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}&enableIgnoreProxy={enableIgnoreProxy}");
            if (checkLogin.IsSuccessStatusCode)
            {
                return "success";
            }

            if (checkLogin.StatusCode == HttpStatusCode.Unauthorized)
            {
                return "invalid";
            }

            if (checkLogin.StatusCode == HttpStatusCode.PaymentRequired)
            {
                return "no-license";
            }
            
            // A 503 waits one second and tries again. After 10 such replies, about ten seconds,
            // the loop ends and returns "error".
            if (checkLogin.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                await Task.Delay(1000);
                attempt++;
                continue;
            }

            return "error";
        }

        return "error";
    }
    
    public async Task<HeaderData?> GetHeaderData()
    {
        try
        {
            return await _client.Get<HeaderData>("StartupGui/GetHeaderData");
        }
        catch
        {
            return null;
        }
    }

    public async Task<MessageBalloonData?> GetMessageBalloonData()
    {
        try
        {
            return await _client.Get<MessageBalloonData>("StartupGui/GetMessageBalloonData");
        }
        catch
        {
            return null;
        }
    }

    public async Task<CredentialOptions?> GetCredentials()
    {
        try
        {
            return await _client.Get<CredentialOptions>("StartupGui/GetCredentials");
        }
        catch
        {
            return null;
        }
    }

    public async Task<string> GetVersion()
    {
        try
        {
            using var result = await _client.Get("StartupGui/GetVersion");
            
            var version = await result.Content.ReadAsStringAsync();

            // Every double-quote character is removed, so a body sent as a JSON string is returned
            // without its surrounding quotes.
            return version.Replace("\"", "");
        }
        catch
        {
            return "";
        }
    }

    public async Task<bool> DoesHaveMultipleServerInstalledDetails()
    {
        try
        {
            // True only when the server reports more than one installation. An empty list gives
            // false, and a null list throws inside the try and also gives false.
            return (await _client.Get<List<ServerDetails>>("StartupGui/GetMultipleServerInstalledDetails")).Count > 1;
        }
        catch
        {
            return false;
        }
    }
}
