/*
 * BackupRoute marks a method with its required BackupAuthKind and implements ILanNonceOwner.
 * BackupIngest is a data-free marker for methods.
 */
using Patch.Management.Server.Auth;

namespace Patch.Management.Server.Backup;

[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
public sealed class BackupRouteAttribute(BackupAuthKind kind) : System.Attribute, ILanNonceOwner
{
    public BackupAuthKind Kind { get; } = kind;
}

[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
public sealed class BackupIngestAttribute : System.Attribute;
