// Stand-in: replaces Win32API of the Windows-only xDeviceToolsLib (P/Invoke declarations for
// user32 GetSystemMenu/AppendMenu, iphlpapi SendARP/GetIpNetTable and the SetupAPI structures).
// The ARP functions read the kernel's ARP cache in /proc/net/arp and never send a packet; there
// is no system menu under Mono's X11 driver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace xDeviceToolsLib
{
    public static class Win32API
    {
        public const int WM_SYSCOMMAND = 0x0112;

        public const int NO_ERROR = 0;
        public const int ERROR_BAD_NET_NAME = 67;
        public const int ERROR_INVALID_PARAMETER = 87;
        public const int ERROR_BUFFER_OVERFLOW = 111;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        public const int ERROR_NO_DATA = 232;

        /// <summary>
        /// SP_DEVINFO_DATA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;

            /// <summary>
            /// With setSize true, cbSize holds the marshalled size of the structure.
            /// </summary>
            public DEVINFO_DATA(bool setSize)
            {
                this.cbSize = setSize ? (uint)Marshal.SizeOf(typeof(DEVINFO_DATA)) : 0;
                this.ClassGuid = Guid.Empty;
                this.DevInst = 0;
                this.Reserved = UIntPtr.Zero;
            }
        }

        /// <summary>
        /// One row of the ARP table as iphlpapi lays it out (24 bytes). dwAddr holds the
        /// in_addr bytes, i.e. the address in network byte order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_IPNETROW
        {
            public int dwIndex;
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] bPhysAddr;
            public int dwAddr;
            public int dwType;
        }

        public const int MIB_IPNET_TYPE_DYNAMIC = 3;
        public const int MIB_IPNET_TYPE_STATIC = 4;

        [Flags]
        public enum DIGCF
        {
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
        }

        /// <summary>
        /// There is no system menu under Mono's X11 driver: returns 0 (no menu handle).
        /// </summary>
        public static int GetSystemMenu(int hWnd, int bRevert)
        {
            return 0;
        }

        /// <summary>
        /// There is no system menu under Mono's X11 driver: returns 0 (nothing appended).
        /// </summary>
        public static int AppendMenu(int hMenu, int flags, int id, string text)
        {
            return 0;
        }

        /// <summary>
        /// Looks DestIP (network byte order, as iphlpapi takes it) up in the kernel's ARP cache;
        /// no request is sent. SrcIP is not used. On success fills pMacAddr, sets PhyAddrLen to
        /// the number of bytes written and returns NO_ERROR; ERROR_BAD_NET_NAME when there is no
        /// complete entry, ERROR_BUFFER_OVERFLOW when PhyAddrLen or the array is too small,
        /// ERROR_INVALID_PARAMETER when pMacAddr is null.
        /// </summary>
        public static int SendARP(int DestIP, int SrcIP, byte[] pMacAddr, ref uint PhyAddrLen)
        {
            if (pMacAddr == null)
            {
                return ERROR_INVALID_PARAMETER;
            }

            byte[] wanted = BitConverter.GetBytes(DestIP);
            foreach (ArpEntry entry in ArpCache.Read())
            {
                if (entry.Address[0] == wanted[0] && entry.Address[1] == wanted[1]
                    && entry.Address[2] == wanted[2] && entry.Address[3] == wanted[3])
                {
                    if (PhyAddrLen < entry.Mac.Length || pMacAddr.Length < entry.Mac.Length)
                    {
                        return ERROR_BUFFER_OVERFLOW;
                    }
                    Array.Copy(entry.Mac, pMacAddr, entry.Mac.Length);
                    PhyAddrLen = (uint)entry.Mac.Length;
                    return NO_ERROR;
                }
            }
            return ERROR_BAD_NET_NAME;
        }

        /// <summary>
        /// Writes the complete entries of /proc/net/arp to pIpNetTable as MIB_IPNETTABLE: a
        /// 32-bit entry count followed by the MIB_IPNETROW rows. When pIpNetTable is zero or
        /// pdwSize is too small, sets pdwSize to the size needed and returns
        /// ERROR_INSUFFICIENT_BUFFER. Returns ERROR_NO_DATA when the table is empty (as Windows
        /// does) and NO_ERROR on success. bOrder sorts the rows by address.
        /// </summary>
        public static int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder)
        {
            List<ArpEntry> entries = ArpCache.Read();
            if (entries.Count == 0)
            {
                return ERROR_NO_DATA;
            }
            if (bOrder)
            {
                entries.Sort((a, b) => ArpCache.HostOrder(a.Address).CompareTo(ArpCache.HostOrder(b.Address)));
            }

            int rowSize = Marshal.SizeOf(typeof(MIB_IPNETROW));
            int needed = 4 + entries.Count * rowSize;
            if (pIpNetTable == IntPtr.Zero || pdwSize < needed)
            {
                pdwSize = needed;
                return ERROR_INSUFFICIENT_BUFFER;
            }

            Marshal.WriteInt32(pIpNetTable, entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                ArpEntry entry = entries[i];
                MIB_IPNETROW row = new MIB_IPNETROW();
                row.dwIndex = entry.InterfaceIndex;
                row.dwPhysAddrLen = entry.Mac.Length;
                row.bPhysAddr = new byte[8];
                Array.Copy(entry.Mac, row.bPhysAddr, Math.Min(entry.Mac.Length, 8));
                row.dwAddr = BitConverter.ToInt32(entry.Address, 0);
                row.dwType = entry.Permanent ? MIB_IPNET_TYPE_STATIC : MIB_IPNET_TYPE_DYNAMIC;
                Marshal.StructureToPtr(row, new IntPtr(pIpNetTable.ToInt64() + 4 + i * rowSize), false);
            }
            return NO_ERROR;
        }

        /// <summary>
        /// Releases a set made by DeviceUtils.CreateDeviceInfoSet; false when the handle is not
        /// an open set.
        /// </summary>
        public static bool SetupDiDestroyDeviceInfoList(UIntPtr DeviceInfoSet)
        {
            return DeviceUtils.ReleaseDeviceInfoSet(DeviceInfoSet);
        }

        private class ArpEntry
        {
            public byte[] Address;
            public byte[] Mac;
            public bool Permanent;
            public int InterfaceIndex;
        }

        /// <summary>
        /// Reads the kernel's IPv4 ARP cache. Columns: IP address, HW type, Flags, HW address,
        /// Mask, Device. Only complete entries (ATF_COM, 0x2) are kept; ATF_PERM (0x4) marks a
        /// static one.
        /// </summary>
        private static class ArpCache
        {
            private const string _Path = "/proc/net/arp";
            private const int _ATF_COM = 0x02;
            private const int _ATF_PERM = 0x04;

            public static List<ArpEntry> Read()
            {
                List<ArpEntry> entries = new List<ArpEntry>();
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(_Path);
                }
                catch (Exception)
                {
                    return entries;
                }

                for (int i = 1; i < lines.Length; i++)
                {
                    string[] fields = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length < 6)
                    {
                        continue;
                    }

                    IPAddress address;
                    int flags;
                    if (!IPAddress.TryParse(fields[0], out address) || address.GetAddressBytes().Length != 4)
                    {
                        continue;
                    }
                    if (!int.TryParse(fields[2].Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out flags)
                        || (flags & _ATF_COM) == 0)
                    {
                        continue;
                    }
                    byte[] mac = ParseMac(fields[3]);
                    if (mac == null)
                    {
                        continue;
                    }

                    ArpEntry entry = new ArpEntry();
                    entry.Address = address.GetAddressBytes();
                    entry.Mac = mac;
                    entry.Permanent = (flags & _ATF_PERM) != 0;
                    entry.InterfaceIndex = InterfaceIndex(fields[5]);
                    entries.Add(entry);
                }
                return entries;
            }

            public static uint HostOrder(byte[] address)
            {
                return ((uint)address[0] << 24) | ((uint)address[1] << 16) | ((uint)address[2] << 8) | address[3];
            }

            private static byte[] ParseMac(string text)
            {
                string[] parts = text.Split(':');
                if (parts.Length == 0 || parts.Length > 8)
                {
                    return null;
                }
                byte[] mac = new byte[parts.Length];
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mac[i]))
                    {
                        return null;
                    }
                }
                return mac;
            }

            private static int InterfaceIndex(string device)
            {
                try
                {
                    return int.Parse(File.ReadAllText("/sys/class/net/" + device + "/ifindex").Trim(), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
    }
}
