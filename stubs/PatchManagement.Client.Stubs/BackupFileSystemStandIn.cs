// Stands in for the Windows side of the backup's file system (011 WindowsBackupFileSystem: volume
// serial and file index from GetFileInformationByHandle, SeBackupPrivilege) off Windows: a folder's
// and a file's identity is its device and inode number and its name count the link count, read with
// statx(2); there is no backup privilege, so files are read with the service's own rights.
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Patch.Management.Client.Backup.Engine;

namespace Patch.Management.Client.Stubs;

public sealed class BackupFileSystemStandIn : BackupFileSystem
{
    private const int AtFdCwd = -100, AtEmptyPath = 0x1000, AtSymlinkNoFollow = 0x100;
    private const uint BasicStats = 0x7ff;

    public override bool TryEnableBackupPrivilege(out string? reason)
    {
        reason = "there is no backup privilege off Windows";
        return false;
    }

    protected override string? FolderIdentity(string path) => Identity(AtFdCwd, path, AtSymlinkNoFollow, out _);

    protected override string? FileIdentity(SafeFileHandle file, out int links)
    {
        var added = false;
        try
        {
            file.DangerousAddRef(ref added);
            return Identity((int)file.DangerousGetHandle(), string.Empty, AtEmptyPath, out links);
        }
        finally
        {
            if (added) file.DangerousRelease();
        }
    }

    // struct statx: stx_nlink at 16, stx_ino at 32, stx_dev_major/minor at 136/140.
    private static string? Identity(int dir, string path, int flags, out int links)
    {
        var buffer = new byte[256];
        links = 1;
        if (statx(dir, path, flags, BasicStats, buffer) != 0)
            return null;
        links = (int)BitConverter.ToUInt32(buffer, 16);
        return $"{BitConverter.ToUInt32(buffer, 136)}:{BitConverter.ToUInt32(buffer, 140)}:{BitConverter.ToUInt64(buffer, 32)}";
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(int dirfd, string path, int flags, uint mask, byte[] buffer);
}
