using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Repositories.Interface;
using Patch.Management.Server.Cloud;
using Patch.Management.Server.Processors.Interface;

namespace Patch.Management.Server.Processors;

/// <summary>
/// Implementation of client data processing operations.
/// </summary>
public class ClientDataProcessor : IClientDataProcessor
{
    private readonly IClientdataRepository _clientdataRepository;
    private readonly ISettingsRepository _settingsRepository;
    private readonly ILogger<ClientDataProcessor> _logger;
    private readonly IHttpClientService _httpClientService;
    private readonly ICredentialsHelper _credentialsHelper;

    // Base address of the platform API.
    private static string ApiBaseUrl => PmEndpoints.ApiBase;

    // Optional body encoder; without it the catalogue is posted as plain JSON.
    private readonly CloudBodyEncoding? _encoding;

    public ClientDataProcessor(
        IClientdataRepository clientdataRepository,
        IHttpClientService httpClientService,
        ICredentialsHelper credentialsHelper,
        ISettingsRepository settingsRepository,
        ILogger<ClientDataProcessor> logger,
        CloudBodyEncoding? encoding = null)
    {
        _encoding = encoding;
        _clientdataRepository = clientdataRepository;
        _logger = logger;
        _httpClientService = httpClientService;
        _credentialsHelper = credentialsHelper;
        _settingsRepository = settingsRepository;
    }
    /// <inheritdoc />
    public async Task<bool> SaveClientDataAsync(ClientData clientData)
    {
        // Reject null bodies and missing hostname up front.
        if (string.IsNullOrWhiteSpace(clientData?.Hostname))
            return false;

        // Single round-trip: SELECT the existing row (no-tracking) once.
        ClientData? existingUser = await _clientdataRepository
            .GetClientDataByHostName(clientData.Hostname.Trim());

        // First sighting of this host records `firstSeenDate` once; later posts leave it untouched. A posted
        // `firstSeenDate` is ignored — the server owns it.
        ClientData user = existingUser ?? new ClientData { FirstSeenDate = DateTime.UtcNow };

        // A new host or a change in a reported field counts as changed; a
        // plain heartbeat does not.
        bool changed = existingUser is null ||
                       ReportedFieldsDiffer(existingUser, clientData);

        user.Hostname = clientData.Hostname;   // reflect any case change
        user.Ip = clientData.Ip;
        user.ClientVersion = clientData.ClientVersion;
        user.Os = clientData.Os;
        user.OsVersion = clientData.OsVersion;
        user.Architecture = clientData.Architecture;
        user.LastSeenDate = DateTime.UtcNow;   // server-owned wall clock; never trust the posted value
        await _clientdataRepository.AddorUpdateClientData(user);
        return changed;
    }

    /// <summary>
    /// True when a re-post actually reports something new, not merely that the
    /// client checked in again. Identity and timestamps are not compared; the
    /// hostname is, so a change in its spelling is written back.
    /// </summary>
    internal static bool ReportedFieldsDiffer(ClientData stored, ClientData reported) =>
        !string.Equals(stored.Hostname, reported.Hostname, StringComparison.Ordinal) ||
        !string.Equals(stored.Ip, reported.Ip, StringComparison.Ordinal) ||
        !string.Equals(stored.ClientVersion, reported.ClientVersion, StringComparison.Ordinal) ||
        !string.Equals(stored.Os, reported.Os, StringComparison.Ordinal) ||
        !string.Equals(stored.OsVersion, reported.OsVersion, StringComparison.Ordinal) ||
        !string.Equals(stored.Architecture, reported.Architecture, StringComparison.Ordinal);

    /// <inheritdoc />
    public async Task<bool> SendClientDataAsync()
    {
        // Retention runs before the read, so hosts it removes are not in the uploaded catalogue.
        await _clientdataRepository.CheckNodeRetention();

        // Full catalogue by design; no limit.
        List<ClientData> clientDataList = await _clientdataRepository.GetClientDatas();
        Settings? settings = await _settingsRepository.GetSettings();

        _logger.LogInformation("Create json file of all the clientdata");
        string jsonString = JsonSerializer.Serialize(
            clientDataList, JsonOptions.Default);

        _logger.LogInformation(
            "Sending all the clientdata to api ({Count} host(s))",
            clientDataList?.Count ?? 0);

        String url = ApiBaseUrl + "/client-data";
        Credentials credentials = _credentialsHelper.GetCredentials();

        // With no encoder, or when it returns null, the plain UTF-8 JSON is sent.
        EncodedBody body = _encoding?.Encode("client-data", jsonString, false)
            ?? EncodedBody.Plain(Encoding.UTF8.GetBytes(jsonString));

        using HttpContent content = body.ToContent();

        using HttpResponseMessage message = await _httpClientService.PostAsync(url, content, credentials);

        // When the platform refuses the encoded body, the encoder is told and the same JSON is
        // posted once more as plain JSON; only that second answer's status is returned.
        if (CloudBodyEncoding.IsEncodingRefusal(body, (Int32)message.StatusCode))
        {
            _encoding?.Refused(body.Encoding, "client-data", (Int32)message.StatusCode);

            using StringContent plain = new(jsonString, Encoding.UTF8, "application/json");
            using HttpResponseMessage retry = await _httpClientService.PostAsync(url, plain, credentials);

            // The body is read and discarded before the message is disposed; only the status
            // decides the result.
            await retry.Content.ReadAsStringAsync();
            return retry.IsSuccessStatusCode;
        }

        await message.Content.ReadAsStringAsync();
        return message.IsSuccessStatusCode;
    }

}
