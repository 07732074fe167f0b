using System.Text;
using System.Text.Json;
using Guardian.Client.Service.Helpers;
using Guardian.Client.Service.Processors.Services;
using Guardian.Client.Service.Startup;
using Guardian.Core.Helpers.LogcollectorFlags;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models.Daily;
using Guardian.Core.Resources;
using Guardian.Stubs;

namespace Guardian.Tests.Client;

/// <summary>The rules the client's jobs rest on: what it accepts from the server, and its start-up lock.</summary>
public sealed class ClientRuleTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "guardian-rules-" + Guid.NewGuid().ToString("N")[..8]);

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static SendFileMessage File(string name, string content, string location = ".", string hashOf = null)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(hashOf ?? content));
        return new SendFileMessage { FileName = name, FileLocation = location, File = Encoding.UTF8.GetBytes(content), FileHash = new CryptoHelper().CalcSHA256HashString(stream) };
    }

    [Fact]
    public async Task FilesFromTheServerAreAppliedOnlyWhenTheirHashAndPlaceCheckOut()
    {
        var product = new EndpointProductStandIn(Path.Combine(_folder, "product"));
        var paths = new PathHelper(new InstallFolder(_folder));
        var applier = new ServerPayloadApplier(null, product, paths, new CryptoHelper(), new LogcollectorFlags());
        string licences = paths.GetResourcePath(FolderStructure.EsetLicenseFolder);

        await applier.ApplyLicenseManifestAsync("", JsonSerializer.Serialize(new[]
        {
            File("good.lf", "seat"), File("tampered.lf", "seat", hashOf: "other"), File("escape.lf", "seat", location: "../.."),
        }));
        await applier.ApplyLicenseManifestAsync("", JsonSerializer.Serialize(new[] { File("good.lf", "seat") }));
        await Assert.ThrowsAsync<InvalidDataException>(() => applier.ApplyPendingEsetXmlAsync(JsonSerializer.Serialize(File("policy.xml", "<a/>", hashOf: "<b/>"))));

        Assert.Equal(["good.lf"], Directory.GetFiles(licences).Select(Path.GetFileName));
        Assert.False(System.IO.File.Exists(Path.Combine(_folder, "..", "escape.lf")));
        Assert.Equal($"license-add\t{Path.Combine(licences, "good.lf")}{Environment.NewLine}",
            System.IO.File.ReadAllText(Path.Combine(_folder, "product", EndpointProductStandIn.ActionsFile)));
    }

    [Fact]
    public async Task MigrationLockIsHeldByItsOwnerAndALeftOverOneGoesStale()
    {
        Directory.CreateDirectory(_folder);
        var other = new MigrationLock(_folder);
        using (var owner = new MigrationLock(_folder))
        {
            await owner.AcquireAsync(CancellationToken.None);
            Assert.Equal(MigrationLockState.HeldByOtherInstance, other.Check(DateTime.UtcNow));
        }
        Assert.Equal(MigrationLockState.Free, other.Check(DateTime.UtcNow));

        System.IO.File.WriteAllText(Path.Combine(_folder, "migration.lock"), "");
        Assert.Equal(MigrationLockState.Recent, other.Check(DateTime.UtcNow));
        Assert.Equal(MigrationLockState.RemovedStale, other.Check(DateTime.UtcNow + MigrationLock.StaleAfter + TimeSpan.FromSeconds(1)));
        Assert.Equal(MigrationLockState.Free, other.Check(DateTime.UtcNow));
    }
}
