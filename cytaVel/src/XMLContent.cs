/*
 * Plain property holders for values read from a device's XML pages: general description, device
 * information, line information, and one object per serial port. They have no behaviour. Every
 * string property starts as "", and every number, flag or enum starts at its zero default, so a
 * value the reader never sets reads as empty rather than null. Several names repeat across classes
 * with the same types, such as DeviceName, MacAddress, FirmwareVersion and IsDHCP. All seven
 * members of LineInfoXMLContent also appear on DeviceInfoXMLContent.
 */
namespace cytaVel
{
    /// <summary>
    /// What EDDeviceUtil reads from the description page (description.xml).
    /// </summary>
    public class DescriptionXMLContent
    {
        public string IconURL { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string ModelNumber { get; set; } = "";
        public string Model { get; set; } = "";
        public string UniqueDeviceName { get; set; } = "";
        public string DeviceUrl { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string FirmwareType { get; set; } = "";
        public string HardwareID { get; set; } = "";
        /// <summary>
        /// A plain count: nothing here ties it to how many PortXMLContent objects exist.
        /// </summary>
        public int NoOfPorts { get; set; }
        public string StaticIPAddress { get; set; } = "";
        public string NetworkMask { get; set; } = "";
        public string GatewayAddress { get; set; } = "";
        /// <summary>
        /// StaticIPAddress, NetworkMask and GatewayAddress are kept beside IsDHCP; nothing in this
        /// class chooses between them by that flag.
        /// </summary>
        public bool IsDHCP { get; set; }
        /// <summary>
        /// Three separate line counts; the class does not check that they agree with each other.
        /// </summary>
        public int NoOfIOLines { get; set; }
        public int NoOfDigitalInputLines { get; set; }
        public int NoOfDigitalOutputLines { get; set; }
        /// <summary>
        /// Held as a raw int, while PortXMLContent keeps its per-port protocol as
        /// NetworkProtocolType.
        /// </summary>
        public int CurrentNetworkIOProtocol { get; set; }
        public int CurrentNetworkIOProtocolTcpPort { get; set; }
        public string UpgradeLink { get; set; } = "";
    }

    /// <summary>
    /// What EDDeviceUtil reads from the device information page (devinfo.xml).
    /// </summary>
    public class DeviceInfoXMLContent
    {
        public string DeviceModel { get; set; } = "";
        public string DeviceModelVariant { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string FirmwareType { get; set; } = "";
        public string FirmwareDate { get; set; } = "";
        public string MacAddress { get; set; } = "";
        /// <summary>
        /// UpTime and FirmwareDate are kept as text and never parsed here.
        /// </summary>
        public string UpTime { get; set; } = "";
        public string VA { get; set; } = "";
        public string VB { get; set; } = "";
        public string V5 { get; set; } = "";
        public string V3V3 { get; set; } = "";
        public string Tc { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string CurrentIPAddress { get; set; } = "";
        public bool IsDHCP { get; set; }
        public string Subnet { get; set; } = "";
        public string GatewayAddress { get; set; } = "";
        public string DNS { get; set; } = "";
        /// <summary>
        /// An int, unlike the port numbers in PortXMLContent, which are uint.
        /// </summary>
        public int WebServerPort { get; set; }
        public bool CheckConnectivity { get; set; }
        public string CurrentProtocolString { get; set; } = "";
        public int NoOfDigitalOutputLines { get; set; }
        public int NoOfDigitalInputLines { get; set; }
        /// <summary>
        /// The count and the connection list text are stored separately, so they can disagree if
        /// the page does.
        /// </summary>
        public int NoOfCurrentConnections { get; set; }
        public string ListOfCurrentConnections { get; set; } = "";
        /// <summary>
        /// Each Dcon setting is stored as a plain int with no range check.
        /// </summary>
        public int DconAddress { get; set; }
        public int DconTcpPort { get; set; }
        public int DconMaxConn { get; set; }
        public int DconMaxConnPerDev { get; set; }
        public int DconIdleTimeout { get; set; }
        public int DconCounterUpdateDirection { get; set; }
        public int DconChecksum { get; set; }
        public int DconInputActiveState { get; set; }
        public int DconOutputActiveState { get; set; }
        public int DconGatewayBaudRate { get; set; }
        public int DconGatewayTimeout { get; set; }
        /// <summary>
        /// The three IO line value sets stay as unparsed strings; IOLinesEStopLine and its edge
        /// direction are ints.
        /// </summary>
        public string IOLinesPowerOnValues { get; set; } = "";
        public string IOLinesSafeValues { get; set; } = "";
        public string IOLinesEStopValues { get; set; } = "";
        public int IOLinesEStopLine { get; set; }
        public int IOLinesEStopLineEdgeDirection { get; set; }
        /// <summary>
        /// Admin name and password, an int switch, and six admin MAC slots numbered 1 to 6.
        /// </summary>
        public string SecurityAdminUserName { get; set; } = "";
        public string SecurityAdminPassword { get; set; } = "";
        public int SecurityAdminMacEnabled { get; set; }
        public string SecurityAdminMac1 { get; set; } = "";
        public string SecurityAdminMac2 { get; set; } = "";
        public string SecurityAdminMac3 { get; set; } = "";
        public string SecurityAdminMac4 { get; set; } = "";
        public string SecurityAdminMac5 { get; set; } = "";
        public string SecurityAdminMac6 { get; set; } = "";
        public string SecurityUserName { get; set; } = "";
        public string SecurityPassword { get; set; } = "";
        /// <summary>
        /// SecurityMacListEnabled, SecurityChallenge and SecurityReset are ints rather than bools,
        /// so any value the page gives is kept as is.
        /// </summary>
        public int SecurityMacListEnabled { get; set; }
        public int SecurityChallenge { get; set; }
        public int SecurityReset { get; set; }
        /// <summary>
        /// Thirty-two MAC slots, SecurityMac0 to SecurityMac31, numbered from 0, unlike the admin
        /// slots, which start at 1; unused slots stay "".
        /// </summary>
        public string SecurityMac0 { get; set; } = "";
        public string SecurityMac1 { get; set; } = "";
        public string SecurityMac2 { get; set; } = "";
        public string SecurityMac3 { get; set; } = "";
        public string SecurityMac4 { get; set; } = "";
        public string SecurityMac5 { get; set; } = "";
        public string SecurityMac6 { get; set; } = "";
        public string SecurityMac7 { get; set; } = "";
        public string SecurityMac8 { get; set; } = "";
        public string SecurityMac9 { get; set; } = "";
        public string SecurityMac10 { get; set; } = "";
        public string SecurityMac11 { get; set; } = "";
        public string SecurityMac12 { get; set; } = "";
        public string SecurityMac13 { get; set; } = "";
        public string SecurityMac14 { get; set; } = "";
        public string SecurityMac15 { get; set; } = "";
        public string SecurityMac16 { get; set; } = "";
        public string SecurityMac17 { get; set; } = "";
        public string SecurityMac18 { get; set; } = "";
        public string SecurityMac19 { get; set; } = "";
        public string SecurityMac20 { get; set; } = "";
        public string SecurityMac21 { get; set; } = "";
        public string SecurityMac22 { get; set; } = "";
        public string SecurityMac23 { get; set; } = "";
        public string SecurityMac24 { get; set; } = "";
        public string SecurityMac25 { get; set; } = "";
        public string SecurityMac26 { get; set; } = "";
        public string SecurityMac27 { get; set; } = "";
        public string SecurityMac28 { get; set; } = "";
        public string SecurityMac29 { get; set; } = "";
        public string SecurityMac30 { get; set; } = "";
        public string SecurityMac31 { get; set; } = "";
    }

    /// <summary>
    /// What EDDeviceUtil reads from the line information page (lineinfo.xml).
    /// </summary>
    public class LineInfoXMLContent
    {
        /// <summary>
        /// Same names and types as the matching DeviceInfoXMLContent members, so values move
        /// between the two one to one.
        /// </summary>
        public string VA { get; set; } = "";
        public string VB { get; set; } = "";
        public string V5 { get; set; } = "";
        public string V3V3 { get; set; } = "";
        public string Tc { get; set; } = "";
        public int NoOfCurrentConnections { get; set; }
        public string ListOfCurrentConnections { get; set; } = "";
    }

    /// <summary>
    /// What EDDeviceUtil reads from one port page (p1..pN).
    /// </summary>
    public class PortXMLContent
    {
        public int PortIndex { get; set; }
        /// <summary>
        /// PortType and PortMode share the SerialPortType enum, so both default to that enum's zero
        /// value.
        /// </summary>
        public SerialPortType PortType { get; set; }
        public SerialPortType PortMode { get; set; }
        public bool Override { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        /// <summary>
        /// Parity, StopBits, FlowControl and DuplexMode are typed enums, unlike the raw
        /// SupportedFlowControl mask further down.
        /// </summary>
        public ParityType Parity { get; set; }
        public StopBitsType StopBits { get; set; }
        public FlowControlType FlowControl { get; set; }
        public DuplexModeType DuplexMode { get; set; }
        public bool PortState { get; set; }
        public NetworkProtocolType NetworkProtocol { get; set; }
        /// <summary>
        /// Network port numbers, timeouts and baud limits are uint, so they can't hold a negative
        /// value.
        /// </summary>
        public uint NetworkPortNumber { get; set; }
        public uint ConnectionIdleTimeout { get; set; }
        /// <summary>
        /// Maximum and minimum baud rates are held apart from BaudRate; nothing here checks that
        /// BaudRate lies between them.
        /// </summary>
        public uint MaximumBaudRate { get; set; }
        public uint MinimumBaudRate { get; set; }
        public bool DhcpWasUsed { get; set; }
        /// <summary>
        /// One flag for each handshake line, plus SupportedFlowControl as a raw uint and
        /// HalfDuplexSupported as its own flag.
        /// </summary>
        public bool CtsLineSupported { get; set; }
        public bool RtsLineSupported { get; set; }
        public bool DtrLineSupported { get; set; }
        public bool DsrLineSupported { get; set; }
        public bool RiLineSupported { get; set; }
        public bool DcdLineSupported { get; set; }
        public uint SupportedFlowControl { get; set; }
        public bool HalfDuplexSupported { get; set; }
        public uint TxInterval { get; set; }
        /// <summary>
        /// ConnectedIP and ConnectedPort start as "" and 0 until set, as do TunnelDeviceIP and
        /// TunnelDevicePort.
        /// </summary>
        public string ConnectedIP { get; set; } = "";
        public uint ConnectedPort { get; set; }
        public string TunnelDeviceIP { get; set; } = "";
        public uint TunnelDevicePort { get; set; }
        /// <summary>
        /// TunnelMode pairs with the two tunnel fields above and starts at the enum's zero value.
        /// </summary>
        public TunnellingMode TunnelMode { get; set; }
    }
}
