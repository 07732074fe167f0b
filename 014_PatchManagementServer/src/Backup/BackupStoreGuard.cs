using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Server.Backup;

/// <summary>Whether the store folder can be trusted with the store's data: a protected folder (SYSTEM and
/// Administrators only). A missing folder is made only while no data is expected; once the catalogue holds
/// data, a lost folder is not quietly made again empty.</summary>
public sealed class BackupStoreGuard
{
    private readonly BackupStorePaths _paths;
    private readonly IFolderSecurity _security;
    private readonly ILogger<BackupStoreGuard> _logger;

    public BackupStoreGuard(BackupStorePaths paths, IFolderSecurity security, ILogger<BackupStoreGuard> logger)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _security = security ?? throw new ArgumentNullException(nameof(security));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool DataExpected { get; set; }

    public bool Trusted { get; private set; }

    public void EnsureTrusted()
    {
        if (DataExpected && !Directory.Exists(_paths.Store))
        {
            Trusted = false;
            _logger.LogError("The backup store folder {Folder} is missing while the catalogue holds data; the store routes answer 503",
                _paths.Store);
            return;
        }
        Trusted = ProtectedFolders.TryEnsureChild(_security, _paths.Store, out var reason);
        if (!Trusted)
            _logger.LogError("The backup store folder {Folder} is not protected ({Reason}); the store routes answer 503",
                _paths.Store, reason);
    }
}
