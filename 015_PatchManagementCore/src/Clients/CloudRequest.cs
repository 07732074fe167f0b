namespace Patch.Management.Core.Clients;

/// <summary>A request to the platform with a raw body.</summary>
public sealed class CloudRequest
{
    public HttpMethod Method { get; init; } = HttpMethod.Get;
    public required string Url { get; init; }
    public byte[]? Body { get; init; }
    public string? ContentType { get; init; }
}

/// <summary>A conditional GET: <see cref="NotModified"/> on 304, else the parsed body and its ETag.</summary>
public sealed record ConditionalResult<T>(bool NotModified, T? Value, string? Etag);
