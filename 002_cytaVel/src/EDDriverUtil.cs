using System;
using System.Collections.Generic;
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
    /// Installs, detects, updates, enables and removes the virtual COM driver of a device.
    /// </summary>
    public class EDDriverUtil : IDisposable
    {
        public bool CleanUpPhantomDriver(string HardwareID)
        {
            return false;
        }

        public bool DetectDriverInstalled(string HardwareID, string IPAddress, string ModelNumber, ref BusDriverInfo Info)
        {
            return false;
        }

        public bool DetectDriverInstalled(string HardwareID, string IPAddress, string ModelNumber, string MacAddress, ref BusDriverInfo Info)
        {
            return false;
        }

        public bool InstallDeviceDriver(EDDevice dev)
        {
            return false;
        }

        public bool RemoveDeviceDriver(EDDevice dev)
        {
            return false;
        }

        public void EnableCardDriver(string HardwareID, string IPAddress, string ModelNumber)
        {
        }

        public void DisableEnableCardDriver(string HardwareID, string IPAddress, string Model)
        {
        }

        public bool UpdatePortDriverInformation(string DeviceInstanceID, int PortIndex, string IPAddress, int NetworkPortNumber, int ProtocolType, int ServerConfigPort, int ServerWebPort, string MacAddress, int DuplexMode, int ReceiverBits)
        {
            return false;
        }

        public void Dispose()
        {
        }
    }
}
