// Stand-in: the serial ports of an Ethernet-to-serial device's firmware as the network sees
// them. port.cgi sets one port (1-based port=) with the fields the program sends
// (EDDevice.ImportSettings and SetupTunnel): portmode, override, duplex, baud, databits, parity,
// stopbits, flow, protocol, tcpport, timeout, txint, and the tunnel: tunnelling=1 turns it on,
// trel=1 makes the port the master (else the slave), rip1..4 and rtcpport name the other end; p1..pN
// show them. A port number past the serial ports (the program's IO port slot) has nothing to
// set. Each serial port also serves raw TCP on its tcpport, one client at a time: while a client
// is connected the port shows state 1 and the client as connectedtoip/connectedtoport.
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
            this._Http.Map("/port.cgi", this.SetPort);
            this.StartSerialPorts();
        }

        private HttpResponse SetPort(HttpRequest Request)
        {
            int number;
            if (!int.TryParse(Request.Arg("port", ""), NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1)
            {
                return HttpResponse.Text(400, "text/html", "<html><body>Invalid port</body></html>\n");
            }
            Device d = this._Device;
            lock (d.Sync)
            {
                if (number > d.Ports.Count)
                {
                    Log("port " + number.ToString(CultureInfo.InvariantCulture) + ": not a serial port, nothing to set");
                    return Done();
                }
                SerialPortSettings p = d.Ports[number - 1];
                SetNumber(Request, "portmode", v => p.PortMode = v);
                SetNumber(Request, "override", v => p.Override = (v != 0));
                SetNumber(Request, "duplex", v => p.Duplex = v);
                SetNumber(Request, "baud", v => p.BaudRate = v);
                SetNumber(Request, "databits", v => p.DataBits = v);
                SetNumber(Request, "parity", v => p.Parity = v);
                SetNumber(Request, "stopbits", v => p.StopBits = v);
                SetNumber(Request, "flow", v => p.FlowControl = v);
                SetNumber(Request, "protocol", v => p.NetworkProtocol = v);
                SetNumber(Request, "tcpport", v => p.TcpPort = v);
                SetNumber(Request, "timeout", v => p.IdleTimeout = v);
                SetNumber(Request, "txint", v => p.TxInterval = v);
                if (Request.Query.ContainsKey("trel"))
                {
                    // Tunnel modes as the port page codes them: 0 off, 1 master, 5 slave.
                    bool tunnelling = (Request.Arg("tunnelling", "") == "1");
                    p.TunnelMode = !tunnelling ? 0 : (Request.Arg("trel", "") == "1" ? 1 : 5);
                }
                string rip = Request.Arg("rip1", "") + "." + Request.Arg("rip2", "") + "." + Request.Arg("rip3", "") + "." + Request.Arg("rip4", "");
                IPAddress address;
                if (rip.Split('.').Length == 4 && IPAddress.TryParse(rip, out address))
                {
                    p.TunnelIP = address.ToString();
                }
                SetNumber(Request, "rtcpport", v => p.TunnelPort = v);
                Log(string.Format(CultureInfo.InvariantCulture, "port {0}: baud {1} tcpport {2} tunnel mode {3} to {4}:{5}",
                    number, p.BaudRate, p.TcpPort, p.TunnelMode, p.TunnelIP, p.TunnelPort));
            }
            return Done();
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
