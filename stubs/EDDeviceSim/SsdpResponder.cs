// Stand-in: the SSDP (UPnP discovery) answerer of an Ethernet-to-serial device's firmware.
// Listens on UDP 1900 for M-SEARCH requests sent to the LAN broadcast address (the program's
// DiscoveryAddress on the test LAN) or, when asked to join it, to the SSDP multicast group, and
// answers the sender by unicast when the search target is the device type, the device's own
// uuid, upnp:rootdevice or ssdp:all.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EDDeviceSim
{
    /// <summary>
    /// Start binds one UDP socket with address reuse and broadcast enabled. Joining the multicast
    /// group is only attempted, and a failure is just logged. A background thread reads that shared
    /// socket until Stop nulls and closes it, retrying after 10 ms on socket errors. Each message
    /// whose first line is an M-SEARCH has its last ST header matched without regard to case and
    /// gets at most one reply. ssdp:all is answered as upnp:rootdevice, and the USN always ends in
    /// ::upnp:rootdevice. The uuid and LOCATION are read under Device.Sync.
    /// </summary>
    internal sealed class SsdpResponder
    {
        public const string MulticastAddress = "239.255.255.250";

        private readonly Device _Device;
        private readonly IPAddress _BindAddress;
        private readonly int _Port;
        private readonly bool _JoinMulticast;
        private Socket _Socket;

        public SsdpResponder(Device Device, IPAddress BindAddress, int Port, bool JoinMulticast)
        {
            this._Device = Device;
            this._BindAddress = BindAddress;
            this._Port = Port;
            this._JoinMulticast = JoinMulticast;
        }

        public void Start()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(this._BindAddress, this._Port));
            if (this._JoinMulticast)
            {
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                        new MulticastOption(IPAddress.Parse(MulticastAddress), IPAddress.Any));
                }
                catch (SocketException e)
                {
                    Console.WriteLine("ssdp: not joining " + MulticastAddress + ": " + e.Message);
                }
            }
            this._Socket = socket;
            Thread thread = new Thread(this.ReceiveLoop);
            thread.IsBackground = true;
            thread.Name = "ssdp";
            thread.Start();
        }

        public void Stop()
        {
            Socket socket = this._Socket;
            this._Socket = null;
            if (socket != null)
            {
                socket.Close();
            }
        }

        private void ReceiveLoop()
        {
            byte[] buffer = new byte[2048];
            while (true)
            {
                Socket socket = this._Socket;
                if (socket == null)
                {
                    return;
                }
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try
                {
                    count = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    Thread.Sleep(10);
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                try
                {
                    this.Handle(socket, Encoding.ASCII.GetString(buffer, 0, count), (IPEndPoint)from);
                }
                catch (Exception e)
                {
                    Console.WriteLine("ssdp error: " + e.Message);
                }
            }
        }

        private void Handle(Socket Socket, string Message, IPEndPoint From)
        {
            string[] lines = Message.Replace("\r\n", "\n").Split('\n');
            if (!lines[0].StartsWith("M-SEARCH ", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            string target = "";
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("ST", StringComparison.OrdinalIgnoreCase))
                {
                    target = line.Substring(colon + 1).Trim();
                }
            }

            string uuid;
            string location;
            lock (this._Device.Sync)
            {
                uuid = this._Device.UniqueDeviceName;
                location = this._Device.DescriptionUrl;
            }

            string answerTarget;
            if (target.Equals(DevicePages.DeviceType, StringComparison.OrdinalIgnoreCase) ||
                target.Equals("upnp:rootdevice", StringComparison.OrdinalIgnoreCase) ||
                target.Equals("ssdp:all", StringComparison.OrdinalIgnoreCase))
            {
                answerTarget = (target.Equals("ssdp:all", StringComparison.OrdinalIgnoreCase) ? "upnp:rootdevice" : target);
            }
            else if (target.Equals(uuid, StringComparison.OrdinalIgnoreCase))
            {
                answerTarget = uuid;
            }
            else
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} ssdp {1} M-SEARCH ST:{2} (not for this device)", DateTime.Now, From, target));
                return;
            }

            // The program takes the unique name from "uuid:" to the end of the USN line.
            string reply = "HTTP/1.1 200 OK\r\n" +
                           "CACHE-CONTROL: max-age=1800\r\n" +
                           "EXT:\r\n" +
                           "LOCATION: " + location + "\r\n" +
                           "SERVER: EDDeviceSim UPnP/1.0\r\n" +
                           "ST: " + answerTarget + "\r\n" +
                           "USN: " + uuid + "::upnp:rootdevice\r\n" +
                           "\r\n";
            Socket.SendTo(Encoding.ASCII.GetBytes(reply), From);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} ssdp {1} M-SEARCH ST:{2} -> answered", DateTime.Now, From, target));
        }
    }
}
