using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Guardian.Core.Helpers.Arp;

/// <summary>Reads the IPv4 neighbour (ARP) table of this computer.</summary>
public static class ArpTable
{
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

    /// <summary>
    /// Every valid row: the IPv4 address, the MAC address it answers with and the row type.
    /// Empty off Windows.
    /// </summary>
    public static List<(IPAddress Address, PhysicalAddress Mac, MibIpNetType Type)> GetEntries()
    {
        var entries = new List<(IPAddress, PhysicalAddress, MibIpNetType)>();
        if (!OperatingSystem.IsWindows()) return entries;

        var size = 0;
        var result = GetIpNetTable(IntPtr.Zero, ref size, false);
        if (result != ErrorInsufficientBuffer) return entries;

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            result = GetIpNetTable(buffer, ref size, true);
            if (result != 0) throw new System.ComponentModel.Win32Exception(result);

            // The table is a row count followed by the rows.
            var count = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf<MIB_IPNETROW>();
            var rowPointer = buffer + sizeof(int);
            for (var i = 0; i < count; i++, rowPointer += rowSize)
            {
                var row = Marshal.PtrToStructure<MIB_IPNETROW>(rowPointer);
                var type = (MibIpNetType)row.dwType;
                if (type == MibIpNetType.Invalid) continue;
                var mac = row.bPhysAddr.Take(Math.Clamp(row.dwPhysAddrLen, 0, 8)).ToArray();
                entries.Add((new IPAddress(row.dwAddr), new PhysicalAddress(mac), type));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        return entries;
    }
}
