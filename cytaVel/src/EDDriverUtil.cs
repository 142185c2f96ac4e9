using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using xDeviceToolsLib;

namespace cytaVel
{
    /// <summary>
    /// What the virtual COM bus driver holds for one device.
    /// </summary>
    public class BusDriverInfo
    {
        public DeviceUtils.DeviceDriverStatusType DriverStatus { get; set; }
        public string MacAddress { get; set; } = "";
        public List<PortDriverInfo> Ports { get; set; } = new List<PortDriverInfo>();
    }

    /// <summary>
    /// What the virtual COM driver holds for one port of a device.
    /// </summary>
    public class PortDriverInfo
    {
        public int PortIndex { get; set; }
        public string HardwareID { get; set; } = "";
        public string DeviceInstanceID { get; set; } = "";
        public uint DeviceInstanceIDNumber { get; set; }
        public string PortName { get; set; } = "";
        public string IPAddress { get; set; } = "";
        public uint NetworkPortNumber { get; set; }
        public uint ProtocolType { get; set; }
        public uint ServerConfigPort { get; set; }
        public uint ServerWebPort { get; set; }
    }

    /// <summary>
    /// Installs, detects, updates, enables and removes the virtual COM driver of a device. A device
    /// is one bus node (hardware ID from the driver INF, e.g. ROOT\ED204) with one child COM port
    /// node per port. The bus node's parameters live under one sub-key per port, "UI1" for port
    /// index 0: MACAddress1 (upper three MAC bytes), MACAddress2 (lower three), AddressToConnect
    /// (the IPv4 address, first octet in the top byte), ServerConfigPort, ServerWebPort, FirmwareVer,
    /// Model, ModelVariant, ServerName, RoutedPortForwaredDevice, PortNumber, ProtocolType,
    /// SerialType and PortType (bit n set: port n in RS422/485 mode; 0xF0: IO port). A port node
    /// holds PortName and, under "UI1", DuplexMode. EDDeviceList._DetectInstalledDevicesThreadFunction
    /// reads the same names back.
    /// </summary>
    public class EDDriverUtil : IDisposable
    {
        private const uint _IOPortType = 0xF0;

        private DeviceUtils _DeviceUtils = new DeviceUtils();
        private UIntPtr _DeviceInfoSet;

        public EDDriverUtil()
        {
            // Every node, present or not, so phantoms are seen too.
            this._DeviceInfoSet = this._DeviceUtils.CreateDeviceInfoSet(Win32API.DIGCF.DIGCF_ALLCLASSES);
        }

        /// <summary>
        /// Removes the bus nodes of this hardware ID that are not present (left by an install that
        /// did not finish), with their ports. True when any was removed.
        /// </summary>
        public bool CleanUpPhantomDriver(string HardwareID)
        {
            bool bRemoved = false;
            foreach (Win32API.DEVINFO_DATA bus in this._FindBusNodes(HardwareID))
            {
                Win32API.DEVINFO_DATA node = bus;
                if (this._DeviceUtils.GetDeviceNodeStatus(node) == DeviceUtils.DeviceDriverStatusType.DriverStatus_NotPresent)
                {
                    TraceLogger.LogInfo("Removing phantom driver node " + node.DevInst.ToString() + " of " + HardwareID, "EDDriverUtil", "CleanUpPhantomDriver");
                    bRemoved |= this._DeviceUtils.RemoveDevice(this._DeviceInfoSet, ref node);
                }
            }
            return bRemoved;
        }

        /// <summary>
        /// Finds the present bus node whose AddressToConnect is IPAddress ("ip", or "ip:webport"
        /// for a routed device, which must match ServerWebPort too) and fills Info.
        /// </summary>
        public bool DetectDriverInstalled(string HardwareID, string IPAddress, string ModelNumber, ref BusDriverInfo Info)
        {
            return this._DetectDriverInstalled(HardwareID, IPAddress, null, ref Info);
        }

