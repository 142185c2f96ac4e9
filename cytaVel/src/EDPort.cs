/*
 * Models one serial port of a device: its identity (name, index, hardware and device-instance
 * IDs), line settings, capability limits, network protocol and tunnel settings, mostly as plain
 * fields behind properties. A few members act on the Windows device node itself through the
 * DeviceUtils and SetupAPI helpers: DriverStatus, the driver duplex setting and ChangeComNumber.
 * Each of those device operations builds a device info set over all classes, finds the node by
 * DeviceInstanceID, acts on it and destroys the set. The connected-IP and tunnel setters raise
 * OnPortStatusChanged with PortIndex when their stored value changes.
 */
using System;

using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Management; //WMI
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Configuration.Install;

using xDeviceToolsLib;
using Newtonsoft.Json;
using Ionic.Zip;

namespace cytaVel
{
    public class EDPort
    {
        /// <summary>
        /// Empty means no device node is known, and DriverStatus then returns without a query. The
        /// device operations find the node by this string, while DriverStatus queries by
        /// DeviceInstanceIDNumber, so both need to name the same node.
        /// </summary>
        private string _DeviceInstanceID = "";
        private string _PortName;
        private int _PortIndex;
        private string _HardwareID;
        private uint _DeviceInstanceIDNumber = 0;
        private SerialPortType _PortType;
        private SerialPortType _PortMode;

        private int _Baud;
        private int _DataBits;
        private StopBitsType _StopBits;
        private ParityType _Parity;
        private FlowControlType _FlowControl;
        private DuplexModeType _DuplexMode;

        private bool _PortState = false;
        /// <summary>
        /// Network defaults: port 9001 with the RFC 2217 telnet server protocol and an idle timeout
        /// of 0.
        /// </summary>
        private uint _NetworkPortNumber = 9001;
        private NetworkProtocolType _NetworkProtocol = NetworkProtocolType.TELNET_RFC2217_SERVER;
        private uint _ConnectionIdleTimeout = 0;

        /// <summary>
        /// Capability defaults: a 110 to 115200 baud range, every modem line reported as supported,
        /// a flow-control value with all eight low bits set, and half duplex off.
        /// </summary>
        private uint _MaxBaud = 115200;
        private uint _MinBaud = 110;
        private bool _DhcpWasUsed = false;
        private bool _CtsLineSupported = true;
        private bool _RtsLineSupported = true;
        private bool _DtrLineSupported = true;
        private bool _DsrLineSupported = true;
        private bool _RiLineSupported = true;
        private bool _DcdLineSupported = true;
        private uint _SupportedFlowControl = 0xff;
        private bool _HalfDuplexSupported = false;

        private bool _Override = false;
        private string _ConnectedIP = "0.0.0.0";

        private string _TunnelDeviceIP = "192.168.0.0";
        private uint _TunnelDevicePort = 9001;
        private TunnellingMode _TunnelMode;


        #region "Cache Value"
        /// <summary>
        /// Use to cache the driver txInterval so that the user can set again later.
        /// </summary>
        public uint TxInterval { get; set; }
        /// <summary>
        /// Use to cache the driver  ConnectedPort ID so that the user can set again later.
        /// </summary>
        public uint ConnectedPort { get; set; }

        #endregion

        /// <summary>
        /// Subscribers receive PortIndex, not the port object. Only the setters of ConnnectedIP,
        /// TunnelDeviceIP, TunnelDevicePort and TunnelMode raise it. They do so synchronously on
        /// the setting thread, after the field is updated, and only when the value differs.
        /// </summary>
        public delegate void OnPortStatusChangedHandler(int PortIndex);
        public event OnPortStatusChangedHandler OnPortStatusChanged;

        public override string ToString()
        {
            return PortName;
        }


