/*
 * Mirrors a native ARP table row in sequential layout. The physical address is a fixed 8-byte
 * array, of which dwPhysAddrLen bytes are used.
 */
using System.Runtime.InteropServices;

namespace Guardian.Core.Helpers.Arp;

/// <summary>
/// Represents the ipnet row.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct MIB_IPNETROW
{
    public int dwIndex;
    public int dwPhysAddrLen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] bPhysAddr;
    public uint dwAddr;
    public int dwType;
}
