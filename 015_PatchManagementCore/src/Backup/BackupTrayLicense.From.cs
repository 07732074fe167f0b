using Patch.Management.Core.Licensing;

namespace Patch.Management.Core.Backup;

// Kept apart from the tray DTOs, which the net48 trays build without the licence types.
public sealed partial class BackupTrayLicense
{
    public static BackupTrayLicense From(PmLicenseSnapshot snapshot) => new()
    {
        Licensed = snapshot.Licensed,
        Features = [.. snapshot.Features],
        ExpiresMs = snapshot.ExpiresAt?.ToUnixTimeMilliseconds(),
        Source = snapshot.Source,
    };
}
