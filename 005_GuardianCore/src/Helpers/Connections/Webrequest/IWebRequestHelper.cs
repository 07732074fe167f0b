using System.IO;

namespace Guardian.Core.Helpers.Connections.Webrequest;

public interface IWebRequestHelper
{
    /// <summary>
    ///     Sends a GET request and returns the response stream.
    ///     Dispose the returned stream when the transfer is complete.
    /// </summary>
    /// <param name="url">Destination URL.</param>
    Task<Stream> GetResponseStreamAsync(string url, CancellationToken ct = default);
}
