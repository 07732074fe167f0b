using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;

namespace Guardian.Client.Service.Processors;

/// <summary>The endpoint product's licence files from the server; the wire hands them to the payload applier.</summary>
public class ClientLicenseProcessor(IServerWireProcessor wire) : IClientLicenseProcessor
{
    public Task SyncEsetLicensesUpdates(CancellationToken ct = default) => wire.DispatchAsync("", ConnectionEnum.SyncEsetLicenses, ct);
}