        /// <summary>
        /// Finds the present bus node holding MacAddress, whatever its address, and fills Info.
        /// </summary>
        public bool DetectDriverInstalled(string HardwareID, string IPAddress, string ModelNumber, string MacAddress, ref BusDriverInfo Info)
        {
            return this._DetectDriverInstalled(HardwareID, IPAddress, MacAddress, ref Info);
        }

        /// <summary>
        /// Registers a bus node for the device, writes its parameters, starts it and adds one COM
        /// port node per port of dev.Ports (each gets the lowest free COM name). A node left for
        /// the same MAC is removed first. False, with nothing left behind, when the hardware ID is
        /// not in the driver INF, the MAC or address cannot be packed, or a step fails.
        /// </summary>
        public bool InstallDeviceDriver(EDDevice dev)
        {
            uint Mac1, Mac2, Address;
            TraceLogger.LogInfo("In -" + dev.IPAddress + " " + dev.HardwareID, "EDDriverUtil", "InstallDeviceDriver");

            if ((dev.Ports.Count == 0) || !EDDriverUtil._PackMacAddress(dev.MacAddress, out Mac1, out Mac2) || !EDDriverUtil._PackIPAddress(dev.IPAddress, out Address))
            {
                TraceLogger.LogError("Out - no ports, or MAC/IP address not valid -" + dev.IPAddress, "EDDriverUtil", "InstallDeviceDriver");
                return false;
            }

            string infPath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Driver"), "BbIBus.inf");
            if (!this._DeviceUtils.GetHwIdFromInfFile(infPath).Exists(id => string.Equals(id, dev.HardwareID, StringComparison.OrdinalIgnoreCase)))
            {
                TraceLogger.LogError("Out - " + dev.HardwareID + " is not in " + infPath, "EDDriverUtil", "InstallDeviceDriver");
                return false;
            }

            this._RemoveBusNodes(dev.HardwareID, dev.MacAddress);

            Win32API.DEVINFO_DATA bus = new Win32API.DEVINFO_DATA(true);
            if (!this._DeviceUtils.CreateDevice(this._DeviceInfoSet, dev.HardwareID, ref bus))
            {
                TraceLogger.LogError("Out - could not create the bus node -" + dev.IPAddress, "EDDriverUtil", "InstallDeviceDriver");
                return false;
            }

            bool bOk = true;
            uint PortTypeMask = 0;
            for (int j = 0; j < dev.Ports.Count; j++)
            {
                if ((dev.Ports[j].PortType == SerialPortType.RS422485) || (dev.Ports[j].PortMode == SerialPortType.RS422485))
                {
                    PortTypeMask |= (uint)(1 << j);
                }
            }

            DeviceRegistryInfo busReg = new DeviceRegistryInfo(this._DeviceInfoSet, bus);
            for (int j = 0; j < dev.Ports.Count && bOk; j++)
            {
                EDPort port = dev.Ports[j];
                string subKey = "UI" + (j + 1).ToString();
                bOk = busReg.m_SetDeviceParameter("MACAddress1", subKey, Mac1)
                    && busReg.m_SetDeviceParameter("MACAddress2", subKey, Mac2)
                    && busReg.m_SetDeviceParameter("AddressToConnect", subKey, Address)
                    && busReg.m_SetDeviceParameter("ServerConfigPort", subKey, dev.ConfigPort)
                    && busReg.m_SetDeviceParameter("ServerWebPort", subKey, dev.WebPort)
                    && busReg.m_SetDeviceParameter("FirmwareVer", subKey, dev.FirmwareVersion ?? "")
                    && busReg.m_SetDeviceParameter("Model", subKey, dev.ModelNumber ?? "")
                    && busReg.m_SetDeviceParameter("ModelVariant", subKey, dev.ModelVariant ?? "")
                    && busReg.m_SetDeviceParameter("ServerName", subKey, dev.DeviceName ?? "")
                    && busReg.m_SetDeviceParameter("RoutedPortForwaredDevice", subKey, dev.RoutedPortForwaredDevice ? 1u : 0u)
                    && busReg.m_SetDeviceParameter("PortNumber", subKey, port.NetworkPortNumber)
                    && busReg.m_SetDeviceParameter("ProtocolType", subKey, (uint)port.NetworkProtocol)
                    && busReg.m_SetDeviceParameter("SerialType", subKey, (uint)port.PortType)
                    && busReg.m_SetDeviceParameter("PortType", subKey, port.PortType == SerialPortType.IOPort ? _IOPortType : PortTypeMask);
            }

            bOk = bOk && this._DeviceUtils.InstallDevice(this._DeviceInfoSet, ref bus);

            for (int j = 0; j < dev.Ports.Count && bOk; j++)
            {
                Win32API.DEVINFO_DATA port = new Win32API.DEVINFO_DATA(true);
                bOk = this._DeviceUtils.CreateChildDevice(this._DeviceInfoSet, ref bus, EDDriverUtil._PortHardwareID(dev.HardwareID, dev.Ports[j].PortType), ref port)
                    && new DeviceRegistryInfo(this._DeviceInfoSet, port).m_SetDeviceParameter("DuplexMode", "UI1", (uint)dev.Ports[j].DuplexMode);
            }

            bOk = bOk && this._DeviceUtils.GetDeviceNodeStatus(bus) == DeviceUtils.DeviceDriverStatusType.DriverStatus_Working;
            if (!bOk)
            {
                TraceLogger.LogError("Out - installation failed, removing the bus node -" + dev.IPAddress, "EDDriverUtil", "InstallDeviceDriver");
                this._DeviceUtils.RemoveDevice(this._DeviceInfoSet, ref bus);
                return false;
            }

            TraceLogger.LogInfo("Out - installed " + dev.Ports.Count.ToString() + " ports -" + dev.IPAddress, "EDDriverUtil", "InstallDeviceDriver");
            return true;
        }

