using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// The policy XML the server staged for this client (advanced configuration, device control); the
/// wire applies it and acknowledges it.
/// </summary>
public class ClientEsetXmlProcessor(IServerWireProcessor wire) : IClientEsetXmlProcessor
{
    public Task SyncAndAddClientXml(CancellationToken ct = default) => wire.DispatchAsync("", ConnectionEnum.SyncEsetSettingsXml, ct);

    public Task SyncDeviceControlXml(CancellationToken ct = default) => wire.DispatchAsync("", ConnectionEnum.SyncDeviceControlXml, ct);
}