        /// <summary>
        /// Each read creates a DeviceUtils and asks Windows for the node status by
        /// DeviceInstanceIDNumber. With no instance ID it returns the enum's default value without
        /// any device call.
        /// </summary>
        public DeviceUtils.DeviceDriverStatusType DriverStatus
        {
            get
            {
                if (_DeviceInstanceID.Length == 0)
                {
                    return default(DeviceUtils.DeviceDriverStatusType);
                }
                else
                {
                    DeviceUtils tool = new DeviceUtils();

                    return tool.GetDeviceNodeStatus(_DeviceInstanceIDNumber);
                }
            }
        }

        public string PortName
        {
            get
            {
                return _PortName;
            }
            set
            {
                _PortName = value;
            }
        }
        public int PortIndex
        {
            get
            {
                return _PortIndex;
            }
            set
            {
                _PortIndex = value;
            }
        }
        public string HardwareID
        {
            get
            {
                return _HardwareID;
            }
            set
            {
                _HardwareID = value;
            }
        }

        public string DeviceInstanceID
        {
            get
            {
                return _DeviceInstanceID;
            }
            set
            {
                _DeviceInstanceID = value;
            }
        }
        public uint DeviceInstanceIDNumber
        {
            get
            {
                return _DeviceInstanceIDNumber;
            }
            set
            {
                _DeviceInstanceIDNumber = value;
            }
        }
        public cytaVel.SerialPortType PortType
        {
            get
            {
                return _PortType;
            }
            set
            {
                _PortType = value;
            }
        }

        public cytaVel.SerialPortType PortMode
        {
            get
            {
                return _PortMode;
            }
            set
            {
                _PortMode = value;
            }
        }
        public Int32 BaudRate
        {
            get
            {
                return _Baud;
            }
            set
            {
                _Baud = value;
            }
        }
        public Int32 DataBits
        {
            get
            {
                return _DataBits;
            }
            set
            {
                _DataBits = value;
            }
        }
        public ParityType Parity
        {
            get
            {
                return _Parity;
            }
            set
            {
                _Parity = value;
            }
        }
        public StopBitsType StopBits
        {
            get
            {
                return _StopBits;
            }
            set
            {
                _StopBits = value;
            }
        }
        public FlowControlType FlowControl
        {
            get
            {
                return _FlowControl;
            }
            set
            {
                _FlowControl = value;
            }
        }
        /// <summary>
        /// Use DriverSettingDuplexMode to change the driver setting.
        /// </summary>
        public DuplexModeType DuplexMode
        {
            get
            {
                return _DuplexMode;
            }
            set
            {
                _DuplexMode = value;
            }
        }
        public bool Override
        {
            get
            {
                return _Override;
            }
            set
            {
                _Override = value;
            }
        }
        public bool PortState
        {
            get
            {
                return _PortState;
            }
            set
            {
                _PortState = value;
            }
        }
        public uint NetworkPortNumber
        {
            get
            {
                return _NetworkPortNumber;
            }
            set
            {
                _NetworkPortNumber = value;
            }
        }
        public NetworkProtocolType NetworkProtocol
        {
            get
            {
                return _NetworkProtocol;
            }
            set
            {
                _NetworkProtocol = value;
            }
        }
        public uint ConnectionIdleTimeout
        {
            get
            {
                return _ConnectionIdleTimeout;
            }
            set
            {
                _ConnectionIdleTimeout = value;
            }
        }
        public uint MaximumBaudRate
        {
            get
            {
                return _MaxBaud;
            }
            set
            {
                _MaxBaud = value;
            }
        }
        public uint MinimumBaudRate
        {
            get
            {
                return _MinBaud;
            }
            set
            {
                _MinBaud = value;
            }
        }
        public bool DhcpWasUsed
        {
            get
            {
                return _DhcpWasUsed;
            }
            set
            {
                _DhcpWasUsed = value;
            }
        }
        public bool CtsLineSupported
        {
            get
            {
                return _CtsLineSupported;
            }
            set
            {
                _CtsLineSupported = value;
            }
        }
        public bool RtsLineSupported
        {
            get
            {
                return _RtsLineSupported;
            }
            set
            {
                _RtsLineSupported = value;
            }
        }
        public bool DtrLineSupported
        {
            get
            {
                return _DtrLineSupported;
            }
            set
            {
                _DtrLineSupported = value;
            }
        }
        public bool DsrLineSupported
        {
            get
            {
                return _DsrLineSupported;
            }
            set
            {
                _DsrLineSupported = value;
            }
        }
        public bool RiLineSupported
        {
            get
            {
                return _RiLineSupported;
            }
            set
            {
                _RiLineSupported = value;
            }
        }

