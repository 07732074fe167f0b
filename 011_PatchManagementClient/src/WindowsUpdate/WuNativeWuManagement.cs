using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Helpers.Registry;
using static Patch.Management.Client.WindowsUpdate.WuInventoryCollector;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Native Windows Update beside this service: who manages it, and its automatic updates switched off
/// (<c>NoAutoUpdate</c>) while a verified policy asks the service to be the only one installing, with
/// the original value kept in <see cref="WuNativeWuBackupStore"/> and put back when the policy stops asking.
/// </summary>
public sealed class WuNativeWuManagement(IRegistryHelper registry, WuNativeWuBackupStore backups, TimeProvider time,
    ILogger<WuNativeWuManagement> logger)
{
    private const string NoAutoUpdate = WuPolicyAuKey + @"\NoAutoUpdate";

    /// <summary>
    /// pm while this service's suppression is in force, else mdm (an MDM update policy), wsus (a WSUS
    /// server the updates come from), disabled (automatic updates off) or windows_update.
    /// </summary>
    public static string ManagedBy(IRegistryHelper registry, WuNativeWuBackup? backup)
    {
        var noAutoUpdate = registry.GetDword(WuPolicyAuKey, "NoAutoUpdate");
        if (backup is not null && noAutoUpdate == 1) return "pm";
        if (registry.GetValueNames(MdmUpdatePolicyKey).Count > 0) return "mdm";
        if (registry.GetDword(WuPolicyAuKey, "UseWUServer") == 1 && !string.IsNullOrWhiteSpace(registry.GetString(WuPolicyKey, "WUServer")))
            return "wsus";
        return noAutoUpdate == 1 ? "disabled" : "windows_update";
    }

    /// <summary>Switches native automatic updates off (<paramref name="suppress"/>) or back to what they were.</summary>
    public void Apply(bool suppress)
    {
        var backup = backups.Load(out var status);
        if (suppress && backup is null)
        {
            // Without a readable backup of the original there is nothing to put back later: leave the host as it is.
            if (status != AtomicReadStatus.Missing)
            {
                logger.LogWarning("Native Windows Update is left on: its backup {Path} does not read ({Status})", backups.FilePath, status);
                return;
            }
            backups.Save(new WuNativeWuBackup { TakenAt = time.GetUtcNow(), NoAutoUpdate = registry.GetDword(WuPolicyAuKey, "NoAutoUpdate") });
            if (registry.SetDword(NoAutoUpdate, 1))
                logger.LogInformation("Native Windows Update automatic updates suppressed by the signed policy");
            else
                logger.LogWarning("Native Windows Update could not be suppressed: {Key} was not written", NoAutoUpdate);
        }
        else if (!suppress && backup is not null)
        {
            var restored = backup.NoAutoUpdate is { } value ? registry.SetDword(NoAutoUpdate, value) : registry.DeleteValue(NoAutoUpdate);
            if (!restored)
            {
                logger.LogWarning("Native Windows Update settings could not be restored; trying again at the next run");
                return;
            }
            backups.Delete();
            logger.LogInformation("Native Windows Update settings restored");
        }
    }
}
