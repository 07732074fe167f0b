using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.Helpers.File;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The Windows Update policy values as they were before the service suppressed native Windows Update
/// (<c>json\wu\wu-native-backup.json</c>); present exactly while the suppression is in force.
/// </summary>
public sealed class WuNativeWuBackupStore : WuJsonStore<WuNativeWuBackup>
{
    public WuNativeWuBackupStore(IAssemblyPathHelper assemblyPath, ILogger<WuNativeWuBackupStore> logger)
        : base(Path.Combine(assemblyPath.GetAssemblyDirectoryPath(), "json", "wu"), "wu-native-backup.json", logger) { }

    /// <summary>The backup; null when none was taken or it does not read.</summary>
    public WuNativeWuBackup? Load(out AtomicReadStatus status) => Read(out status);
}

/// <summary>The original values of the policy the suppression sets; null where the value was absent.</summary>
public sealed class WuNativeWuBackup
{
    public DateTimeOffset TakenAt { get; set; }
    public int? NoAutoUpdate { get; set; }
}
