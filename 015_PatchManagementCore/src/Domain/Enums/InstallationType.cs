namespace Patch.Management.Core.Domain.Enums;

/// <summary>Windows' InstallationType value (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion).</summary>
public enum InstallationType
{
    Client
}
