using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Server.Backup;
using PatchManagement.Tests.Server;

namespace PatchManagement.Tests.BackupServer;

/// <summary>The real PM server host with the backup module switched on (its settings file, as the admin
/// console would store it) and a site LAN key in its auth folder.</summary>
public sealed class BackupServerHost : IAsyncLifetime
{
    public PmServerHost Host { get; } = new();
    public LanKey Lan { get; } = new("site-k1", RandomNumberGenerator.GetBytes(32), null, null);

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Host.StoreFolder);
        File.WriteAllText(Path.Combine(Host.StoreFolder, "backup-config.json"), """{"BackupEnabled":1,"Backup\\AllowUserReplace":1}""");
        await Host.InitializeAsync();
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await Get<BackupDbReadyState>().WaitAsync(wait.Token);
        Get<ILanKeyStore>().Save(new LanKeySet(1, "enforce", "site-1", [Lan]));
    }

    public Task DisposeAsync() => Host.DisposeAsync();
}

/// <summary>A backup device as the PM client is one over the LAN: its P-256 key, requests signed with the
/// site key and (once enrolled) its own keys, bodies sealed both ways.</summary>
public sealed class TestDevice(BackupServerHost server)
{
    private readonly ECDiffieHellman _key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private BackupLanCodec? _codec;

    public string? Id { get; private set; }

    public BackupEnrollRequest EnrollRequest() => new()
    {
        KxPub = _key.PublicKey.ExportSubjectPublicKeyInfo(), MachineUid = Guid.NewGuid().ToString("D"),
        MachineFingerprint = BackupCrypto.Sha256Hex(Guid.NewGuid().ToByteArray()), Hostname = "vessel-pc-1", AgentVersion = "1.0"
    };

    public void Enrolled(BackupEnrollResponse answer)
    {
        Id = answer.DeviceId;
        _codec = new BackupLanCodec(Id, BackupLanKeys.ForDevice(_key, answer.ServerKxPub!, Id));
    }

    /// <summary>One request; the body of a device-signed answer comes back opened, after its signature verified.</summary>
    public async Task<(int Status, byte[] Body, bool DeviceSigned)> SendAsync(HttpMethod method, string route, object? json = null)
    {
        var target = "/Backup/v1/" + route;
        var nonce = PmAuthEncoding.NewNonce();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var plain = json is null ? [] : BackupJson.Serialize(json);
        var wire = plain.Length == 0 || _codec is null ? plain : _codec.SealRequest(method.Method, target, nonce, plain);
        var hash = LanRequestSignature.BodyHash(wire);
        using var request = new HttpRequestMessage(method, target);
        request.Headers.TryAddWithoutValidation(LanRequestSignature.RequestHeader,
            LanRequestSignature.SignRequest(server.Lan, method.Method, target, now, nonce, hash));
        if (_codec is not null)
            request.Headers.TryAddWithoutValidation("X-PM-Backup-Auth", _codec.RequestAuthHeader(method.Method, target, now, nonce, hash));
        if (wire.Length > 0)
        {
            request.Content = new ByteArrayContent(wire);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        using var client = server.Host.Client();
        using var response = await client.SendAsync(request);
        var body = await response.Content.ReadAsByteArrayAsync();
        var status = (int)response.StatusCode;
        var signed = _codec is not null && response.Headers.TryGetValues("X-PM-Backup-Signature", out var values)
            && _codec.VerifyResponse(status, nonce, values.First(), BackupCrypto.Sha256Hex(body), out _);
        if (signed && body.Length > 0)
            Assert.True(_codec!.TryOpenResponse(status, nonce, body, out body));
        return (status, body, signed);
    }

    public static T Read<T>(byte[] body) => BackupJson.Deserialize<T>(body)!;
}
