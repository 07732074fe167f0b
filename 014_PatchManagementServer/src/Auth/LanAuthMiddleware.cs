using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;

namespace Patch.Management.Server.Auth;

/// <summary>
/// The LAN API's request rules. A route with <see cref="LanRequestSizeLimitAttribute"/> refuses a larger
/// body with 413. A route with <see cref="LanSignatureRequiredAttribute"/> takes only requests signed
/// with a site LAN key valid now (<see cref="LanRequestSignature"/>), within the clock skew and with a
/// nonce not seen before (spent here, unless the route owns it: <see cref="ILanNonceOwner"/>); the
/// verified signature is published as <see cref="ILanVerifiedRequest"/>, and the answer is signed
/// (<c>X-PM-Lan-Signature</c>) with the same key and nonce. Other routes pass unchanged.
/// </summary>
public sealed class LanAuthMiddleware(RequestDelegate next, ILanKeyStore lanKeys, LanNonceCache nonces,
    TimeProvider time, ILogger<LanAuthMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var metadata = context.GetEndpoint()?.Metadata;
        var limit = metadata?.GetMetadata<LanRequestSizeLimitAttribute>();
        var required = metadata?.GetMetadata<LanSignatureRequiredAttribute>();
        if (limit is null && required is null)
        {
            await next(context);
            return;
        }

        var body = await ReadBodyAsync(context.Request, limit?.MaxBytes);
        if (body is null)
        {
            await ErrorAsync(context, StatusCodes.Status413PayloadTooLarge, "request_too_large");
            return;
        }
        context.Request.Body = new MemoryStream(body, writable: false);
        if (required is null)
        {
            await next(context);
            return;
        }

        var now = time.GetUtcNow();
        var keys = Keys();
        if (keys?.SigningKey(now) is null)
        {
            await ErrorAsync(context, StatusCodes.Status503ServiceUnavailable, required.UnavailableError);
            return;
        }
        var headerValue = context.Request.Headers[LanRequestSignature.RequestHeader].ToString();
        if (headerValue.Length == 0)
        {
            await ErrorAsync(context, StatusCodes.Status401Unauthorized, "lan_auth_required");
            return;
        }
        var bodyHash = LanRequestSignature.BodyHash(body);
        if (!LanRequestSignature.TryParse(headerValue, out var header)
            || !LanRequestSignature.VerifyRequest(keys, header, context.Request.Method, RequestTarget(context), bodyHash, now))
        {
            logger.LogWarning("LAN request {Method} {Path} from {Remote}: the signature does not verify",
                context.Request.Method, context.Request.Path.Value, context.Connection.RemoteIpAddress);
            await ErrorAsync(context, StatusCodes.Status401Unauthorized, "lan_invalid_signature");
            return;
        }
        var deferred = metadata!.GetMetadata<ILanNonceOwner>() is not null;
        if (!deferred && !nonces.TryAdd(header.Kid, header.Nonce, now))
        {
            await ErrorAsync(context, StatusCodes.Status401Unauthorized, "lan_replay");
            return;
        }

        var verified = new VerifiedRequest(header.Kid, header.Timestamp, header.Nonce, bodyHash, deferred, now.ToUnixTimeMilliseconds());
        context.Features.Set<ILanVerifiedRequest>(verified);

        // The answer is signed over its whole body, so it is held until the route is done.
        var original = context.Response.Body;
        using var captured = new MemoryStream();
        context.Response.Body = captured;
        try
        {
            await next(context);
        }
        finally
        {
            context.Response.Body = original;
        }
        var answer = captured.ToArray();
        context.Response.Headers[LanRequestSignature.ResponseHeader] = LanRequestSignature.SignResponse(
            keys.Find(header.Kid, now)!, context.Response.StatusCode, verified.ResponseTimestamp / 1000, header.Nonce,
            LanRequestSignature.BodyHash(answer));
        if (answer.Length > 0)
            await original.WriteAsync(answer, context.RequestAborted);
    }

    /// <summary>The request's path and query as the client sent them, which the signatures cover.</summary>
    public static string RequestTarget(HttpContext context) =>
        context.Features.Get<IHttpRequestFeature>()?.RawTarget is { Length: > 0 } raw ? raw : context.Request.GetEncodedPathAndQuery();

    /// <summary>The whole body, or null when it is longer than <paramref name="max"/>.</summary>
    private static async Task<byte[]?> ReadBodyAsync(HttpRequest request, long? max)
    {
        if (max is { } declared && request.ContentLength > declared)
            return null;
        using var copy = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await request.Body.ReadAsync(buffer, request.HttpContext.RequestAborted)) > 0)
        {
            copy.Write(buffer, 0, read);
            if (copy.Length > max)
                return null;
        }
        return copy.ToArray();
    }

    private LanKeySet? Keys()
    {
        try
        {
            return lanKeys.Load(out var status) is { } keys && status == AuthFileStatus.Ok ? keys : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning("The LAN key file cannot be read: {Message}", ex.Message);
            return null;
        }
    }

    private static Task ErrorAsync(HttpContext context, int status, string error)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { error });
    }

    private sealed record VerifiedRequest(string Kid, long Timestamp, string Nonce, string BodyHash, bool NonceDeferred,
        long ResponseTimestamp) : ILanVerifiedRequest;
}
