// Stand-in: the tunnel control CGI of an Ethernet-to-serial device's firmware (tunnel.cgi), as
// EDDevice.ConnectTunnel, DisconnectTunnel and StopTunnel send it: port=N (1-based) and one of
// Connect, Disconnect or Stop. It changes that port's tunnel mode and connection state, which the
// port page shows as tunnelmode and state. There is no real link between two stand-ins: Connect
// marks a master port connected to its remote end.
using System.Globalization;

namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        // Bits of a port's tunnel mode, the values of cytaVel's TunnellingMode: 0 off, 1 master,
        // 3 master disconnected by the user, 4 slave not tunnelling, 5 slave.
        internal const int TunnelOn = 0x01;
        internal const int TunnelDisconnected = 0x02;
        internal const int TunnelSlave = 0x04;

        /// <summary>The port a CGI names with port=N (1-based), or null. Call under Device.Sync.</summary>
        private SerialPortSettings PortOf(HttpRequest Request)
        {
            int number;
            if (!int.TryParse(Request.Arg("port", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < 1 || number > this._Device.Ports.Count)
            {
                return null;
            }
            return this._Device.Ports[number - 1];
        }

        private void MapTunnelCgi()
        {
            this._Http.Map("/tunnel.cgi", r => this.TunnelCgi(r));
        }

        /// <summary>
        /// Stop ends any tunnel (mode 0). Connect and Disconnect act on a master port only: Connect
        /// gives mode 1 and state 1, Disconnect mode 3 and state 0.
        /// </summary>
        private HttpResponse TunnelCgi(HttpRequest Request)
        {
            Device d = this._Device;
            lock (d.Sync)
            {
                SerialPortSettings p = PortOf(Request);
                if (p == null)
                {
                    return HttpResponse.NotFound();
                }
                bool master = (p.TunnelMode & (TunnelOn | TunnelSlave)) == TunnelOn;
                if (Request.Query.ContainsKey("Stop"))
                {
                    p.TunnelMode = 0;
                    SetTunnelLink(p, false);
                }
                else if (Request.Query.ContainsKey("Connect") && master)
                {
                    p.TunnelMode = TunnelOn;
                    SetTunnelLink(p, true);
                }
                else if (Request.Query.ContainsKey("Disconnect") && master)
                {
                    p.TunnelMode = TunnelOn | TunnelDisconnected;
                    SetTunnelLink(p, false);
                }
            }
            return Done();
        }

        /// <summary>A connected tunnel is the port's connection to the remote end.</summary>
        internal static void SetTunnelLink(SerialPortSettings Port, bool Connected)
        {
            Port.Connected = Connected;
            Port.ConnectedIP = Connected ? Port.TunnelIP : "0.0.0.0";
            Port.ConnectedPort = Connected ? Port.TunnelPort : 0;
        }
    }
}