        /// <summary>
        /// Removes every bus node of the device (by MAC) with its COM port nodes. True when none is
        /// left.
        /// </summary>
        public bool RemoveDeviceDriver(EDDevice dev)
        {
            TraceLogger.LogInfo("In -" + dev.IPAddress + " " + dev.HardwareID, "EDDriverUtil", "RemoveDeviceDriver");
            return this._RemoveBusNodes(dev.HardwareID, dev.MacAddress);
        }

        public void EnableCardDriver(string HardwareID, string IPAddress, string ModelNumber)
        {
            Win32API.DEVINFO_DATA bus;
            if (this._FindBusNode(HardwareID, IPAddress, null, out bus))
            {
                TraceLogger.LogInfo("Enabling " + HardwareID + " at " + IPAddress, "EDDriverUtil", "EnableCardDriver");
                this._DeviceUtils.EnableDevice(this._DeviceInfoSet, ref bus);
            }
        }

        /// <summary>
        /// Restarts the device's bus node: disable, then enable.
        /// </summary>
        public void DisableEnableCardDriver(string HardwareID, string IPAddress, string Model)
        {
            Win32API.DEVINFO_DATA bus;
            if (this._FindBusNode(HardwareID, IPAddress, null, out bus))
            {
                TraceLogger.LogInfo("Restarting " + HardwareID + " at " + IPAddress, "EDDriverUtil", "DisableEnableCardDriver");
                this._DeviceUtils.DisbleDevice(this._DeviceInfoSet, ref bus);
                Thread.Sleep(500);
                this._DeviceUtils.EnableDevice(this._DeviceInfoSet, ref bus);
            }
        }