        public bool DcdLineSupported
        {
            get
            {
                return _DcdLineSupported;
            }
            set
            {
                _DcdLineSupported = value;
            }
        }
        public uint SupportedFlowControl
        {
            get
            {
                return _SupportedFlowControl;
            }
            set
            {
                _SupportedFlowControl = value;
            }
        }
        public bool HalfDuplexSupported
        {
            get
            {
                return _HalfDuplexSupported;
            }
            set
            {
                _HalfDuplexSupported = value;
            }
        }


        public string ConnnectedIP
        {
            get
            {
                if (_ConnectedIP == "")
                {
                    return "0.0.0.0";
                }
                return _ConnectedIP;
            }
            set
            {
                bool changed = (_ConnectedIP != value);

                _ConnectedIP = value;

                if (changed)
                    if (OnPortStatusChanged != null)
                        OnPortStatusChanged(_PortIndex);
            }
        }

        public string TunnelDeviceIP
        {
            get
            {
                if (_TunnelDeviceIP == "")
                {
                    return "0.0.0.0";
                }
                return _TunnelDeviceIP;
            }
            set
            {
                bool changed = (_TunnelDeviceIP != value);

                _TunnelDeviceIP = value;
                if (changed)
                    if (OnPortStatusChanged != null)
                        OnPortStatusChanged(_PortIndex);

            }
        }

        public uint TunnelDevicePort
        {
            get
            {
                return _TunnelDevicePort;
            }
            set
            {
                bool changed = (_TunnelDevicePort != value);
                _TunnelDevicePort = value;
                if (changed)
                    if (OnPortStatusChanged != null)
                        OnPortStatusChanged(_PortIndex);
            }
        }
        public TunnellingMode TunnelMode
        {
            get
            {
                return _TunnelMode;
            }
            set
            {
                bool changed = (_TunnelMode != value);
                _TunnelMode = value;
                if (changed)
                    if (OnPortStatusChanged != null)
                        OnPortStatusChanged(_PortIndex);
            }
        }


