using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Core.Auth;
using Patch.Management.Server.Auth;

namespace PatchManagement.Tests.Server;

/// <summary>The rules of LanAuthMiddleware on a route that wants a signed request (as Backup/v1 does).</summary>
public sealed class LanAuthTests
{
    private static readonly LanKey Key = new("k1", RandomNumberGenerator.GetBytes(32), null, null);
    private readonly PmClient.MemoryKeyStore _keys = new() { Keys = new LanKeySet(1, "enforce", "site-1", [Key]) };
    private readonly LanNonceCache _nonces = new();

    [Fact]
    public async Task SignedRequestPassesOnceAndItsAnswerIsSigned()
    {
        var nonce = PmAuthEncoding.NewNonce();
        var (status, context) = await SendAsync("{}", nonce, Sign("{}", nonce));
        Assert.Equal(200, status);
        Assert.False(context.Features.Get<ILanVerifiedRequest>()!.NonceDeferred);
        Assert.True(LanRequestSignature.TryParse(context.Response.Headers[LanRequestSignature.ResponseHeader], out var answer));
        Assert.True(LanRequestSignature.VerifyResponse(_keys.Keys!, answer, 200, nonce, LanRequestSignature.BodyHash("ok"u8), DateTimeOffset.UtcNow));

        Assert.Equal(401, (await SendAsync("{}", nonce, Sign("{}", nonce))).Status);                // replay
        var other = PmAuthEncoding.NewNonce();
        Assert.Equal(401, (await SendAsync("{\"x\":1}", other, Sign("{}", other))).Status);         // body changed
        Assert.Equal(401, (await SendAsync("{}", other, null)).Status);                            // unsigned
        Assert.Equal(413, (await SendAsync(new string('x', 100), other, Sign(new string('x', 100), other))).Status);
        _keys.Keys = null;
        Assert.Equal(503, (await SendAsync("{}", other, Sign("{}", other))).Status);               // nothing to check with
    }

    [Fact]
    public async Task ARouteThatOwnsTheNonceGetsItUnspent()
    {
        var nonce = PmAuthEncoding.NewNonce();
        for (var i = 0; i < 2; i++)
        {
            var (status, context) = await SendAsync("{}", nonce, Sign("{}", nonce), new NonceOwner());
            Assert.Equal(200, status);
            Assert.True(context.Features.Get<ILanVerifiedRequest>()!.NonceDeferred);
        }
    }

    private static string Sign(string body, string nonce) => LanRequestSignature.SignRequest(Key, "POST", "/Backup/v1/enroll",
        DateTimeOffset.UtcNow.ToUnixTimeSeconds(), nonce, LanRequestSignature.BodyHash(Encoding.UTF8.GetBytes(body)));

    private async Task<(int Status, HttpContext Context)> SendAsync(string body, string nonce, string? header, params object[] metadata)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = "POST";
        context.Request.Path = "/Backup/v1/enroll";
        context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
        if (header is not null) context.Request.Headers[LanRequestSignature.RequestHeader] = header;
        context.Response.Body = new MemoryStream();
        context.SetEndpoint(new Endpoint(null, new EndpointMetadataCollection(
            [new LanSignatureRequiredAttribute("backup_unavailable"), new LanRequestSizeLimitAttribute(64), .. metadata]), "enroll"));
        var middleware = new LanAuthMiddleware(c => c.Response.WriteAsync("ok"), _keys, _nonces, TimeProvider.System,
            NullLogger<LanAuthMiddleware>.Instance);
        await middleware.InvokeAsync(context);
        return (context.Response.StatusCode, context);
    }

    private sealed class NonceOwner : ILanNonceOwner;
}