        /// <summary>
        /// Rewrites one port's parameters on the bus node that holds the port node
        /// DeviceInstanceID (sub-key "UI" + (PortIndex + 1)), and DuplexMode on the port node.
        /// ReceiverBits becomes PortType: the port's RS422/485 bit, or the IO port type for an IO
        /// port.
        /// </summary>
        public bool UpdatePortDriverInformation(string DeviceInstanceID, int PortIndex, string IPAddress, int NetworkPortNumber, int ProtocolType, int ServerConfigPort, int ServerWebPort, string MacAddress, int DuplexMode, int ReceiverBits)
        {
            uint Mac1, Mac2, Address;
            Win32API.DEVINFO_DATA port = new Win32API.DEVINFO_DATA(true);
            Win32API.DEVINFO_DATA bus;
            string instanceID = DeviceInstanceID;

            if (!this._DeviceUtils.GetDeviceInfoDataFromDevInstId(this._DeviceInfoSet, ref instanceID, ref port)
                || !this._FindParentBusNode(DeviceInstanceID, out bus)
                || !EDDriverUtil._PackMacAddress(MacAddress, out Mac1, out Mac2)
                || !EDDriverUtil._PackIPAddress(IPAddress, out Address))
            {
                TraceLogger.LogError("Port node, bus node or addresses not found/valid: " + DeviceInstanceID, "EDDriverUtil", "UpdatePortDriverInformation");
                return false;
            }

            DeviceRegistryInfo busReg = new DeviceRegistryInfo(this._DeviceInfoSet, bus);
            string subKey = "UI" + (PortIndex + 1).ToString();
            uint PortType = ReceiverBits == (int)SerialPortType.IOPort ? _IOPortType : (uint)ReceiverBits;
            TraceLogger.LogInfo(DeviceInstanceID + " -> " + IPAddress + ":" + NetworkPortNumber.ToString(), "EDDriverUtil", "UpdatePortDriverInformation");
            return busReg.m_SetDeviceParameter("AddressToConnect", subKey, Address)
                && busReg.m_SetDeviceParameter("PortNumber", subKey, (uint)NetworkPortNumber)
                && busReg.m_SetDeviceParameter("ProtocolType", subKey, (uint)ProtocolType)
                && busReg.m_SetDeviceParameter("ServerConfigPort", subKey, (uint)ServerConfigPort)
                && busReg.m_SetDeviceParameter("ServerWebPort", subKey, (uint)ServerWebPort)
                && busReg.m_SetDeviceParameter("MACAddress1", subKey, Mac1)
                && busReg.m_SetDeviceParameter("MACAddress2", subKey, Mac2)
                && busReg.m_SetDeviceParameter("PortType", subKey, PortType)
                && new DeviceRegistryInfo(this._DeviceInfoSet, port).m_SetDeviceParameter("DuplexMode", "UI1", (uint)DuplexMode);
        }

        public void Dispose()
        {
            Win32API.SetupDiDestroyDeviceInfoList(this._DeviceInfoSet);
        }

        private bool _DetectDriverInstalled(string HardwareID, string IPAddress, string MacAddress, ref BusDriverInfo Info)
        {
            Win32API.DEVINFO_DATA bus;
            if (!this._FindBusNode(HardwareID, IPAddress, MacAddress, out bus))
            {
                return false;
            }

            DeviceRegistryInfo busReg = new DeviceRegistryInfo(this._DeviceInfoSet, bus);
            DeviceUtils.DeviceDriverStatusType status = this._DeviceUtils.GetDeviceNodeStatus(bus);
            Info.DriverStatus = status == DeviceUtils.DeviceDriverStatusType.DEVICE_DISABLED ? DeviceUtils.DeviceDriverStatusType.DriverStatus_Disabled : status;
            Info.MacAddress = EDDriverUtil._UnpackMacAddress(EDDriverUtil._GetDword(busReg, "MACAddress1", "UI1"), EDDriverUtil._GetDword(busReg, "MACAddress2", "UI1"));
            Info.Ports = new List<PortDriverInfo>();

            uint noOfPorts = this._DeviceUtils.GetNoOfChildDevices(this._DeviceInfoSet, ref bus);
            for (uint j = 0; j < noOfPorts; j++)
            {
                Win32API.DEVINFO_DATA port = new Win32API.DEVINFO_DATA(true);
                string instanceID = this._DeviceUtils.GetChildHardwareID(this._DeviceInfoSet, ref bus, j);
                if (!this._DeviceUtils.GetDeviceInfoDataFromDevInstId(this._DeviceInfoSet, ref instanceID, ref port))
                {
                    continue;
                }
                DeviceRegistryInfo portReg = new DeviceRegistryInfo(this._DeviceInfoSet, port);
                string subKey = "UI" + (j + 1).ToString();
                PortDriverInfo pdi = new PortDriverInfo();
                pdi.PortIndex = (int)j;
                pdi.HardwareID = portReg.HardwareIDs.Length > 0 ? portReg.HardwareIDs[0] : "";
                pdi.DeviceInstanceID = instanceID;
                pdi.DeviceInstanceIDNumber = port.DevInst;
                pdi.PortName = (portReg.m_GetDeviceParameter("PortName", "") as string) ?? "";
                pdi.IPAddress = EDDriverUtil._UnpackIPAddress(EDDriverUtil._GetDword(busReg, "AddressToConnect", subKey));
                pdi.NetworkPortNumber = EDDriverUtil._GetDword(busReg, "PortNumber", subKey);
                pdi.ProtocolType = EDDriverUtil._GetDword(busReg, "ProtocolType", subKey);
                pdi.ServerConfigPort = EDDriverUtil._GetDword(busReg, "ServerConfigPort", subKey);
                pdi.ServerWebPort = EDDriverUtil._GetDword(busReg, "ServerWebPort", subKey);
                Info.Ports.Add(pdi);
            }

            TraceLogger.LogInfo(HardwareID + " at " + IPAddress + ": " + Info.DriverStatus.ToString() + ", " + Info.Ports.Count.ToString() + " ports", "EDDriverUtil", "DetectDriverInstalled");
            return true;
        }