        /// <summary>
        /// This is utility function to get registry value for user's program. This is so unsually function, should only need to use 
        /// this function when you trying to get a hidden feature.
        /// </summary>
        public DuplexModeType GetDriverSettingDuplexMode()
        {
            // Duplex applies only to an RS422485 port, or to an RS232422485 port currently in
            // RS422485 mode. Every other combination returns DUPLEX_MODE_NONE with no device
            // access.
            if ((_PortType == SerialPortType.RS422485) || ((_PortType == SerialPortType.RS232422485) && (_PortMode == SerialPortType.RS422485)))
            {
                DeviceUtils tool = new DeviceUtils();
                Win32API.DEVINFO_DATA deviceInfoData = new Win32API.DEVINFO_DATA(true);
                // SetupAPI requires cbSize set to the structure size before the struct is passed
                // to any lookup.
                deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(Win32API.DEVINFO_DATA));
                string instanceID = DeviceInstanceID;
                UIntPtr hDeviceInfoSet = tool.CreateDeviceInfoSet(Win32API.DIGCF.DIGCF_ALLCLASSES);
                try
                {
                    if (tool.GetDeviceInfoDataFromDevInstId(hDeviceInfoSet, ref instanceID, ref deviceInfoData))
                    {
                        DeviceRegistryInfo dri = new DeviceRegistryInfo(hDeviceInfoSet, deviceInfoData);
                        // The value is read from the node's device parameters as "DuplexMode" with
                        // type "UI1". A null result, or a node that is not found, falls through to
                        // DUPLEX_MODE_NONE.
                        object oVal = dri.m_GetDeviceParameter("DuplexMode", "UI1");

                        // Unboxing to uint succeeds only if the helper returns a boxed uint. The
                        // number is then cast straight to the enum without a range check.
                        if (oVal != null)
                            return (DuplexModeType)((uint)oVal);
                    }
                }
                finally
                {
                    // The info set is destroyed on every path, including the early return with the
                    // read value.
                    Win32API.SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
                }
            }
            return DuplexModeType.DUPLEX_MODE_NONE;
        }
        /// <summary>
        /// This is the recomand way to set duplex mode, this function do everything for you when you choose certain mode,disable and enable port is needed.
        /// </summary>
        public void SetDriverSettingDuplexMode(DuplexModeType duplex)
        {
            if ((_PortType == SerialPortType.RS422485) || ((_PortType == SerialPortType.RS232422485) && (_PortMode == SerialPortType.RS422485)))
            {
                DeviceUtils tool = new DeviceUtils();
                Win32API.DEVINFO_DATA deviceInfoData = new Win32API.DEVINFO_DATA(true);
                deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(Win32API.DEVINFO_DATA));
                string instanceID = DeviceInstanceID;
                UIntPtr hDeviceInfoSet = tool.CreateDeviceInfoSet(Win32API.DIGCF.DIGCF_ALLCLASSES);
                if (tool.GetDeviceInfoDataFromDevInstId(hDeviceInfoSet, ref instanceID, ref deviceInfoData))
                {
                    DeviceRegistryInfo dri = new DeviceRegistryInfo(hDeviceInfoSet, deviceInfoData);
                    // After the parameter is written, the node is disabled, left off for 500 ms
                    // and enabled again, so the port restarts with the new setting. Any open
                    // handle to the port is affected by this restart.
                    dri.m_SetDeviceParameter("DuplexMode", "UI1", (uint)duplex);
                    tool.DisbleDevice(hDeviceInfoSet, ref deviceInfoData);
                    System.Threading.Thread.Sleep(500);
                    tool.EnableDevice(hDeviceInfoSet, ref deviceInfoData);
                }
                // For other port types, or when the node is not found, the method does nothing and
                // reports nothing to the caller.
                Win32API.SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
            }
        }

        /// <summary>
        /// Unlike DuplexMode, which only stores a value, every read here queries the device
        /// registry and every write restarts the device node.
        /// </summary>
        public DuplexModeType DriverSettingDuplexMode
        {
            get
            {
                return GetDriverSettingDuplexMode();
            }
            set
            {
                SetDriverSettingDuplexMode(value);

            }
        }


        /// <summary>
        /// Returns false when the node for DeviceInstanceID is not found or when COMPortUtil
        /// refuses the new name, and true otherwise. The window is passed through to COMPortUtil.
        /// PortName is not updated here, so callers must set it themselves after a successful
        /// change.
        /// </summary>
        public bool ChangeComNumber(IWin32Window windows, string NewPortName)
        {
            DeviceUtils tool = new DeviceUtils();
            Win32API.DEVINFO_DATA deviceInfoData = new Win32API.DEVINFO_DATA(true);
            deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(Win32API.DEVINFO_DATA));
            string instanceID = DeviceInstanceID;
            UIntPtr hDeviceInfoSet = tool.CreateDeviceInfoSet(Win32API.DIGCF.DIGCF_ALLCLASSES);
            try
            {
                if (tool.GetDeviceInfoDataFromDevInstId(hDeviceInfoSet, ref instanceID, ref deviceInfoData))
                {
                    COMPortUtil comUtil = new COMPortUtil(hDeviceInfoSet, ref deviceInfoData);

                    // The info set is still destroyed by the finally block on this early return.
                    if (!comUtil.m_ChangeComNumber(NewPortName, true, windows))
                        return false;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                Win32API.SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
            }
            return true;
        }


        public void _ChangeComNumberThreadFunction(object obj)
        {
        }
    }

}
