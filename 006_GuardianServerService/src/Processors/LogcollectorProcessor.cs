using Guardian.Core.Helpers.Directory;
using Guardian.Core.Helpers.File;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Sends each log-collector file the clients uploaded (<c>Logcollector/host/file</c>) to the
/// portal, base64-encoded, with its host and time; a sent file is deleted and its client's last
/// sent time set.
/// </summary>
public sealed class LogcollectorProcessor(IClientInfoRepository clients, PortalCalls portal, IPathHelper paths,
    IDirectoryHelper directories, IFileHelper files) : ILogcollectorProcessor
{
    public const string Route = "/logcollector";

    private readonly TaskRecord _record = new(TaskEnum.SendLogcollector, Route);

    public TaskInformation GetTaskInformation() => _record.Information;

    public Task SendLogcollector() => _record.Run(async () =>
    {
        if (!portal.Licensed(TaskEnum.SendLogcollector)) return false;

        string root = paths.GetResourcePath(FolderStructure.LogcollectorJsonFolder);
        if (!directories.Exists(root)) return true;
        foreach (string hostFolder in directories.GetDirectories(root, "*", SearchOption.TopDirectoryOnly))
        {
            string host = paths.GetFileName(hostFolder);
            foreach (string file in directories.GetFiles(hostFolder, "*", SearchOption.TopDirectoryOnly).Order())
            {
                string timeStamp = files.GetLastWriteTimeUtc(file).ToString("o");
                await portal.Upload(Route, Convert.ToBase64String(files.ReadAllBytes(file)), paths.GetFileName(file), host, timeStamp);
                files.Delete(file);

                ClientInfo client = await clients.GetClientInfoByHostName(host, null);
                if (client is not null)
                {
                    client.LogcollectorLastSent = DateTime.UtcNow;
                    await clients.AddorUpdateClientInfo(client);
                }
            }
        }
        return true;
    });
}