        /// <summary>
        /// The bus nodes of HardwareID, present or not.
        /// </summary>
        private List<Win32API.DEVINFO_DATA> _FindBusNodes(string HardwareID)
        {
            if (string.IsNullOrEmpty(HardwareID))
            {
                return new List<Win32API.DEVINFO_DATA>();
            }
            return this._DeviceUtils.FindDeviceByHardwareID(this._DeviceInfoSet, HardwareID);
        }

        /// <summary>
        /// The first present bus node of HardwareID holding MacAddress, or (MacAddress null) whose
        /// address is IPAddress ("ip" or "ip:webport").
        /// </summary>
        private bool _FindBusNode(string HardwareID, string IPAddress, string MacAddress, out Win32API.DEVINFO_DATA Bus)
        {
            string[] address = (IPAddress ?? "").Split(':');
            foreach (Win32API.DEVINFO_DATA node in this._FindBusNodes(HardwareID))
            {
                if (this._DeviceUtils.GetDeviceNodeStatus(node) == DeviceUtils.DeviceDriverStatusType.DriverStatus_NotPresent)
                {
                    continue;
                }
                DeviceRegistryInfo busReg = new DeviceRegistryInfo(this._DeviceInfoSet, node);
                bool bMatch;
                if (MacAddress != null)
                {
                    bMatch = this._HoldsMacAddress(busReg, MacAddress);
                }
                else
                {
                    bMatch = (EDDriverUtil._UnpackIPAddress(EDDriverUtil._GetDword(busReg, "AddressToConnect", "UI1")) == address[0])
                        && ((address.Length < 2) || (EDDriverUtil._GetDword(busReg, "ServerWebPort", "UI1").ToString() == address[1]));
                }
                if (bMatch)
                {
                    Bus = node;
                    return true;
                }
            }
            Bus = new Win32API.DEVINFO_DATA(true);
            return false;
        }

        /// <summary>
        /// The bus node one of whose children is the port node PortInstanceID.
        /// </summary>
        private bool _FindParentBusNode(string PortInstanceID, out Win32API.DEVINFO_DATA Bus)
        {
            string infPath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Driver"), "BbIBus.inf");
            foreach (string id in this._DeviceUtils.GetHwIdFromInfFile(infPath))
            {
                foreach (Win32API.DEVINFO_DATA node in this._FindBusNodes(id))
                {
                    Win32API.DEVINFO_DATA bus = node;
                    uint noOfPorts = this._DeviceUtils.GetNoOfChildDevices(this._DeviceInfoSet, ref bus);
                    for (uint j = 0; j < noOfPorts; j++)
                    {
                        if (string.Equals(this._DeviceUtils.GetChildHardwareID(this._DeviceInfoSet, ref bus, j), PortInstanceID, StringComparison.OrdinalIgnoreCase))
                        {
                            Bus = bus;
                            return true;
                        }
                    }
                }
            }
            Bus = new Win32API.DEVINFO_DATA(true);
            return false;
        }

