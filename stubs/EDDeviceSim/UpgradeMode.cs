// Stand-in: the boot loader of an Ethernet-to-serial device in upgrade mode, entered through
// upg.cgi (UpgCgi.cs) or at start (--upgrade-mode). HTTP and SSDP stop and ping goes unanswered;
// every 2 s a BOOTP request is broadcast on the LAN to port 67 from port 68: op 1, chaddr the
// MAC, sname "boost.io_ed<model digits>", vendor area "F1V<version>ED<model digits><fw type>" (what
// cytaVel's MonitorStuckInUpgrade parses; byte 4 of the vendor area is not 53, the DHCP
// message-type option). A BOOTREPLY naming the MAC makes it fetch the reply's file by TFTP
// (RFC 1350, octet) from the reply's server address; the new firmware version and type are
// taken from the file's name (ED-204-FW3.11S.efw gives 3.11 and S) and the device restarts out
// of upgrade mode. A failed fetch keeps it in upgrade mode. upg=2's deletion of the
// configuration is not modelled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        private readonly object _UpgradeSync = new object();
        private bool _InUpgradeMode;

        partial void EnterUpgradeMode(int Mode)
        {
            lock (this._UpgradeSync)
            {
                if (this._InUpgradeMode)
                {
                    return;
                }
                this._InUpgradeMode = true;
            }
            Thread thread = new Thread(this.UpgradeModeLoop);
            thread.IsBackground = true;
            thread.Name = "upgrade mode";
            thread.Start(Mode);
        }

        private static void UpgradeLog(string Text)
        {
            Log("upgrade mode: " + Text);
        }

        private void UpgradeModeLoop(object Mode)
        {
            // The CGI's answer goes out before the web server stops.
            Thread.Sleep(500);
            this._Http.Stop();
            this._Ssdp.Stop();
            this.StopSerialPorts();
            AnswerPing(false);
            UpgradeLog("entered (upg=" + Mode + "), HTTP and SSDP stopped");

            byte[] mac;
            string model;
            string vendor;
            IPAddress broadcast;
            lock (this._Device.Sync)
            {
                mac = new byte[6];
                string[] parts = this._Device.MacAddress.Split(':');
                for (int i = 0; i < 6; i++)
                {
                    mac[i] = byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                }
                model = this._Device.Model.Substring(this._Device.Model.IndexOf('-') + 1);
                vendor = "F1V" + this._Device.FirmwareVersion + "ED" + model + this._Device.FirmwareType;
                broadcast = BroadcastOf(IPAddress.Parse(this._Device.IPAddress));
            }

            Random random = new Random();
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.EnableBroadcast = true;
                socket.Bind(new IPEndPoint(IPAddress.Any, 68));
                socket.ReceiveTimeout = 500;
                while (true)
                {
                    byte[] request = BootpRequest((uint)random.Next(), mac, "boost.io_ed" + model, vendor);
                    socket.SendTo(request, new IPEndPoint(broadcast, 67));
                    DateTime next = DateTime.UtcNow.AddSeconds(2);
                    byte[] reply = null;
                    while (reply == null && DateTime.UtcNow < next)
                    {
                        reply = ReceiveReply(socket, mac);
                    }
                    if (reply == null)
                    {
                        continue;
                    }
                    IPAddress server = new IPAddress(new byte[] { reply[20], reply[21], reply[22], reply[23] });
                    string file = Encoding.ASCII.GetString(reply, 108, 128).Split('\0')[0];
                    UpgradeLog("BOOTREPLY: server " + server + ", file " + file);
                    int size = TftpFetch(server, file);
                    if (size < 0)
                    {
                        continue;
                    }
                    Match match = Regex.Match(file, @"-FW(?<major>\d+)\.(?<minor>\d+)(?<type>[A-Za-z]*)");
                    lock (this._Device.Sync)
                    {
                        if (match.Success)
                        {
                            this._Device.FirmwareVersion = match.Groups["major"].Value + "." + match.Groups["minor"].Value;
                            if (match.Groups["type"].Value != "")
                            {
                                this._Device.FirmwareType = match.Groups["type"].Value.ToUpperInvariant();
                            }
                        }
                        UpgradeLog("got " + size + " bytes; restarting with firmware " + this._Device.FirmwareVersion + this._Device.FirmwareType);
                    }
                    break;
                }
            }

            // The restart into the new firmware.
            Thread.Sleep(1000);
            this._Ssdp.Start();
            this._Http.Start();
            this.StartSerialPorts();
            AnswerPing(true);
            lock (this._UpgradeSync)
            {
                this._InUpgradeMode = false;
            }
            UpgradeLog("left, HTTP and SSDP back");
        }

        /// <summary>A BOOTP reply for this MAC, or null when none came within the socket's timeout.</summary>
        private static byte[] ReceiveReply(Socket Socket, byte[] Mac)
        {
            byte[] buffer = new byte[1024];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int count;
            try
            {
                count = Socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException)
            {
                return null;
            }
            if (count < 236 || buffer[0] != 2)
            {
                return null;
            }
            for (int i = 0; i < 6; i++)
            {
                if (buffer[28 + i] != Mac[i])
                {
                    return null;
                }
            }
            return buffer;
        }

        /// <summary>The 300-byte BOOTREQUEST: a client with no address yet (ciaddr 0).</summary>
        private static byte[] BootpRequest(uint Xid, byte[] Mac, string ServerName, string Vendor)
        {
            byte[] packet = new byte[300];
            packet[0] = 1;
            packet[1] = 1;
            packet[2] = 6;
            packet[4] = (byte)(Xid >> 24);
            packet[5] = (byte)(Xid >> 16);
            packet[6] = (byte)(Xid >> 8);
            packet[7] = (byte)Xid;
            Array.Copy(Mac, 0, packet, 28, 6);
            Encoding.ASCII.GetBytes(ServerName, 0, ServerName.Length, packet, 44);
            Encoding.ASCII.GetBytes(Vendor, 0, Math.Min(Vendor.Length, 63), packet, 236);
            return packet;
        }

        /// <summary>
        /// Reads File from Server by TFTP (RFC 1350, octet mode); the size read, or -1 when the
        /// server sends an error or stops answering (5 tries of 2 s for each packet).
        /// </summary>
        private static int TftpFetch(IPAddress Server, string File)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                socket.ReceiveTimeout = 2000;
                List<byte> request = new List<byte> { 0, 1 };
                request.AddRange(Encoding.ASCII.GetBytes(File + "\0octet\0"));
                byte[] last = request.ToArray();
                EndPoint peer = new IPEndPoint(Server, 69);
                int expected = 1;
                int size = 0;
                int tries = 0;
                byte[] buffer = new byte[516 + 4];
                socket.SendTo(last, peer);
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int count;
                    try
                    {
                        count = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        if (++tries == 5)
                        {
                            UpgradeLog("TFTP: no answer from " + peer);
                            return -1;
                        }
                        socket.SendTo(last, peer);
                        continue;
                    }
                    IPEndPoint sender = (IPEndPoint)from;
                    if (count < 4 || !sender.Address.Equals(Server))
                    {
                        continue;
                    }
                    if (buffer[1] == 5)
                    {
                        UpgradeLog("TFTP error: " + Encoding.ASCII.GetString(buffer, 4, count - 4).TrimEnd('\0'));
                        return -1;
                    }
                    int block = (buffer[2] << 8) | buffer[3];
                    if (buffer[1] != 3 || (block != (expected & 0xFFFF) && block != ((expected - 1) & 0xFFFF)))
                    {
                        continue;
                    }
                    // The data comes from the server's transfer port; the acknowledgements go there.
                    peer = sender;
                    tries = 0;
                    last = new byte[] { 0, 4, buffer[2], buffer[3] };
                    socket.SendTo(last, peer);
                    if (block != (expected & 0xFFFF))
                    {
                        continue;
                    }
                    size += count - 4;
                    expected++;
                    if (count - 4 < 512)
                    {
                        return size;
                    }
                }
            }
        }

        /// <summary>The broadcast address of the interface holding Address (/24 when none is found).</summary>
        private static IPAddress BroadcastOf(IPAddress Address)
        {
            byte[] mask = new byte[] { 255, 255, 255, 0 };
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.Equals(Address) && unicast.IPv4Mask != null && !unicast.IPv4Mask.Equals(IPAddress.Any))
                    {
                        mask = unicast.IPv4Mask.GetAddressBytes();
                    }
                }
            }
            byte[] bytes = Address.GetAddressBytes();
            for (int i = 0; i < 4; i++)
            {
                bytes[i] = (byte)(bytes[i] | ~mask[i]);
            }
            return new IPAddress(bytes);
        }
    }
}
