// Stand-in: upg.cgi of an Ethernet-to-serial device's firmware. upg=1 (keep the configuration)
// or upg=2 (delete it) answers 200 and restarts the device into upgrade mode (UpgradeMode.cs).
// test=1&lport=L&rport=R [&broadcast=1] is the connectivity test of EDDevice.TestConnectivity: the device sends its MAC
// ("00:0A:4F:00:00:01") as ASCII by UDP to the requester's port L (to the LAN's broadcast
// address with broadcast=1), and for a few seconds echoes every datagram from another host that
// reaches its port R back to the sender. The program sends its datagram for R at the same moment
// as the request, so it usually arrives first: the device keeps the UDP datagrams of the last
// few seconds (a raw socket; the device runs as root in its namespace) and echoes R's from there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        private const int EchoSeconds = 5;

        private readonly List<Datagram> _RecentDatagrams = new List<Datagram>();
        private IPAddress _LanBroadcast;
        private bool _Capturing;

        /// <summary>Enters upgrade mode: 1 keeps the configuration, 2 deletes it.</summary>
        partial void EnterUpgradeMode(int Mode);

        private void MapUpgCgi()
        {
            this._LanBroadcast = BroadcastOf(IPAddress.Parse(this._Device.IPAddress));
            this.StartDatagramCapture();

            this._Http.Map("/upg.cgi", r =>
            {
                string upg = r.Arg("upg", "");
                if (upg == "1" || upg == "2")
                {
                    this.EnterUpgradeMode(upg == "1" ? 1 : 2);
                    HttpResponse response = HttpResponse.Text(200, "text/html", "<html><body>Entering upgrade mode</body></html>\n");
                    response.Close = true;
                    return response;
                }
                int lport;
                int rport;
                if (r.Arg("test", "") != "1" ||
                    !int.TryParse(r.Arg("lport", ""), NumberStyles.None, CultureInfo.InvariantCulture, out lport) || lport < 1 || lport > 65535 ||
                    !int.TryParse(r.Arg("rport", ""), NumberStyles.None, CultureInfo.InvariantCulture, out rport) || rport < 1 || rport > 65535)
                {
                    return HttpResponse.Text(400, "text/html", "<html><body>Invalid request</body></html>\n");
                }
                IPEndPoint to = new IPEndPoint(r.Arg("broadcast", "0") == "1" ? this._LanBroadcast : r.RemoteEndPoint.Address, lport);
                Thread thread = new Thread(() => this.TestConnectivity(to, rport));
                thread.IsBackground = true;
                thread.Name = "connectivity test";
                thread.Start();
                return Done();
            });
        }

        private void TestConnectivity(IPEndPoint To, int EchoPort)
        {
            DateTime since = DateTime.UtcNow.AddSeconds(-EchoSeconds);
            try
            {
                using (UdpClient udp = new UdpClient(new IPEndPoint(this._Options.BindAddress, EchoPort)))
                {
                    udp.EnableBroadcast = true;
                    udp.Client.ReceiveTimeout = 200;
                    byte[] mac;
                    IPAddress own;
                    lock (this._Device.Sync)
                    {
                        mac = Encoding.ASCII.GetBytes(this._Device.MacAddress);
                        own = IPAddress.Parse(this._Device.IPAddress);
                    }
                    Thread.Sleep(200);
                    udp.Send(mac, mac.Length, To);
                    Log("connectivity test: MAC sent to " + To + ", echoing on " + EchoPort.ToString(CultureInfo.InvariantCulture));

                    DateTime until = DateTime.UtcNow.AddSeconds(EchoSeconds);
                    while (DateTime.UtcNow < until)
                    {
                        List<Datagram> datagrams = new List<Datagram>();
                        if (this._Capturing)
                        {
                            // Every datagram for the port is in the capture, from before the bind too.
                            Thread.Sleep(20);
                            datagrams = this.TakeDatagrams(EchoPort, since);
                        }
                        else
                        {
                            Datagram received = new Datagram();
                            received.From = new IPEndPoint(IPAddress.Any, 0);
                            try
                            {
                                received.Payload = udp.Receive(ref received.From);
                                datagrams.Add(received);
                            }
                            catch (SocketException)
                            {
                            }
                        }
                        foreach (Datagram d in datagrams.FindAll(x => !x.From.Address.Equals(own)))
                        {
                            udp.Send(d.Payload, d.Payload.Length, d.From);
                            Log("connectivity test: echoed " + d.Payload.Length.ToString(CultureInfo.InvariantCulture) + " bytes to " + d.From);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("connectivity test: " + e.Message);
            }
        }

        /// <summary>Takes the kept datagrams for Port that arrived since From out of the capture.</summary>
        private List<Datagram> TakeDatagrams(int Port, DateTime From)
        {
            lock (this._RecentDatagrams)
            {
                List<Datagram> taken = this._RecentDatagrams.FindAll(d => d.Port == Port && d.Time >= From);
                this._RecentDatagrams.RemoveAll(taken.Contains);
                return taken;
            }
        }

        /// <summary>Keeps the UDP datagrams that reach the device, for EchoSeconds.</summary>
        private void StartDatagramCapture()
        {
            Socket raw;
            try
            {
                raw = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Udp);
                raw.Bind(new IPEndPoint(this._Options.BindAddress, 0));
            }
            catch (SocketException e)
            {
                Log("connectivity test: no datagram capture (" + e.Message + "); only datagrams after the request are echoed");
                return;
            }
            this._Capturing = true;
            Thread thread = new Thread(() =>
            {
                byte[] packet = new byte[65536];
                while (true)
                {
                    int length = raw.Receive(packet);
                    int header = (packet[0] & 0x0F) * 4;
                    if (length < header + 8)
                    {
                        continue;
                    }
                    Datagram d = new Datagram();
                    d.Time = DateTime.UtcNow;
                    d.From = new IPEndPoint(new IPAddress(new byte[] { packet[12], packet[13], packet[14], packet[15] }), (packet[header] << 8) | packet[header + 1]);
                    d.Port = (packet[header + 2] << 8) | packet[header + 3];
                    d.Payload = new byte[length - header - 8];
                    Buffer.BlockCopy(packet, header + 8, d.Payload, 0, d.Payload.Length);
                    lock (this._RecentDatagrams)
                    {
                        this._RecentDatagrams.RemoveAll(old => old.Time < d.Time.AddSeconds(-EchoSeconds));
                        this._RecentDatagrams.Add(d);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Name = "datagram capture";
            thread.Start();
        }

        private sealed class Datagram
        {
            public DateTime Time;
            public IPEndPoint From;
            public int Port;
            public byte[] Payload;
        }
    }
}
