// Stand-in: the memory of an Ethernet-to-serial device's firmware (identity, network settings,
// protocol and security settings, serial ports). Seeded from the command line (Options.cs),
// shown by the pages (DevicePages.cs); the CGIs change it. Nothing is saved: a new process is a
// device fresh from its seed.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EDDeviceSim
{
    /// <summary>
    /// One serial port as the device keeps it. Numbers are the codes the port page shows (see
    /// the enums of cytaVel: SerialPortType, NetworkProtocolType, TunnellingMode, ...).
    /// </summary>
    internal sealed class SerialPortSettings
    {
        public int Index { get; set; }
        public int PortType { get; set; }
        public int PortMode { get; set; }
        public bool Override { get; set; }
        public int BaudRate { get; set; } = 9600;
        public int DataBits { get; set; } = 8;
        public int Parity { get; set; }
        public int StopBits { get; set; }
        public int FlowControl { get; set; }
        public int Duplex { get; set; }
        public bool Connected { get; set; }
        public int NetworkProtocol { get; set; }
        public int TcpPort { get; set; }
        public int IdleTimeout { get; set; }
        public int MaximumBaudRate { get; set; } = 921600;
        public int MinimumBaudRate { get; set; } = 300;
        public bool CtsLine { get; set; } = true;
        public bool RtsLine { get; set; } = true;
        public bool DtrLine { get; set; } = true;
        public bool DsrLine { get; set; } = true;
        public bool RiLine { get; set; } = true;
        public bool DcdLine { get; set; } = true;
        public int SupportedFlowControl { get; set; } = 3;
        public bool HalfDuplexSupported { get; set; }
        public int TxInterval { get; set; }
        public string ConnectedIP { get; set; } = "0.0.0.0";
        public int ConnectedPort { get; set; }
        public string TunnelIP { get; set; } = "0.0.0.0";
        public int TunnelPort { get; set; }
        public int TunnelMode { get; set; }
    }

    /// <summary>
    /// The whole device. Readers and writers take the lock Sync; the pages read under it.
    /// </summary>
    internal sealed class Device
    {
        private readonly object _Sync = new object();
        private readonly List<SerialPortSettings> _Ports = new List<SerialPortSettings>();
        private readonly DateTime _StartTime = DateTime.UtcNow;

        public object Sync
        {
            get { return this._Sync; }
        }

        public List<SerialPortSettings> Ports
        {
            get { return this._Ports; }
        }

        /// <summary>The address the device has on the LAN (its URLs and SSDP replies name it).</summary>
        public string IPAddress { get; set; } = "";

        /// <summary>Upper-case colon form, e.g. "00:0A:4F:00:00:01".</summary>
        public string MacAddress { get; set; } = "";
        public string Manufacturer { get; set; } = "Gallezo";
        public string Model { get; set; } = "ED-204";
        public string Variant { get; set; } = "";
        public string Name { get; set; } = "";
        public string FirmwareVersion { get; set; } = "1.0";
        public string FirmwareType { get; set; } = "S";
        public string FirmwareDate { get; set; } = "Jan 15 2024";
        public int WebPort { get; set; } = 80;
        public int ConfigPort { get; set; } = 9000;

        // Network settings as configured (network.cgi records them; the LAN address stays).
        public bool UseDhcp { get; set; }
        public string StaticIPAddress { get; set; } = "";
        public string NetworkMask { get; set; } = "255.255.255.0";
        public string Gateway { get; set; } = "";
        public string Dns { get; set; } = "";
        public bool CheckConnectivity { get; set; } = true;

        // Network IO protocol (proto.cgi) and the DCON settings shown in devinfo.
        public int IOLines { get; set; }
        public int DigitalInputs { get; set; }
        public int DigitalOutputs { get; set; }
        public int IOProtocol { get; set; }
        public string IOProtocolName { get; set; } = "None";
        public int IOProtocolTcpPort { get; set; }
        public int DconAddress { get; set; } = 1;
        public int DconTcpPort { get; set; } = 9500;
        public int DconMaxConnections { get; set; } = 4;
        public int DconMaxConnectionsPerDevice { get; set; } = 1;
        public int DconIdleTimeout { get; set; }
        public int DconCounterUpdate { get; set; }
        public int DconChecksum { get; set; }
        public int DconInputActive { get; set; }
        public int DconOutputActive { get; set; }
        public int DconBaudRate { get; set; } = 9600;
        public int DconCommandTimeout { get; set; } = 200;
        public string IOPowerOnValues { get; set; } = "";
        public string IOSafeValues { get; set; } = "";
        public string IOEStopValues { get; set; } = "";
        public int IOEStopLine { get; set; }
        public int IOEStopEdge { get; set; }

        // Security page.
        public string AdminUser { get; set; } = "admin";
        public string AdminPassword { get; set; } = "";
        public bool AdminMacEnabled { get; set; }
        public string[] AdminMacs { get; } = NewMacList(6);
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public bool MacListEnabled { get; set; }
        public int Challenge { get; set; }
        public int ResetSecurity { get; set; }
        public string[] MacList { get; } = NewMacList(32);

        // Readings of the board (fixed: the stand-in has no sensors).
        public string VoltageA { get; set; } = "12.02";
        public string VoltageB { get; set; } = "0.00";
        public string Voltage5 { get; set; } = "5.01";
        public string Voltage3V3 { get; set; } = "3.31";
        public string Temperature { get; set; } = "36.5";

        /// <summary>The MAC as 12 lower-case hex digits ("000a4f000001").</summary>
        public string MacHex
        {
            get { return this.MacAddress.Replace(":", "").ToLowerInvariant(); }
        }

        /// <summary>"uuid:00000000-0000-0000-0000-" and MacHex.</summary>
        public string UniqueDeviceName
        {
            get { return "uuid:00000000-0000-0000-0000-" + this.MacHex; }
        }

        /// <summary>The bus driver's hardware ID for the model: "ED-204" gives "ROOT\ED204".</summary>
        public string HardwareID
        {
            get { return @"ROOT\" + this.Model.Replace("-", "").ToUpperInvariant(); }
        }

        /// <summary>"http://ip/" on port 80, else "http://ip:port/".</summary>
        public string WebRoot
        {
            get
            {
                return "http://" + this.IPAddress + (this.WebPort == 80 ? "" : ":" + this.WebPort.ToString(CultureInfo.InvariantCulture)) + "/";
            }
        }

        /// <summary>Where SSDP replies point: http://ip:configport/description.xml.</summary>
        public string DescriptionUrl
        {
            get { return "http://" + this.IPAddress + ":" + this.ConfigPort.ToString(CultureInfo.InvariantCulture) + "/description.xml"; }
        }

        /// <summary>Time since start as "D days, HH:MM:SS".</summary>
        public string UpTime
        {
            get
            {
                TimeSpan up = DateTime.UtcNow - this._StartTime;
                return string.Format(CultureInfo.InvariantCulture, "{0} days, {1:00}:{2:00}:{3:00}", up.Days, up.Hours, up.Minutes, up.Seconds);
            }
        }

        public int ConnectionCount
        {
            get
            {
                int count = 0;
                foreach (SerialPortSettings port in this._Ports)
                {
                    if (port.Connected)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>Remote ends of the open connections, "ip:port" joined by ';' ("" for none).</summary>
        public string ConnectionList
        {
            get
            {
                List<string> items = new List<string>();
                foreach (SerialPortSettings port in this._Ports)
                {
                    if (port.Connected)
                    {
                        items.Add(port.ConnectedIP + ":" + port.ConnectedPort.ToString(CultureInfo.InvariantCulture));
                    }
                }
                return string.Join(";", items.ToArray());
            }
        }

        /// <summary>
        /// Makes Count ports of one kind: PortType 0 RS-232, 1 RS-422/485, 2 either (starts as
        /// RS-232). Serial port i listens on FirstTcpPort + i.
        /// </summary>
        public void AddPorts(int Count, int PortType, int FirstTcpPort)
        {
            for (int i = 0; i < Count; i++)
            {
                SerialPortSettings port = new SerialPortSettings();
                port.Index = this._Ports.Count;
                port.PortType = PortType;
                port.PortMode = (PortType == 1 ? 1 : 0);
                port.TcpPort = FirstTcpPort + port.Index;
                bool rs232 = (PortType != 1);
                port.CtsLine = rs232;
                port.RtsLine = rs232;
                port.DtrLine = rs232;
                port.DsrLine = rs232;
                port.RiLine = rs232;
                port.DcdLine = rs232;
                port.HalfDuplexSupported = (PortType != 0);
                this._Ports.Add(port);
            }
        }

        private static string[] NewMacList(int Count)
        {
            string[] list = new string[Count];
            for (int i = 0; i < Count; i++)
            {
                list[i] = "00:00:00:00:00:00";
            }
            return list;
        }
    }
}
