/*
 * Watches the local network for devices stuck in upgrade mode and reports each one through
 * OnDeviceFound with its MAC address, model and type. Start launches two background threads. One
 * listens for BOOTP requests on UDP port 67 and reads the MAC, server name and vendor area from
 * the packet itself. The other listens on TFTP port 69 and, because TFTP carries no hardware
 * address, looks up the sender's MAC in the Windows ARP table. Both loops run while _bStarted is
 * set; Stop clears it, closes the shared sockets to break a blocked receive, then waits briefly
 * and aborts the threads. SendDummyTFTP is a standalone static probe that needs no running
 * monitor.
 */
#region Namespace Declarations

using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using xDeviceToolsLib;

#endregion

namespace cytaVel
{
    public class MonitorStuckInUpgrade
    {
        #region Public Events Members

        /// <summary>
        /// Invoked on the BOOTP or TFTP listener thread, not on the thread that called Start.
        /// MacAddress is upper-case, colon-separated hex. DeviceModel and DeviceType are empty when
        /// the TFTP listener reports a packet with opcode 4, because only opcode 1 packets are
        /// parsed for version text.
        /// </summary>
        public delegate void OnDeviceFoundHandler(string MacAddress, string DeviceModel, string DeviceType);

        public event OnDeviceFoundHandler OnDeviceFound;

        #endregion

        #region Public Types

