using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Patch.Management.Server.Cloud;

/// <summary>A body on its way to the cloud: its bytes and their content encoding ("identity" when plain).</summary>
public sealed class EncodedBody(byte[] bytes, string encoding)
{
    public const string Identity = "identity";

    public byte[] Bytes { get; } = bytes;
    public string Encoding { get; } = encoding;

    public static EncodedBody Plain(byte[] json) => new(json, Identity);

    /// <summary>JSON content carrying the encoding in Content-Encoding (none when plain).</summary>
    public HttpContent ToContent()
    {
        var content = new ByteArrayContent(Bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        if (Encoding != Identity) content.Headers.ContentEncoding.Add(Encoding);
        return content;
    }
}

/// <summary>
/// Sends cloud bodies gzip-compressed. A stream whose encoding the cloud refused (415) goes plain from
/// then on, for the life of the process.
/// </summary>
public sealed class CloudBodyEncoding(ILogger<CloudBodyEncoding> logger)
{
    private readonly ConcurrentDictionary<string, string> _refused = new(StringComparer.Ordinal);

    /// <summary>The gzip body of <paramref name="json"/>, or null when the stream goes plain; <paramref name="measure"/> logs the saving.</summary>
    public EncodedBody? Encode(string stream, string json, bool measure)
    {
        if (_refused.ContainsKey(stream)) return null;
        var plain = System.Text.Encoding.UTF8.GetBytes(json);
        using var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(plain);
        if (measure)
            logger.LogInformation("Cloud {Stream}: {Plain} bytes sent as {Encoded} bytes gzip", stream, plain.Length, buffer.Length);
        return new EncodedBody(buffer.ToArray(), "gzip");
    }

    /// <summary>True when the cloud answered an encoded body with 415 (it does not take the encoding).</summary>
    public static bool IsEncodingRefusal(EncodedBody body, int status) =>
        body.Encoding != EncodedBody.Identity && status == 415;

    public void Refused(string encoding, string stream, int status)
    {
        _refused[stream] = encoding;
        logger.LogWarning("Cloud {Stream} refused {Encoding} bodies ({Status}); sent as plain JSON from now on", stream, encoding, status);
    }
}
