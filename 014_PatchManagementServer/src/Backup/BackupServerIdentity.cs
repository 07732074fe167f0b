using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>The backup server's key agreement key, kept sealed in the protected auth folder
/// (<c>backup-server-key.dat</c>). Made on first use; a key file that is there but does not open is
/// never replaced (that would make every device enroll again), the backup routes answer 503 instead.</summary>
public sealed class BackupServerIdentity
{
    private const string FileName = "backup-server-key.dat";
    private const string Purpose = "pm3:backup-server-key:v1";

    private readonly AuthFolder _folder;
    private readonly ILogger<BackupServerIdentity> _logger;
    private readonly object _gate = new();
    private BackupServerKey? _key;

    public BackupServerIdentity(AuthFolder folder, ILogger<BackupServerIdentity> logger)
    {
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The key, or null while it cannot be read or made.</summary>
    public BackupServerKey? Key
    {
        get
        {
            lock (_gate)
                return _key ??= Load();
        }
    }

    private BackupServerKey? Load()
    {
        try
        {
            var status = _folder.TryRead(FileName, Purpose, out var pkcs8, out var problem);
            if (status == AuthFileStatus.Ok)
            {
                if (BackupServerKey.TryImport(pkcs8, out var stored))
                    return stored;
                problem = "not a P-256 key";
            }
            else if (status == AuthFileStatus.Absent)
            {
                var fresh = BackupServerKey.Create();
                _folder.Write(FileName, Purpose, fresh.Export());
                _logger.LogInformation("Backup server key {KeyId} created", fresh.KeyId);
                return fresh;
            }
            _logger.LogError("The backup server key {File} does not open ({Problem}); the backup routes answer 503",
                FileName, problem ?? status.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("The backup server key cannot be read or written ({Message})", e.Message);
        }
        return null;
    }
}
