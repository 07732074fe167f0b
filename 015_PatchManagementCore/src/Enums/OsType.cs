namespace Patch.Management.Core.Enums;

/// <summary>The kind of Windows a client runs.</summary>
public enum OsType
{
    OsClient,
    /// <summary>Windows Server, domain controllers included.</summary>
    OsServer
}
