using System.Net;
using System.Net.Http;
using System.Text;
using Guardian.Core;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Secrets;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Models.TaskManager;
using Serilog;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// The scheduled jobs' calls to the portal API: the licence they run under, uploads in parts and
/// JSON answers. A portal that cannot be reached fails the run as transient (retried by the job's
/// failure handler); a refusing portal fails it outright.
/// </summary>
public sealed class PortalCalls(IGaldaTroApiClient api, ICryptoHelper crypto, IWritableOptions<CredentialOptions> credentials, IConfigStore configStore)
{
    /// <summary>Characters per uploaded part.</summary>
    public const int PartLength = 1_000_000;

    private static readonly ILogger Logger = Log.ForContext<PortalCalls>();

    /// <summary>
    /// Whether a stored portal login holds a licence (the portal gave it at login), and whether
    /// that licence has <paramref name="task"/> (null: a call of no task, such as the news): of the
    /// portal tasks an OEM licence has only the client info task, as the task manager lists them.
    /// </summary>
    public bool Licensed(TaskEnum? task)
    {
        CredentialOptions? options = credentials.Value;
        bool licensed = options?.LicenseType is not null && options.HasPortalLogin()
            && (options.LicenseType != LicenseTypeEnum.OEM || task is TaskEnum.SendClientInfo);
        if (!licensed) Logger.Information("{Task} skipped: the server holds no portal licence for it", task?.ToString() ?? "Portal call");
        return licensed;
    }

    /// <summary>The awareness API of the portal host.</summary>
    public string AwarenessUrl(string route) => GuardianEndpoints.ApiHost(configStore) + GuardianEndpoints.AwarenessPath + route;

    /// <summary>
    /// Sends <paramref name="text"/> to <paramref name="route"/> in parts of
    /// <see cref="PartLength"/> characters, each carrying the SHA-256 of the whole text.
    /// </summary>
    public async Task Upload(string route, string text, string fileName, string? hostname = null, string? timeStamp = null)
    {
        string sha256 = crypto.CalcSHA256HashString(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        int totalParts = Math.Max(1, (text.Length + PartLength - 1) / PartLength);
        for (int part = 0; part < totalParts; part++)
        {
            string chunk = text.Substring(part * PartLength, Math.Min(PartLength, text.Length - part * PartLength));
            using HttpResponseMessage? response = await api.PostAsync(route, new StringContent(chunk, Encoding.UTF8),
                totalParts, part + 1, sha256, fileName, timeStamp, hostname, useBaseUrl: true);
            Check(response, route);
        }
    }

    /// <summary>The JSON answer of a GET; null when the portal has none (204/404).</summary>
    public async Task<T?> GetJson<T>(string url, bool useBaseUrl = true, string newsFilterDate = "")
    {
        using HttpResponseMessage? response = await api.GetAsync(url, useBaseUrl, newsFilterDate);
        if (response?.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            PortalLink.Shared.Succeeded(Logger);
            return default;
        }
        Check(response, url);
        string json = await response!.Content.ReadAsStringAsync();
        if (!JsonDefaults.TryDeserialize(json, out T value, out string problem))
            throw new InvalidDataException($"The portal's answer to {url} is unreadable: {problem}");
        return value;
    }

    private static void Check(HttpResponseMessage? response, string route)
    {
        if (response is null)
        {
            PortalLink.Shared.Failed(Logger, route, "no answer", DateTimeOffset.UtcNow);
            throw new TransientSyncException($"The portal did not answer {route}");
        }
        PortalLink.Shared.Succeeded(Logger);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The portal answered {route} with {(int)response.StatusCode}", null, response.StatusCode);
    }
}