        /// <summary>
        /// Removes the bus nodes of HardwareID holding MacAddress; true when none is left.
        /// </summary>
        private bool _RemoveBusNodes(string HardwareID, string MacAddress)
        {
            bool bOk = true;
            foreach (Win32API.DEVINFO_DATA node in this._FindBusNodes(HardwareID))
            {
                Win32API.DEVINFO_DATA bus = node;
                if (this._HoldsMacAddress(new DeviceRegistryInfo(this._DeviceInfoSet, bus), MacAddress))
                {
                    TraceLogger.LogInfo("Removing bus node " + bus.DevInst.ToString() + " of " + MacAddress, "EDDriverUtil", "_RemoveBusNodes");
                    bOk &= this._DeviceUtils.RemoveDevice(this._DeviceInfoSet, ref bus);
                }
            }
            return bOk;
        }

        private bool _HoldsMacAddress(DeviceRegistryInfo BusReg, string MacAddress)
        {
            return string.Equals(EDDriverUtil._UnpackMacAddress(EDDriverUtil._GetDword(BusReg, "MACAddress1", "UI1"), EDDriverUtil._GetDword(BusReg, "MACAddress2", "UI1")),
                (MacAddress ?? "").Replace('-', ':'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The port node's hardware ID names the bus and the port type, e.g. BbIBus\ED204_RS232;
        /// EDDevice infers an offline port's type from it.
        /// </summary>
        private static string _PortHardwareID(string BusHardwareID, SerialPortType PortType)
        {
            string bus = BusHardwareID.Substring(BusHardwareID.LastIndexOf('\\') + 1).ToUpperInvariant();
            return @"BbIBus\" + bus + "_" + (PortType == SerialPortType.IOPort ? "IO" : PortType.ToString());
        }

        private static uint _GetDword(DeviceRegistryInfo Reg, string Name, string SubKey)
        {
            object value = Reg.m_GetDeviceParameter(Name, SubKey);
            return value is uint ? (uint)value : 0;
        }

        /// <summary>
        /// "00:0A:4F:12:34:56" (':' or '-' between the bytes) gives 0x000A4F and 0x123456.
        /// </summary>
        private static bool _PackMacAddress(string MacAddress, out uint Mac1, out uint Mac2)
        {
            ulong mac;
            string hex = (MacAddress ?? "").Replace(":", "").Replace("-", "");
            Mac1 = Mac2 = 0;
            if (hex.Length != 12 || !ulong.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out mac))
            {
                return false;
            }
            Mac1 = (uint)(mac >> 24) & 0xFFFFFF;
            Mac2 = (uint)mac & 0xFFFFFF;
            return true;
        }

        private static string _UnpackMacAddress(uint Mac1, uint Mac2)
        {
            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", (Mac1 >> 16) & 0xFF, (Mac1 >> 8) & 0xFF, Mac1 & 0xFF, (Mac2 >> 16) & 0xFF, (Mac2 >> 8) & 0xFF, Mac2 & 0xFF);
        }

        /// <summary>
        /// "10.77.0.11" gives 0x0A4D000B: the first octet in the top byte.
        /// </summary>
        private static bool _PackIPAddress(string IPAddress, out uint Address)
        {
            System.Net.IPAddress ip;
            Address = 0;
            if (!System.Net.IPAddress.TryParse(IPAddress ?? "", out ip) || ip.GetAddressBytes().Length != 4)
            {
                return false;
            }
            byte[] b = ip.GetAddressBytes();
            Address = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
            return true;
        }

        private static string _UnpackIPAddress(uint Address)
        {
            return string.Format("{0}.{1}.{2}.{3}", (Address >> 24) & 0xFF, (Address >> 16) & 0xFF, (Address >> 8) & 0xFF, Address & 0xFF);
        }
    }
}
