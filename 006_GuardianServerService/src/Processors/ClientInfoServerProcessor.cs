using System.Text.Json;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using NodeType = Guardian.EfCore.Models.ClientInfo.Type;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Sends the inventory (every client and device row, each client with its devices; the custom
/// scan ranges are no clients) to the portal, after the device retention.
/// </summary>
public sealed class ClientInfoServerProcessor(IClientInfoRepository clients, PortalCalls portal) : IClientInfoServerProcessor
{
    public const string Route = "/clientinfo";

    private readonly TaskRecord _record = new(TaskEnum.SendClientInfo, Route);

    public TaskInformation GetTaskInformation() => _record.Information;

    public Task SendClientInfo() => _record.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.SendClientInfo)) return false;

        await clients.CheckDeviceRetention();
        List<ClientInfo> inventory = await clients.GetClientInfosExcludingType(NodeType.CustomRange);
        ILookup<string, DeviceInfo> devices = (await clients.GetDeviceInfos()).ToLookup(d => d.Hostname ?? "", StringComparer.OrdinalIgnoreCase);
        foreach (ClientInfo client in inventory)
            client.DeviceInfos = devices[client.Hostname ?? ""].ToList();

        await portal.Upload(Route, JsonSerializer.Serialize(inventory), $"clientinfo-{DateTime.UtcNow:yyyyMMddHHmmss}.json");
        return true;
    });
}
