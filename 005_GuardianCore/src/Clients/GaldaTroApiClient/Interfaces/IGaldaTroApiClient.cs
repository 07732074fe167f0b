/*
 * Declares a client that logs in, sends GET and POST requests, saves downloaded files into a
 * folder and checks credentials against a remote API. It returns raw responses, status codes or
 * manifest lists.
 */
using System.Net;
using System.Net.Http;
using Guardian.Core.Models;

namespace Guardian.Core.Clients.GaldaTroApiClient.Interfaces;

public interface IGaldaTroApiClient
{
    Task<HttpStatusCode> LoginAsync(string? newUsername = null, string? newPassword = null, bool? newEnableIgnoreProxy = null);

    Task<HttpResponseMessage?> GetAsync(string url, bool useBaseUrl = false, string newsfilterdate = "");

    /// <summary>
    /// Returns a DownloadOutcome rather than a status code. This lets callers tell a missing asset
    /// that is worth polling again from an unreachable mirror or a refused request.
    /// </summary>
    Task<DownloadOutcome> GetFileAsync(
        string url, string fileName, string downloadFolder,
        bool checkExists = true, bool useBaseUrl = false);

    Task<string> GetFileWithETagAsync(
        string url, string fileName, string downloadFolder, string? etag = null, bool useBaseUrl = false);

    Task<HttpResponseMessage?> PostAsync(string url, StringContent content, int totalParts, int partId, string sha256,
        string filename, string? timeStamp = null, string? hostname= null, bool useBaseUrl = false);

    Task<HttpResponseMessage?> PostUpdateAsync(string url, FormUrlEncodedContent content);

    Task<HttpStatusCode> ValidateAsync(string username, string password, bool enableIgnoreProxy);

    Task<List<DailyManifest>> ValidateToGetIndex(string username, string password, string mirrorVersion);
}