        /// <summary>
        /// Mirrors the fixed BOOTP header in field order, so Marshal.SizeOf gives 300 bytes: 28
        /// bytes of scalar fields, then the 16-byte client hardware address, 64-byte server name,
        /// 128-byte file name and 64-byte vendor area. The bytes are copied as received, so the
        /// multi-byte integer fields hold network-order data read in host order; the listener reads
        /// only the byte arrays.
        /// </summary>
        public struct _BootPPacket
        {
            public byte ucOp;
            public byte ucHType;
            public byte ucHLen;
            public byte ucHops;
            public uint ulXID;
            public ushort usSecs;
            public ushort usFlags;
            public uint ulCIAddr;
            public uint ulYIAddr;
            public uint ulSIAddr;
            public uint ulGIAddr;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] pucCHAddr;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] pcSName;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] pcFile;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] pucVend;
        }

        #endregion

        #region Private Data Members

        /// <summary>
        /// Null when no listener of that kind is running. Start creates a thread only while its
        /// field is null; Stop and the BOOTP error path reset it.
        /// </summary>
        private System.Threading.Thread _MonitorBOOTPThread = null;
        private System.Threading.Thread _MonitorTFTPThread = null;

        /// <summary>
        /// Each listener thread creates its own socket, and the socket is shared with Stop, which
        /// closes it so that a pending ReceiveFrom fails at once. The owning thread's finally block
        /// also closes the socket and nulls the field.
        /// </summary>
        private Socket _BootPSocket = null;
        private Socket _TFTPSocket = null;

        /// <summary>
        /// Checked by both listener loops on every pass. Once it is cleared, a loop waiting on a
        /// timeout exits after at most one timeout (1 s for BOOTP, 15 s for TFTP), and the BOOTP
        /// error path does not restart itself.
        /// </summary>
        private bool _bStarted;

        #endregion

        #region Public Functions

        /// <summary>
        /// Starts each listener thread only if it is not already running, so calling Start twice
        /// creates no duplicates. Returns false if a thread could not be created; _bStarted stays
        /// set only on success. It is set before the threads start, since each listener loop runs
        /// only while it is set.
        /// </summary>
        public bool Start()
        {
            _bStarted = true;
            try
            {
                if (_MonitorBOOTPThread == null)
                {
                    _MonitorBOOTPThread = new System.Threading.Thread(_MonitorBOOTPThreadFunction);
                    _MonitorBOOTPThread.Name = "MonitorStuckInUpgrade(BOOTP) Thread";
                    _MonitorBOOTPThread.Start();
                }

                if (_MonitorTFTPThread == null)
                {
                    _MonitorTFTPThread = new System.Threading.Thread(_MonitorTFTPThreadFunction);
                    _MonitorTFTPThread.Name = "MonitorStuckInUpgrade(TFTP) Thread";
                    _MonitorTFTPThread.Start();
                }
            }
            catch (Exception)
            {
                _bStarted = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the run flag first, so the failed receive caused by closing a socket ends the
        /// BOOTP listener instead of restarting it. Each thread gets up to 500 ms to finish before
        /// Abort. Every step swallows its own exceptions, so a failure in one step does not skip
        /// the rest.
        /// </summary>
        public void Stop()
        {
            _bStarted = false;

            try
            {
                if (_BootPSocket != null)
                {
                    _BootPSocket.Close();
                    _BootPSocket = null;
                }
            }
            catch (Exception)
            {
            }
            
            try
            {
                if (_TFTPSocket != null)
                {
                    _TFTPSocket.Close();
                    _TFTPSocket = null;
                }
            }
            catch (Exception)
            {
            }

            if (_MonitorBOOTPThread != null)
            {
                try
                {
                    _MonitorBOOTPThread.Join(500);
                }
                catch (Exception)
                {
                }
                
                try
                {
                    _MonitorBOOTPThread.Abort();
                }
                catch (Exception)
                {
                }

                _MonitorBOOTPThread = null;
            }


            if (_MonitorTFTPThread != null)
            {
                try
                {
                    _MonitorTFTPThread.Join(500);
                }
                catch (Exception)
                {
                }

                try
                {
                    _MonitorTFTPThread.Abort();
                }
                catch (Exception)
                {
                }

                _MonitorTFTPThread = null;
            }
        }

        /// <summary>
        /// Sends a five-byte TFTP DATA packet (block 1, one payload byte 0xFF) twice to the given
        /// address on UDP port 13633. Returns true if any datagram arrives on the same socket
        /// within 5 seconds, and false on timeout or a receive error. An address that
        /// IPAddress.Parse rejects throws before the try, so the caller gets the exception rather
        /// than false.
        /// </summary>
        public static bool SendDummyTFTP(string IPAddressString)
        {
            //Response - Forced version
            UdpClient UDPClient = new UdpClient();
            UDPClient.Client.ReceiveTimeout = 5000;
            byte[] buffer = new byte[]{0x00,0x03,0x00,0x01,0xFF};
            UDPClient.EnableBroadcast = true;
            buffer[0] = 0x00; buffer[1] = 0x03;		// operation code (0x03 = TFTP_DATA)
			buffer[2] = 0x00; buffer[3] = 0x01;
            buffer[4] = 0xFF;

            // Broadcast is enabled on the socket, so a broadcast address string can be passed as
            // well as a single host.
            UDPClient.Send(buffer, buffer.Length, new IPEndPoint(IPAddress.Parse(IPAddressString), 13633));
            UDPClient.Send(buffer, buffer.Length, new IPEndPoint(IPAddress.Parse(IPAddressString), 13633));
                                
            try
            {
                // Use the endpoint instead of '*' so that we do not get unexpected responses from other devices
                IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);

                // Call receive so that the packet does not have RST being sent back when we close the socket.
                byte[] receiveBytes = UDPClient.Receive(ref RemoteIpEndPoint);                
            }
            catch (Exception)
            {
                // Reached both when the 5-second ReceiveTimeout runs out and on any other receive
                // failure; the content of a reply is never checked.
                return false;
            }
            finally
            {
                // Runs on both outcomes, so the socket is released whether or not a reply came.
                UDPClient.Close();
            }

            return true;
        }
        #endregion

        #region Private Functions

        /// <summary>
        /// Runs on the BOOTP thread. It binds a UDP socket to port 67 on all interfaces and turns
        /// each received request that passes three filters into an OnDeviceFound call. The 1-second
        /// ReceiveTimeout makes ReceiveFrom return regularly, so the loop sees a cleared _bStarted.
        /// Other receive errors, including the one raised when Stop closes the socket, leave the
        /// loop through the outer catch.
        /// </summary>
        private void _MonitorBOOTPThreadFunction()
        {
            int port = 67;

            _BootPSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            try
            {
                IPEndPoint ipep = new IPEndPoint(IPAddress.Any, port);
                _BootPSocket.ReceiveTimeout = 1000;
                // allow multiple sockets use the same port number
                _BootPSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                _BootPSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                _BootPSocket.Bind(ipep);
                // Starts as the local endpoint only to satisfy ReceiveFrom's ref parameter; each
                // call overwrites it with the sender's address, which the log lines read.
                EndPoint endpoint = ipep;

                TraceLogger.LogInfo("Ready to receive (BOOTP)...", "MonitorStuckInUpgrade", "_MonitorBOOTPThreadFunction");
                while (_bStarted == true)
                {
                    // Create the same 1024 byte byte[] each time we want to receive data 
                    byte[] data = new byte[1024];
                    int recv;
                    try
                    {
                        // Receive all data 
                        recv = _BootPSocket.ReceiveFrom(data, ref endpoint);
                    }
                    catch(SocketException ex)
                    {
                        if (ex.SocketErrorCode == SocketError.TimedOut)
                        {
                            continue;
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    string stringData = Encoding.ASCII.GetString(data);

                    // Logged for every datagram, before any filtering.
                    TraceLogger.LogInfo("Stuck In Upgrade " + ((IPEndPoint)endpoint).Address.ToString(), "MonitorStuckInUpgrade", "_MonitorBOOTPThreadFunction");

                    // Remember to free it or else we'll have
                    // a memory leak!
                    int packetSize = Marshal.SizeOf(typeof(_BootPPacket));
                    // The 300-byte header always fits the 1024-byte receive buffer, so this guard
                    // skips a packet only if the struct grows past it.
                    if (packetSize > data.Length)
                    {
                        continue;
                    }
                    IntPtr buffer = Marshal.AllocHGlobal(packetSize);

                    // Copy the array to unmanaged memory (bytes past recv are zero).
                    Marshal.Copy(data, 0, buffer, packetSize);

                    // Everything is set, call the method!
                    _BootPPacket boot = (_BootPPacket)Marshal.PtrToStructure(buffer, typeof(_BootPPacket));
                    // PtrToStructure builds new managed arrays for the ByValArray fields, so boot
                    // stays usable after the unmanaged block is freed.
                    Marshal.FreeHGlobal(buffer);

                    // Byte 4 is the first byte after the four-byte DHCP magic cookie, where a DHCP
                    // request normally carries option 53 (message type). Packets with 53 there are
                    // treated as ordinary DHCP traffic and ignored, so only other requests go on
                    // to the MAC check.
                    if (boot.pucVend[4] != 53)
                    {
                        // Not a DHCP packet lets see who it is, we only want someone who's stuck in Upgrade mode
                        string mac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                            boot.pucCHAddr[0], boot.pucCHAddr[1], boot.pucCHAddr[2], boot.pucCHAddr[3], boot.pucCHAddr[4], boot.pucCHAddr[5]);

                        // Only hardware addresses that begin with this three-byte prefix are
                        // considered; the comparison ignores case, although the formatted string
                        // is already upper case.
                        if (mac.StartsWith("00:0A:4F:", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            string hostName = ASCIIEncoding.ASCII.GetString(boot.pcSName, 0, boot.pcSName.Length);
                            // Cuts the server-name field at its first NUL; a name that fills all
                            // 64 bytes has none and is kept whole.
                            if (hostName.IndexOf('\0') >= 0)
                                hostName = hostName.Remove(hostName.IndexOf('\0'));

                            // The NUL-trimmed server-name field must start with this text,
                            // compared after lower-casing.
                            if (hostName.ToLower().StartsWith("boost.io_ed") == true)
                            {
                                string type = "";
                                string model = "";

                                // Decodes all 64 vendor bytes, trailing NULs included, so the
                                // string is never empty and this test always passes. The regex is
                                // anchored only at the start, so padding after the version text
                                // does not block a match.
                                string versionString = System.Text.ASCIIEncoding.ASCII.GetString(boot.pucVend);

                                if (string.IsNullOrEmpty(versionString) == false)
                                {
                                    // Example: vendor text "F1V2.10ED100X|UPG" gives ver "2.10",
                                    // Model "100", type "X" and upgstage "UPG". Model takes digits
                                    // greedily, so type begins at the first letter or comma. Only
                                    // Model and type are used, and the event gets model "ED-100".
                                    // Text that does not begin with F followed by the V and ED
                                    // markers skips the packet.
                                    System.Text.RegularExpressions.Regex regVersion = new System.Text.RegularExpressions.Regex(@"^F(?<fwtype>[0-9]*)V(?<ver>[0-9]*\.[0-9]*)ED(?<Model>[0-9]*)(?<type>[A-Z,0-9]*)[\|]*(?<upgstage>[A-Z]*)");
                                    System.Text.RegularExpressions.Match matchVerion = regVersion.Match(versionString);
                                    if (matchVerion.Success == false)
                                    {
                                        // Regular expression doesn't match ignore it
                                        continue;
                                    }
                                    type = matchVerion.Groups["type"].Value;

                                    model = "ED-" + matchVerion.Groups["Model"].Value;
                                }
                                if (OnDeviceFound != null)
                                {
                                    OnDeviceFound(mac, model, type);
                                }
                                TraceLogger.LogInfo(">> " + mac + " " + hostName + ((IPEndPoint)endpoint).Address.ToString(), "MonitorStuckInUpgrade", "_MonitorBOOTPThreadFunction");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On any unexpected error the BOOTP thread reference is cleared and Start is
                // called again, which creates a new BOOTP thread if the monitor is still running.
                // A port that could not be bound is not tried again at once, or each new thread
                // would fail the same way.
                _MonitorBOOTPThread = null;
                if ((_bStarted == true) && (_BootPSocket != null) && _BootPSocket.IsBound)
                {
                    // Start creates only a new BOOTP thread here, because _MonitorTFTPThread is
                    // still non-null; the new thread opens its own socket on port 67.
                    this.Start();
                }
            }
            finally
            {
                // Also runs on a normal exit after _bStarted is cleared.
                if (_BootPSocket != null)
                {
                    _BootPSocket.Close();
                    _BootPSocket = null;
                }
            }
        }

        /// <summary>
        /// Runs on the TFTP thread. It binds UDP port 69 on all interfaces and reports a device
        /// whose read request or acknowledgement comes from a MAC address with the expected prefix.
        /// The MAC comes from the ARP entry for the sender's IP, and a sender with no entry is
        /// skipped. Unlike the BOOTP listener, an unexpected error ends this thread without a
        /// restart.
        /// </summary>
        private void _MonitorTFTPThreadFunction()
        {
            int port = 69;

            try
            {
                _TFTPSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                IPEndPoint ipep = new IPEndPoint(IPAddress.Any, port);
                _TFTPSocket.ReceiveTimeout = 15000;
                // allow multiple sockets use the same port number
                _TFTPSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                _TFTPSocket.Bind(ipep);
                EndPoint endpoint = ipep;

                TraceLogger.LogInfo("Ready to receive (TFTP)...", "MonitorStuckInUpgrade", "_MonitorTFTPThreadFunction");


                while (_bStarted == true)
                {
                    // Create the same 1024 byte byte[] each time we want to receive data 
                    byte[] data = new byte[1024];
                    int recv;
                    try
                    {
                        // Receive all data 
                        recv = _TFTPSocket.ReceiveFrom(data, ref endpoint);
                    }
                    catch (SocketException ex)
                    {
                        if (ex.SocketErrorCode == SocketError.TimedOut)
                        {
                            continue;
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    string stringData = Encoding.ASCII.GetString(data);

                    TraceLogger.LogInfo("Stuck In Upgrade (TFTP) " + ipep.Address.ToString(), "MonitorStuckInUpgrade", "_MonitorTFTPThreadFunction");

                    // TFTP opcodes are two bytes in network order, so byte 0 must be zero and byte
                    // 1 holds the opcode: 1 is a read request and 4 an acknowledgement. Datagrams
                    // too short to hold an opcode are dropped first, then every other opcode.
                    if (recv < 2)
                    {
                        continue;
                    }

                    if (data[0] != 0x0)
                    {
                        continue;
                    }

                    if (data[1] != 0x01 && data[1] != 0x04)        //POST
                    {
                        continue;
                    }


                    IPEndPoint remoteEndPnt = (IPEndPoint)endpoint;
                    string ipAddress = remoteEndPnt.Address.ToString();
                    
                    // Returns an empty string when the IP has no ARP entry or the table cannot be
                    // read, which skips the packet.
                    string macAddress = _GetArpTable(ipAddress);
                    if (macAddress == "")
                    {
                        continue;
                    }

                    if (macAddress.StartsWith("00:0A:4F:", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        string type = "";
                        string model = "";
                        // extract device information
                        if (data[1] == 0x01) //POST
                        {
                            // A read request carries the file name right after the opcode, so
                            // everything from offset 2 to the end of the 1024-byte buffer is
                            // decoded. The regex is anchored at the start, so the NUL terminator
                            // and zero padding after the name do not matter. For example, a
                            // requested name "F1V2.10ED100X" gives model "ED-100" and type "X".
                            byte[] subData = new byte[data.Length - 2];
                            System.Array.Copy(data, 2, subData, 0, data.Length - 2);

                            string versionString = System.Text.ASCIIEncoding.ASCII.GetString(subData);

                            if (string.IsNullOrEmpty(versionString) == false)
                            {
                                System.Text.RegularExpressions.Regex regVersion = new System.Text.RegularExpressions.Regex(@"^F(?<fwtype>[0-9]*)V(?<ver>[0-9]*\.[0-9]*)ED(?<Model>[0-9]*)(?<type>[A-Z,0-9]*)[\|]*(?<upgstage>[A-Z]*)");
                                System.Text.RegularExpressions.Match matchVerion = regVersion.Match(versionString);
                                if (matchVerion.Success == false)
                                {
                                    // Regular expression doesn't match ignore it
                                    continue;
                                }

                                type = matchVerion.Groups["type"].Value;

                                model = "ED-" + matchVerion.Groups["Model"].Value;
                            }
                        }

                        // For an acknowledgement, model and type stay empty.
                        if (OnDeviceFound != null)
                        {
                            OnDeviceFound(macAddress, model, type);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (_TFTPSocket != null)
                {
                    _TFTPSocket.Close();
                    _TFTPSocket = null;
                }
            }
        }

        /// <summary>
        /// Looks up IPAddress in the Windows IPv4 ARP table using the two-call GetIpNetTable
        /// pattern. Returns the first matching entry's first six hardware-address bytes as
        /// upper-case, colon-separated hex, or an empty string when nothing matches or any call
        /// fails.
        /// </summary>
        private string _GetArpTable(string IPAddress)
        {
            int uiTableSize = 0;
            int result;
            string macAddress = "";
            IntPtr ipNetTable = IntPtr.Zero;

            try
            {
                // With a null buffer, the call writes the needed byte count to uiTableSize and
                // returns 122 (ERROR_INSUFFICIENT_BUFFER); any other result ends the lookup with
                // an empty string.
                result = Win32API.GetIpNetTable(IntPtr.Zero, ref uiTableSize, false);
                if (result != 122)
                {
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }

            try
            {
                ipNetTable = Marshal.AllocCoTaskMem(uiTableSize);
                result = Win32API.GetIpNetTable(ipNetTable, ref uiTableSize, false);

                if (result != 0)
                {
                    return "";
                }

                // The table begins with a 32-bit entry count, and the rows follow directly at
                // offset 4, each Marshal.SizeOf(MIB_IPNETROW) bytes apart.
                int uiNumEntries = Marshal.ReadInt32(ipNetTable);

                IntPtr ptrNext = new IntPtr(ipNetTable.ToInt64() + 4);

                Win32API.MIB_IPNETROW[] rTable = new Win32API.MIB_IPNETROW[uiNumEntries];

                // extract the arp entries
                for (int i = 0; i < uiNumEntries; i++)
                {
                    rTable[i] = (Win32API.MIB_IPNETROW)Marshal.PtrToStructure(new IntPtr(ptrNext.ToInt64() + (i * Marshal.SizeOf(typeof(Win32API.MIB_IPNETROW)))), typeof(Win32API.MIB_IPNETROW));
                }

                // dwAddr is in network byte order (as EDDeviceUtil._GetArpTable reads it), so it is
                // compared with the value packed for the Win32 API.
                UInt32 nIpAddr = (UInt32)EDDeviceUtil.ConvertIPAddressStringToLongForWin32API(IPAddress);

                for (int i = 0; i < uiNumEntries; i++)
                {
                    // The first row with the same IPv4 address wins; later duplicates are ignored.
                    if (rTable[i].dwAddr == nIpAddr)
                    {
                        macAddress = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", rTable[i].bPhysAddr[0], rTable[i].bPhysAddr[1],
                                                rTable[i].bPhysAddr[2], rTable[i].bPhysAddr[3], rTable[i].bPhysAddr[4], rTable[i].bPhysAddr[5]);
                        break;
                    }
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                // Runs on every path after the buffer is allocated, including the early return
                // when the second call fails.
                try
                {
                    // Cleanup the memory used.
                    Marshal.FreeCoTaskMem(ipNetTable);
                }
                catch (Exception)
                {
                    
                }
            }

            return macAddress;
        }
        #endregion
    }
}
