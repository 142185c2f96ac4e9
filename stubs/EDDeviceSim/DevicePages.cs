// Stand-in: the XML pages of an Ethernet-to-serial device's web server (description.xml,
// devinfo.xml, lineinfo.xml, p1..pN) and its icon. Tag names and value formats are the ones
// cytaVel's EDDeviceUtil parsers read (they match the last opened element, case-insensitively,
// and int.Parse most values); every value comes from the device's current state.
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace EDDeviceSim
{
    /// <summary>
    /// Renders the device's state as the XML pages and the home page, reading a shared Device that
    /// each page method locks through Sync for the whole build, so one answer never mixes states
    /// from before and after a CGI change. The page methods write through the nested XmlText, which
    /// puts the XML declaration first, indents two spaces per open element, writes null values as
    /// empty and escapes every value with SecurityElement.Escape, so Open and Close calls must pair
    /// up. AddReadings takes no lock of its own and relies on its callers holding it. Port gives
    /// null for an index outside the port list. The icon is built once per instance as a
    /// transparent 32 by 32 RGBA PNG whose stored deflate blocks, Adler-32 and CRC-32 are computed
    /// by hand.
    /// </summary>
    internal sealed class DevicePages
    {
        /// <summary>The SSDP device type the program searches for, also the description's deviceType.</summary>
        public const string DeviceType = "urn:schemas-upnp-org:device:GallezoED:1";

        /// <summary>Path of the icon the description's url names.</summary>
        public const string IconPath = "/icon.png";

        private readonly Device _Device;
        private readonly byte[] _Icon = BlankPng(32, 32);

        public DevicePages(Device Device)
        {
            this._Device = Device;
        }

        public byte[] Icon
        {
            get { return this._Icon; }
        }

        /// <summary>The UPnP device description with the vendor's extra tags.</summary>
        public string Description()
        {
            Device d = this._Device;
            XmlText x = new XmlText();
            lock (d.Sync)
            {
                x.Open("root xmlns=\"urn:schemas-upnp-org:device-1-0\"");
                x.Open("specVersion");
                x.Add("major", 1);
                x.Add("minor", 0);
                x.Close("specVersion");
                x.Open("device");
                x.Add("deviceType", DeviceType);
                x.Add("friendlyName", d.Name);
                x.Add("manufacturer", d.Manufacturer);
                x.Add("modelDescription", "Ethernet to serial device server");
                x.Add("modelName", d.Model);
                x.Add("modelNumber", d.Model);
                x.Add("serialNumber", d.MacHex);
                x.Add("UDN", d.UniqueDeviceName);
                x.Add("presentationURL", d.WebRoot);
                x.Open("iconList");
                x.Open("icon");
                x.Add("mimetype", "image/png");
                x.Add("width", 32);
                x.Add("height", 32);
                x.Add("depth", 32);
                x.Add("url", d.WebRoot.TrimEnd('/') + IconPath);
                x.Close("icon");
                x.Close("iconList");
                x.Add("X_hardwareId", d.HardwareID);
                x.Add("fwver", d.FirmwareVersion);
                x.Add("fwt", d.FirmwareType);
                x.Add("noofports", d.Ports.Count);
                x.Add("sip", d.StaticIPAddress);
                x.Add("ipmask", d.NetworkMask);
                x.Add("gateway", d.Gateway);
                x.Add("dhcp", d.UseDhcp ? 1 : 0);
                x.Add("noofiolines", d.IOLines);
                x.Add("noofdigitalinputlines", d.DigitalInputs);
                x.Add("noofdigitaloutputlines", d.DigitalOutputs);
                x.Add("currentnetworkioprotocol", d.IOProtocol);
                x.Add("currentnetworkioprotocoltcpport", d.IOProtocolTcpPort);
                x.Add("upg", d.WebRoot + "upg.cgi");
                x.Close("device");
                x.Close("root");
            }
            return x.ToString();
        }

        /// <summary>
        /// Device information.
        /// </summary>
        public string DeviceInfo()
        {
            Device d = this._Device;
            XmlText x = new XmlText();
            lock (d.Sync)
            {
                x.Open("devinfo");
                x.Add("model", d.Model);
                x.Add("variant", d.Variant);
                x.Add("fwver", d.FirmwareVersion);
                x.Add("fwt", d.FirmwareType);
                x.Add("fwdate", d.FirmwareDate);
                x.Add("macaddr", d.MacAddress);
                x.Add("uptime", d.UpTime);
                this.AddReadings(x);
                x.Add("devname", d.Name);
                x.Add("ip", d.IPAddress);
                x.Add("dhcp", d.UseDhcp ? "DHCP" : "Static");
                x.Add("subnet", d.NetworkMask);
                x.Add("gateway", d.Gateway);
                x.Add("dns", d.Dns);
                x.Add("webport", d.WebPort);
                x.Add("chkconn", d.CheckConnectivity ? 1 : 0);
                x.Add("curpro", d.IOProtocolName);
                x.Add("nodo", d.DigitalOutputs);
                x.Add("nodi", d.DigitalInputs);
                x.Add("nocon", d.ConnectionCount);
                x.Add("conns", d.ConnectionList);
                x.Add("dadd", d.DconAddress);
                x.Add("dtcpport", d.DconTcpPort);
                x.Add("dmaxc", d.DconMaxConnections);
                x.Add("dmaxcd", d.DconMaxConnectionsPerDevice);
                x.Add("didle", d.DconIdleTimeout);
                x.Add("dcu", d.DconCounterUpdate);
                x.Add("dcs", d.DconChecksum);
                x.Add("dia", d.DconInputActive);
                x.Add("doa", d.DconOutputActive);
                x.Add("dbaud", d.DconBaudRate);
                x.Add("dcmdto", d.DconCommandTimeout);
                x.Add("iopv", d.IOPowerOnValues);
                x.Add("iosv", d.IOSafeValues);
                x.Add("ioev", d.IOEStopValues);
                x.Add("ioel", d.IOEStopLine);
                x.Add("ioed", d.IOEStopEdge);
                x.Add("adminun", d.AdminUser);
                x.Add("adminpass", d.AdminPassword);
                x.Add("enableadmac", d.AdminMacEnabled ? 1 : 0);
                for (int i = 0; i < d.AdminMacs.Length; i++)
                {
                    x.Add("adminmac" + (i + 1).ToString(CultureInfo.InvariantCulture), d.AdminMacs[i]);
                }
                x.Add("username", d.User);
                x.Add("password", d.Password);
                x.Add("enablemlist", d.MacListEnabled ? 1 : 0);
                x.Add("challenge", d.Challenge);
                x.Add("reset", d.ResetSecurity);
                for (int i = 0; i < d.MacList.Length; i++)
                {
                    x.Add("mac" + i.ToString(CultureInfo.InvariantCulture), d.MacList[i]);
                }
                x.Close("devinfo");
            }
            return x.ToString();
        }

        /// <summary>Board readings and the open connections.</summary>
        public string LineInfo()
        {
            Device d = this._Device;
            XmlText x = new XmlText();
            lock (d.Sync)
            {
                x.Open("lineinfo");
                this.AddReadings(x);
                x.Add("nocon", d.ConnectionCount);
                x.Add("conns", d.ConnectionList);
                x.Close("lineinfo");
            }
            return x.ToString();
        }

        /// <summary>Port page of the 0-based Index (/p1 shows index 0); null when there is no such port.</summary>
        public string Port(int Index)
        {
            Device d = this._Device;
            XmlText x = new XmlText();
            lock (d.Sync)
            {
                if (Index < 0 || Index >= d.Ports.Count)
                {
                    return null;
                }
                SerialPortSettings p = d.Ports[Index];
                x.Open("port");
                x.Add("portindex", p.Index);
                x.Add("porttype", p.PortType);
                x.Add("portmode", p.PortMode);
                x.Add("override", p.Override ? 1 : 0);
                x.Add("baud", p.BaudRate);
                x.Add("datasize", p.DataBits);
                x.Add("parity", p.Parity);
                x.Add("stopbits", p.StopBits);
                x.Add("flowcontrol", p.FlowControl);
                x.Add("duplex", p.Duplex);
                x.Add("state", p.Connected ? 1 : 0);
                x.Add("networkprotocol", p.NetworkProtocol);
                x.Add("portno", p.TcpPort);
                x.Add("timeout", p.IdleTimeout);
                x.Add("maxbaud", p.MaximumBaudRate);
                x.Add("minbaud", p.MinimumBaudRate);
                x.Add("dhcp", d.UseDhcp ? 1 : 0);
                x.Add("ctsline", p.CtsLine ? 1 : 0);
                x.Add("rtsline", p.RtsLine ? 1 : 0);
                x.Add("dtrline", p.DtrLine ? 1 : 0);
                x.Add("dsrline", p.DsrLine ? 1 : 0);
                x.Add("riline", p.RiLine ? 1 : 0);
                x.Add("dcdline", p.DcdLine ? 1 : 0);
                x.Add("supportedflowcontrol", p.SupportedFlowControl);
                x.Add("halfduplexsupported", p.HalfDuplexSupported ? 1 : 0);
                x.Add("txinterval", p.TxInterval);
                x.Add("connectedtoip", p.ConnectedIP);
                x.Add("connectedtoport", p.ConnectedPort);
                x.Add("rip", p.TunnelIP);
                x.Add("rport", p.TunnelPort);
                x.Add("tunnelmode", p.TunnelMode);
                x.Close("port");
            }
            return x.ToString();
        }

        /// <summary>The presentation page a browser opens (presentationURL).</summary>
        public string Home()
        {
            Device d = this._Device;
            lock (d.Sync)
            {
                return "<html><head><title>" + SecurityElement.Escape(d.Name) + "</title></head><body><h1>" +
                       SecurityElement.Escape(d.Model + " " + d.Name) + "</h1><p>MAC " + d.MacAddress + ", firmware " +
                       SecurityElement.Escape(d.FirmwareVersion + d.FirmwareType) + "</p></body></html>\n";
            }
        }

        private void AddReadings(XmlText x)
        {
            Device d = this._Device;
            x.Add("va", d.VoltageA);
            x.Add("vb", d.VoltageB);
            x.Add("v5", d.Voltage5);
            x.Add("v3v3", d.Voltage3V3);
            x.Add("tc", d.Temperature);
        }

        /// <summary>
        /// A fully transparent RGBA PNG of the given size: signature, IHDR, one IDAT holding a zlib
        /// stream of stored (uncompressed) deflate blocks, IEND.
        /// </summary>
        private static byte[] BlankPng(int Width, int Height)
        {
            int rowLength = 1 + Width * 4;
            byte[] raw = new byte[rowLength * Height];
            MemoryStream zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x01);
            for (int offset = 0; offset < raw.Length || offset == 0; offset += 65535)
            {
                int length = Math.Min(65535, raw.Length - offset);
                zlib.WriteByte((byte)(offset + length >= raw.Length ? 1 : 0));
                zlib.WriteByte((byte)(length & 0xFF));
                zlib.WriteByte((byte)(length >> 8));
                zlib.WriteByte((byte)(~length & 0xFF));
                zlib.WriteByte((byte)((~length >> 8) & 0xFF));
                zlib.Write(raw, offset, length);
            }
            uint a = 1;
            uint b = 0;
            foreach (byte value in raw)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            WriteBigEndian(zlib, (b << 16) | a);

            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            MemoryStream header = new MemoryStream();
            WriteBigEndian(header, (uint)Width);
            WriteBigEndian(header, (uint)Height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(MemoryStream Png, string Type, byte[] Data)
        {
            byte[] typeBytes = Encoding.ASCII.GetBytes(Type);
            WriteBigEndian(Png, (uint)Data.Length);
            Png.Write(typeBytes, 0, 4);
            Png.Write(Data, 0, Data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte[] part in new byte[][] { typeBytes, Data })
            {
                foreach (byte value in part)
                {
                    crc ^= value;
                    for (int bit = 0; bit < 8; bit++)
                    {
                        crc = ((crc & 1) != 0) ? (0xEDB88320 ^ (crc >> 1)) : (crc >> 1);
                    }
                }
            }
            WriteBigEndian(Png, crc ^ 0xFFFFFFFF);
        }

        private static void WriteBigEndian(MemoryStream Stream, uint Value)
        {
            Stream.WriteByte((byte)(Value >> 24));
            Stream.WriteByte((byte)(Value >> 16));
            Stream.WriteByte((byte)(Value >> 8));
            Stream.WriteByte((byte)Value);
        }

        /// <summary>Indented XML text, values escaped.</summary>
        private sealed class XmlText
        {
            private readonly StringBuilder _Text = new StringBuilder("<?xml version=\"1.0\"?>\n");
            private int _Depth;

            public void Open(string Tag)
            {
                this._Text.Append(' ', this._Depth * 2).Append('<').Append(Tag).Append(">\n");
                this._Depth++;
            }

            public void Close(string Tag)
            {
                this._Depth--;
                this._Text.Append(' ', this._Depth * 2).Append("</").Append(Tag).Append(">\n");
            }

            public void Add(string Tag, string Value)
            {
                this._Text.Append(' ', this._Depth * 2).Append('<').Append(Tag).Append('>')
                    .Append(SecurityElement.Escape(Value ?? "")).Append("</").Append(Tag).Append(">\n");
            }

            public void Add(string Tag, int Value)
            {
                this.Add(Tag, Value.ToString(CultureInfo.InvariantCulture));
            }

            public override string ToString()
            {
                return this._Text.ToString();
            }
        }
    }
}
