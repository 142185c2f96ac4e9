// Stand-in: the port settings CGI of an Ethernet-to-serial device's firmware (port.cgi), as
// EDDevice.SetupTunnel and ImportSettings send it: port=N (1-based), the serial settings and the
// tunnel fields trel (1 master, 0 slave), tunnelling=1 (a check box: absent means off),
// rip1..rip4 and rtcpport. Other absent fields keep their value. New settings restart the port,
// so an open tunnel is dropped.
using System;
using System.Globalization;

namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        private void MapPortCgi()
        {
            this._Http.Map("/port.cgi", r => this.PortCgi(r));
        }

        private HttpResponse PortCgi(HttpRequest Request)
        {
            Device d = this._Device;
            lock (d.Sync)
            {
                SerialPortSettings p = PortOf(Request);
                if (p == null)
                {
                    return HttpResponse.NotFound();
                }
                try
                {
                    p.PortMode = IntArg(Request, "portmode", p.PortMode);
                    p.Override = IntArg(Request, "override", p.Override ? 1 : 0) == 1;
                    p.Duplex = IntArg(Request, "duplex", p.Duplex);
                    p.BaudRate = IntArg(Request, "baud", p.BaudRate);
                    p.DataBits = IntArg(Request, "databits", p.DataBits);
                    p.Parity = IntArg(Request, "parity", p.Parity);
                    p.StopBits = IntArg(Request, "stopbits", p.StopBits);
                    p.FlowControl = IntArg(Request, "flow", p.FlowControl);
                    p.NetworkProtocol = IntArg(Request, "protocol", p.NetworkProtocol);
                    p.TcpPort = IntArg(Request, "tcpport", p.TcpPort);
                    p.IdleTimeout = IntArg(Request, "timeout", p.IdleTimeout);
                    p.TxInterval = IntArg(Request, "txint", p.TxInterval);
                    if (Request.Query.ContainsKey("rip1"))
                    {
                        string[] rip = new string[4];
                        for (int i = 0; i < 4; i++)
                        {
                            rip[i] = IntArg(Request, "rip" + (i + 1).ToString(CultureInfo.InvariantCulture), 0).ToString(CultureInfo.InvariantCulture);
                        }
                        p.TunnelIP = string.Join(".", rip);
                    }
                    p.TunnelPort = IntArg(Request, "rtcpport", p.TunnelPort);
                    bool slave = IntArg(Request, "trel", (p.TunnelMode & TunnelSlave) != 0 ? 0 : 1) == 0;
                    p.TunnelMode = (slave ? TunnelSlave : 0) | (Request.Arg("tunnelling", "0") == "1" ? TunnelOn : 0);
                    SetTunnelLink(p, false);
                }
                catch (Exception e)
                {
                    return HttpResponse.Text(400, "text/html", "<html><body>port.cgi failed: " + e.Message + "</body></html>\n");
                }
            }
            return HttpResponse.Text(200, "text/html", "<html><body>OK</body></html>\n");
        }

        private static int IntArg(HttpRequest Request, string Name, int Default)
        {
            string value = Request.Arg(Name, null);
            return value == null ? Default : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }
}
