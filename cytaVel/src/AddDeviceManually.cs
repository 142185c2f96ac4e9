/*
 * Builds an EDDevice for a device the user adds by IP address and port, instead of one found by
 * discovery. AddDeviceForm shows a step-1 dialog and passes its address, port and description to
 * the four-argument AddDevice with the step-2 dialog enabled; the public two-argument AddDevice
 * first reads the description from the device and then reaches the same overload without any
 * dialog. That overload reads every serial port's settings from the device and optionally lets the
 * user adjust port forwarding. It then copies everything into an EDDevice whose port list ends
 * with one extra IO port. BoostNetAPI only declares unmanaged delegate signatures.
 */
using System;
using System.Collections.Generic;

using xDeviceToolsLib;
using System.Net;
using System.Net.NetworkInformation;

namespace cytaVel
{
    /// <summary>
    /// Has no fields; each AddDevice call creates its own EDDeviceUtil, so one instance can serve
    /// several adds.
    /// </summary>
    public class AddDeviceManually
    {
        #region public members
        public AddDeviceManually()
        {               
        }
        /// <summary>
        /// Entry point for Adding a device manually.
        /// Start here for Step1 and and Step2
        /// </summary>
        /// <returns></returns>
        public EDDevice AddDeviceForm()
        {
            TraceLogger.LogVerbose("In", "AddDeviceManually", "AddDevice");
            ManualAddDeviceStep1Form frm = new ManualAddDeviceStep1Form();
            // Only Cancel is tested, so any other dialog result moves on to step 2.
            if (frm.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
            {
                TraceLogger.LogVerbose("Out - (possibly user cancelled -Step 1)", "AddDeviceManually", "AddDevice");
                return null;
            }
            // The description comes from the step-1 form, so it is not read again here; passing
            // true makes the step-2 port-forwarding dialog appear.
            return AddDevice(frm.IPAddress, frm.PortNumber, frm.Description, true); 
        }
        /// <summary>
        /// Add device using known timeout. This function will return null if the device is not found
        /// or if the supplied device has produced invalid data e.g. whhen password protected.
        /// </summary>
        /// <param name="IPAddress"></param>
        /// <param name="PortNumber"></param>
        public EDDevice AddDevice(string IPAddress, int PortNumber)
        {
            // Passes false, so no step-2 dialog is shown and routing and the IO protocol port keep
            // their defaults (false and 0).
            return AddDevice(IPAddress, PortNumber, false);
        }

        
        #endregion
        #region private members
        private EDDevice AddDevice( string IPAddress, int PortNumber, bool CheckPortForwarding)
        {
            EDDeviceUtil eDeviceutil = new EDDeviceUtil();
            // PortNumber is passed by ref, so if the utility changes it, that updated value is
            // used for the device-info and port requests and for the device's ConfigPort.
            DescriptionXMLContent descr = eDeviceutil.CheckConfigPortRetrieveDescriptionXmlContent(IPAddress, "", ref PortNumber, 10000);

            DeviceInfoXMLContent devinfo;

            if (descr == null)
            {
                // Ping the device before Next Attempt in case it's device is a Moxa
                OperatingSystem os = Environment.OSVersion;
                // Platform Win32NT with version 5.0 is Windows 2000; only there is the device
                // pinged and the read tried a second time, while other systems give up after the
                // first failure.
                if (os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor == 0)
                {
                    //F4M does not like us without pinging it first
                    eDeviceutil.Ping(IPAddress);
                    descr = eDeviceutil.CheckConfigPortRetrieveDescriptionXmlContent(IPAddress, "", ref PortNumber, 10000);
                }
                if (descr == null)
                {
                    // Reached when the description could not be read, after one or two attempts;
                    // callers get null.
                    TraceLogger.LogWarning("Out - (possibly user cancelled)", "AddDeviceManually", "AddDevice");
                    return null;
                }
            }
            devinfo = eDeviceutil.RetrieveDeviceInfoXmlContent(IPAddress, "", PortNumber, 10000);
            // Device info is optional: when it cannot be read, the network mask stays as the
            // description reported it.
            if (devinfo != null)
                descr.NetworkMask = devinfo.Subnet;
            // The four-argument overload reads device info again and overwrites the mask a second
            // time.
            return AddDevice(IPAddress, PortNumber, descr, CheckPortForwarding);
        }
        /// <summary>
        /// Returns null if any port read fails or the step-2 dialog is cancelled; otherwise returns
        /// a new device that is not stored anywhere by this class.
        /// </summary>
        private EDDevice AddDevice( string IPAddress, int PortNumber, DescriptionXMLContent description, bool CheckPortForwarding)
        {
            bool RoutedPortForwardedDevcie = false;
            // Stays 0 unless the step-2 dialog runs, so without it both
            // CurrentNetworkIOProtocolTcpPort and the IO port's network port are 0.
            int AsciiProtocolPortNumber = 0;

            EDDeviceUtil eDeviceutil = new EDDeviceUtil();
          
            List<PortXMLContent> PortList = new List<PortXMLContent>();
            #region Get Port Info
            // Device port indexes are zero-based: with NoOfPorts = 2 the requests use indexes 0
            // and 1. With NoOfPorts 0 or less the list stays empty.
            for(int a=1; a <= description.NoOfPorts; a++)
            {
                PortXMLContent port = eDeviceutil.RetrievePortXmlContent(IPAddress, "", PortNumber, a - 1);
                if(port == null)
                {
                    // A single unreadable port aborts the whole add, so no device with a partial
                    // port list is returned.
                    return null;//Fail
                }
                PortList.Add(port);
            }
                 #endregion
         
                #region Check Port Forwarding
                if(CheckPortForwarding)
                {
                    Uri u = new Uri(description.IconURL == "" ? description.DeviceUrl : description.IconURL);
                    ManualAddDeviceStep2Form frm = new ManualAddDeviceStep2Form();
                    frm.IPAddress = IPAddress;
                    frm.WebPortNumber = u.Port;
                    frm.ConfigPortNumber = PortNumber;
                    frm.DeviceUrl = description.DeviceUrl;
                    frm.PortList = PortList;
                    // Prefills the dialog with the device's reported TCP port; the value read back
                    // after the dialog is the one stored.
                    frm.AsciiProtocolPortNumber = description.CurrentNetworkIOProtocolTcpPort;

                    if(frm.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                    {
                        TraceLogger.LogVerbose("Out - (possibly user cancelled frm step 2)", "AddDeviceManually", "AddDevice");
                        return null;//user cancelled form
                    }
                    // A device is treated as routed when the user says so or when its address is
                    // outside the private ranges, whatever the user chose.
                    RoutedPortForwardedDevcie = frm.RoutedPortForwaredDevice || !(EDDeviceUtil.IsPrivateAddressRange(IPAddress));
                    // The dialog's list replaces the one read from the device, so any edits made
                    // there are what the device gets.
                    PortList = frm.PortList;
                    AsciiProtocolPortNumber = frm.AsciiProtocolPortNumber;
                }
                 #endregion
            DeviceInfoXMLContent devinfo = eDeviceutil.RetrieveDeviceInfoXmlContent(IPAddress, "", PortNumber, 10000);
            if (devinfo != null)
                description.NetworkMask = devinfo.Subnet;
            EDDevice dev = new EDDevice();
            dev.ManualAdded = true;
            dev.IPAddress = IPAddress;
            dev.ConfigPort = (uint)PortNumber;

            Uri u1 = new Uri(description.DeviceUrl);
            
            // A routed device gets its web port set to the config port; otherwise the port comes
            // from DeviceUrl, which may differ from the IconURL port shown in step 2.
            if(RoutedPortForwardedDevcie)
            {
                dev.WebPort = (uint) PortNumber;
            }
            else
            {
                dev.WebPort = (uint)u1.Port;
            }
            dev.IconUrl = description.IconURL;
            dev.DeviceName = description.DeviceName;
            dev.MacAddress = description.MacAddress;
            dev.Manufacturer = description.Manufacturer;
            dev.ModelNumber = description.ModelNumber;
            dev.Model = description.Model;
            dev.DeviceUrl = description.DeviceUrl;
            dev.FirmwareVersion = description.FirmwareVersion;
            dev.FirmwareType = description.FirmwareType;
            dev.HardwareID = description.HardwareID;
            // Counts the extra IO port added below: a description with 2 ports gives 3.
            dev.NoOfPorts = description.NoOfPorts + 1;//Add 1 for IO Port
            dev.StaticIPAddress = description.StaticIPAddress;
            dev.NetworkMask = description.NetworkMask;
            dev.GatewayAddress = description.GatewayAddress;
            dev.IsDHCP = description.IsDHCP;
            dev.UniqueDeviceName = description.UniqueDeviceName;
            dev.RoutedPortForwaredDevice = RoutedPortForwardedDevcie;
            dev.NoOfIOLines = description.NoOfIOLines;
            dev.NoOfDigitalInputLines = description.NoOfDigitalInputLines;
            dev.NoOfDigitalOutputLines = description.NoOfDigitalOutputLines;
            dev.CurrentNetworkIOProtocol = description.CurrentNetworkIOProtocol;
            // Uses the step-2 value rather than the description's, so it is 0 when no dialog was
            // shown.
            dev.CurrentNetworkIOProtocolTcpPort = AsciiProtocolPortNumber;
            
            foreach (PortXMLContent port in PortList) 
            {
                EDPort newPort = new EDPort();
                // Each port's status events go to the device's handler, so the device hears about
                // changes on any of its ports.
                newPort.OnPortStatusChanged += new EDPort.OnPortStatusChangedHandler(dev.Port_OnPortStatusChanged);
                newPort.PortIndex = port.PortIndex;
                newPort.PortType = port.PortType;
                newPort.PortMode = port.PortMode;
                newPort.BaudRate = port.BaudRate;
                newPort.DataBits = port.DataBits;
                newPort.Parity = port.Parity;
                newPort.StopBits = port.StopBits;
                newPort.FlowControl = port.FlowControl;
                newPort.DuplexMode = port.DuplexMode;
                newPort.PortState = port.PortState;
                newPort.NetworkProtocol = port.NetworkProtocol;
                newPort.NetworkPortNumber = port.NetworkPortNumber;
                newPort.ConnectionIdleTimeout = port.ConnectionIdleTimeout;
                newPort.MaximumBaudRate = port.MaximumBaudRate;
                newPort.MinimumBaudRate = port.MinimumBaudRate;
                newPort.DhcpWasUsed = port.DhcpWasUsed;
                newPort.CtsLineSupported = port.CtsLineSupported;
                newPort.RtsLineSupported = port.RtsLineSupported ;
                newPort.DtrLineSupported = port.DtrLineSupported;
                newPort.DsrLineSupported = port.DsrLineSupported;
                newPort.RiLineSupported = port.RiLineSupported;
                newPort.DcdLineSupported = port.DcdLineSupported;
                newPort.SupportedFlowControl = port.SupportedFlowControl;
                newPort.HalfDuplexSupported = port.HalfDuplexSupported;
                newPort.TxInterval = port.TxInterval;
                newPort.ConnnectedIP = port.ConnectedIP;
                newPort.ConnectedPort = port.ConnectedPort;
                newPort.TunnelDeviceIP = port.TunnelDeviceIP;
                newPort.TunnelDevicePort = port.TunnelDevicePort;
                newPort.TunnelMode = port.TunnelMode;
                dev.Ports.Add(newPort);
            }
            //Add IO Port
            EDPort ioPort = new EDPort();
            ioPort.OnPortStatusChanged += new EDPort.OnPortStatusChangedHandler(dev.Port_OnPortStatusChanged);
            // Takes the index just past the last serial port: with 2 serial ports (0 and 1) the IO
            // port is 2.
            ioPort.PortIndex = description.NoOfPorts;
            ioPort.PortType = SerialPortType.IOPort;
            ioPort.PortMode = SerialPortType.IOPort;
            ioPort.BaudRate = 9600;
            ioPort.DataBits = 8;
            ioPort.Parity = ParityType.NO_PARITY;
            ioPort.StopBits = StopBitsType.STOPBIT_1;
            ioPort.FlowControl = FlowControlType.NO_FLOWCONTROL;
            ioPort.DuplexMode = DuplexModeType.DUPLEX_MODE_NONE;
            ioPort.PortState = false;
            ioPort.NetworkProtocol = NetworkProtocolType.RAW_TCP;
            // The IO port is reached over raw TCP on the IO protocol port, which is 0 when step 2
            // was skipped.
            ioPort.NetworkPortNumber = (uint) AsciiProtocolPortNumber;
            ioPort.ConnectionIdleTimeout = 0;
            ioPort.MaximumBaudRate = 1000000;
            ioPort.MinimumBaudRate = 30;
            // Only DHCP state comes from the device; every other IO port setting is fixed here.
            ioPort.DhcpWasUsed = description.IsDHCP;
            ioPort.CtsLineSupported = false;
            ioPort.RtsLineSupported = false;
            ioPort.DtrLineSupported = false;
            ioPort.DsrLineSupported = false;
            ioPort.RiLineSupported = false;
            ioPort.DcdLineSupported = false;
            ioPort.SupportedFlowControl = 0xFF;
            ioPort.HalfDuplexSupported = false;
            ioPort.TxInterval = 0;
            ioPort.ConnnectedIP = "0.0.0.0";
            ioPort.ConnectedPort = 0;
            ioPort.TunnelDeviceIP = "0.0.0.0";
            ioPort.TunnelDevicePort =0;
            ioPort.TunnelMode = TunnellingMode.TunnellingModeOff;
            dev.Ports.Add(ioPort);
            

            TraceLogger.LogVerbose("Out", "AddDeviceManually", "AddDevice");
            return dev;
        
           
        }
        #endregion

    }
    
    /// <summary>
    /// Declares delegate types for native functions using the C calling convention; the strings are
    /// marshalled as LPTStr and SetLastError lets callers read the native error code through
    /// Marshal.GetLastWin32Error after a call.
    /// </summary>
    class BoostNetAPI
    {
        /// <summary>
        /// Sends a port's new connect address, port number, protocol, config port and web port for
        /// a device instance; the bool result is marshalled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError=true)] 
        public delegate bool BbIPortNetworkInfoUpdate(
             [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
        string DeviceInstance,
        UInt32 PortIndex,
        UInt32 NewAddressToConnect,
        UInt32 NewPortNumber,
        UInt32 NewProtocolType,
        UInt32 ServerConfigPort,
        UInt32 WebPort
        );
        /// <summary>
        /// Same parameters as BbIPortNetworkInfoUpdate plus two values named Mac1 and Mac2.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = true)]
        public delegate bool BbIPortNetworkInfoUpdate1(
             [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
        string DeviceInstance,
        UInt32 PortIndex,
        UInt32 NewAddressToConnect,
        UInt32 NewPortNumber,
        UInt32 NewProtocolType,
        UInt32 ServerConfigPort,
        UInt32 WebPort,
        UInt32 Mac1,
        UInt32 Mac2
        );
        /// <summary>
        /// Extends BbIPortNetworkInfoUpdate1 with duplex mode and port type.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = true)]
        public delegate bool BbIPortNetworkInfoUpdate2(
             [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
        string DeviceInstance,
        UInt32 PortIndex,
        UInt32 NewAddressToConnect,
        UInt32 NewPortNumber,
        UInt32 NewProtocolType,
        UInt32 ServerConfigPort,
        UInt32 WebPort,
        UInt32 Mac1,
        UInt32 Mac2,
        UInt32 DuplexMode,
        UInt32 PortType
        );
        /// <summary>
        /// Takes a device instance and a new port name, both marshalled as LPTStr strings.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = true)]
        public delegate bool BbChangeComNumber(
             [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
        string DeviceInstance,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)] 
        string NewPortName
        );

    }
}
