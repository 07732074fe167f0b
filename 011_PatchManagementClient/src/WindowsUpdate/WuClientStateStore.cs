using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>What the client keeps between two inventories (<c>json\wu\wu-client.json</c>): the server's collect instructions and the restart clocks.</summary>
public sealed class WuClientStateStore : WuJsonStore<WuClientState>
{
    public WuClientStateStore(IAssemblyPathHelper assemblyPath, ILogger<WuClientStateStore> logger)
        : base(Path.Combine(assemblyPath.GetAssemblyDirectoryPath(), "json", "wu"), "wu-client.json", logger) { }
}
