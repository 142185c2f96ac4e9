// Stand-in: the serial ports of an Ethernet-to-serial device's firmware as the network sees them.
// The port settings CGI (port.cgi), as EDDevice.SetupTunnel and ImportSettings send it: port=N
// (1-based), the serial settings and the tunnel fields trel (1 master, 0 slave), tunnelling=1
// (a check box: absent means off), rip1..rip4 and rtcpport. Other absent fields keep their value.
// New settings restart the port, so an open tunnel is dropped. A port number past the serial
// ports (the program's IO port slot) has nothing to set. Each serial port also serves raw TCP on
// its tcpport, one client at a time: while a client is connected the port shows state 1 and the
// client as connectedtoip/connectedtoport.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        private readonly List<TcpListener> _SerialListeners = new List<TcpListener>();
        private readonly List<Socket> _SerialClients = new List<Socket>();

        private void MapPortCgi()
        {
            this._Http.Map("/port.cgi", r => this.PortCgi(r));
            this.StartSerialPorts();
        }

        private HttpResponse PortCgi(HttpRequest Request)
        {
            Device d = this._Device;
            lock (d.Sync)
            {
                SerialPortSettings p = PortOf(Request);
                if (p == null && IntArg(Request, "port", 0) > d.Ports.Count)
                {
                    return Done();
                }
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
            return Done();
        }

        private static int IntArg(HttpRequest Request, string Name, int Default)
        {
            string value = Request.Arg(Name, null);
            return value == null ? Default : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>Listens on every serial port's tcpport (a reboot takes a changed one up).</summary>
        private void StartSerialPorts()
        {
            lock (this._SerialListeners)
            {
                foreach (SerialPortSettings port in this._Device.Ports)
                {
                    int tcpPort;
                    lock (this._Device.Sync)
                    {
                        tcpPort = port.TcpPort;
                    }
                    TcpListener listener = new TcpListener(this._Options.BindAddress, tcpPort);
                    listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    try
                    {
                        listener.Start(1);
                    }
                    catch (SocketException e)
                    {
                        Log("serial port " + (port.Index + 1).ToString(CultureInfo.InvariantCulture) + ": cannot listen on " + tcpPort.ToString(CultureInfo.InvariantCulture) + ": " + e.Message);
                        continue;
                    }
                    this._SerialListeners.Add(listener);
                    SerialPortSettings served = port;
                    Thread thread = new Thread(() => this.AcceptSerialClients(listener, served));
                    thread.IsBackground = true;
                    thread.Name = "serial port " + (port.Index + 1).ToString(CultureInfo.InvariantCulture);
                    thread.Start();
                }
            }
        }

        /// <summary>Stops listening and drops the connected clients, as a device going away does.</summary>
        private void StopSerialPorts()
        {
            lock (this._SerialListeners)
            {
                foreach (TcpListener listener in this._SerialListeners)
                {
                    listener.Stop();
                }
                this._SerialListeners.Clear();
                foreach (Socket client in this._SerialClients)
                {
                    client.Close();
                }
                this._SerialClients.Clear();
            }
        }

        private void AcceptSerialClients(TcpListener Listener, SerialPortSettings Port)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = Listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                IPEndPoint remote = (IPEndPoint)client.RemoteEndPoint;
                lock (this._Device.Sync)
                {
                    if (Port.Connected)
                    {
                        client.Close();
                        continue;
                    }
                    Port.Connected = true;
                    Port.ConnectedIP = remote.Address.ToString();
                    Port.ConnectedPort = remote.Port;
                }
                lock (this._SerialListeners)
                {
                    this._SerialClients.Add(client);
                }
                Log("serial port " + (Port.Index + 1).ToString(CultureInfo.InvariantCulture) + ": connected from " + remote);
                Thread thread = new Thread(() => this.ServeSerialClient(client, Port));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>Takes what the client sends (there is no serial line behind it) until it goes.</summary>
        private void ServeSerialClient(Socket Client, SerialPortSettings Port)
        {
            byte[] buffer = new byte[1024];
            try
            {
                while (Client.Receive(buffer) > 0)
                {
                }
            }
            catch (Exception)
            {
            }
            lock (this._SerialListeners)
            {
                this._SerialClients.Remove(Client);
            }
            Client.Close();
            lock (this._Device.Sync)
            {
                Port.Connected = false;
            }
            Log("serial port " + (Port.Index + 1).ToString(CultureInfo.InvariantCulture) + ": disconnected");
        }
    }
}
