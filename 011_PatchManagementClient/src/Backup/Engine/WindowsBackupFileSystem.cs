using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>
/// The Windows side of the backup's file system: folder and file ids from the volume (serial number
/// and file index) and SeBackupPrivilege for the service's token.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsBackupFileSystem : BackupFileSystem
{
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint SePrivilegeEnabled = 0x2;
    private const uint TokenAdjustPrivileges = 0x20, TokenQuery = 0x8;
    private const int ErrorNotAllAssigned = 1300;

    public override bool TryEnableBackupPrivilege(out string? reason)
    {
        reason = null;
        if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, TokenAdjustPrivileges | TokenQuery, out var token))
        {
            reason = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }
        using (token)
        {
            var privileges = new TokenPrivileges { Count = 1, Attributes = SePrivilegeEnabled };
            if (!LookupPrivilegeValue(null, "SeBackupPrivilege", out privileges.Luid)
                || !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
            {
                reason = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }
            // AdjustTokenPrivileges succeeds without the privilege when the token does not hold it.
            if (Marshal.GetLastWin32Error() == ErrorNotAllAssigned)
            {
                reason = "the service account does not hold SeBackupPrivilege";
                return false;
            }
            return true;
        }
    }

    protected override string? FolderIdentity(string path)
    {
        using var handle = CreateFile(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open,
            FileFlagBackupSemantics, IntPtr.Zero);
        return handle.IsInvalid ? null : FileIdentity(handle, out _);
    }

    protected override string? FileIdentity(SafeFileHandle file, out int links)
    {
        links = 1;
        if (!GetFileInformationByHandle(file, out var info))
            return null;
        links = (int)info.NumberOfLinks;
        return $"{info.VolumeSerialNumber:x8}:{info.FileIndexHigh:x8}{info.FileIndexLow:x8}";
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivileges state,
        uint length, IntPtr previous, IntPtr returned);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
    private static extern SafeFileHandle CreateFile(string name, uint access, FileShare share, IntPtr security, FileMode mode,
        uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation info);
}
