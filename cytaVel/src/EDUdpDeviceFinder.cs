/*
 * Finds network devices with SSDP: FindDevices starts a worker thread that sends an M-SEARCH
 * request on every usable interface, then listens for replies on a UDP port chosen at
 * construction. Each root-device reply has its unique name and description URL parsed out and is
 * handed to a short thread that drops repeats by IP and raises OnDeviceFound. ssdp:byebye notices
 * raise OnDeviceRemove. The loop repeats the search every ten seconds until StopFindingDevice,
 * called directly or by the Windows Forms timer after Duration, closes the socket, ends the thread
 * and raises OnFinished.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace cytaVel
{
    public class EDUdpDeviceFinder   
    {
        #region Struct/Delegate definitions  
        public delegate void OnDeviceFoundHandler(IPAddress newIP,string DocUrl, string UniqueName);
        public delegate void OnDeviceRemoveHandler( string UniqueDeviceName);
        public delegate void OnFinishedHandler();
        /// <summary>
        /// Carries one parsed reply from the listening loop to _DeviceFoundThreadFunction, which
        /// receives it boxed as the thread start argument.
        /// </summary>
        private struct _FoundDevice
        {
            public IPEndPoint DevEndPoint;
            public string strDocUrl;
            public string strUniqueName;
        }
        #endregion

        #region Public Constants
        private const string _MulticastIP = "239.255.255.250";

        /// <summary>
        /// Where the search is sent: the app setting DiscoveryAddress, else the SSDP multicast address.
        /// </summary>
        private static IPAddress _DiscoveryAddress
        {
            get
            {
                string strAddress = System.Configuration.ConfigurationManager.AppSettings["DiscoveryAddress"];
                // IPAddress.Parse throws for a setting that is not an address. This runs inside
                // the sender thread, where the exception is logged and the search ends.
                return IPAddress.Parse(string.IsNullOrEmpty(strAddress) ? _MulticastIP : strAddress);
            }
        }
        #endregion

        #region Private Members
        private bool _bFindSpecificDeviceID = false; // If true, only find the device with the specifc UUID 
        private Thread _SendMulticastThread = null;
        private Socket _MulticastSender = null;
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the thread that created
        /// it. The automatic stop after Duration therefore needs that thread to pump messages.
        /// </summary>
        private System.Windows.Forms.Timer _Timer = null;
        private bool _bStop = false;
        /// <summary>
        /// Static, so it is shared by every finder instance. It is only written into a log line.
        /// </summary>
        static int count = 0;
        /// <summary>
        /// Keys and values are both the device IP as text. It is filled by device-found threads and
        /// cleared at the start and stop of a search, always under its own lock.
        /// </summary>
        private Dictionary<string, string> _DeviceList = new Dictionary<string, string>();
        /// <summary>
        /// 19000 is replaced in the constructor by _GetFreeUdpPort. The port is chosen once per
        /// instance and reused by every later search.
        /// </summary>
        private int _LocalPort = 19000;
        #endregion

        #region events .    
        public event OnDeviceFoundHandler OnDeviceFound;
        public event OnFinishedHandler OnFinished;
        public event OnDeviceRemoveHandler OnDeviceRemove;
        #endregion

        #region Public Members
        public bool FindSpecificDeviceID
        {
            get { return _bFindSpecificDeviceID; }
            set
            {
                _bFindSpecificDeviceID = value;
            }
        }
        public string DeviceID { get; set; }
        public string RemoteIP { get; set; }

        /// <summary>
        /// In milisec.
        /// </summary>
        public int Duration
        {
            // Reads and writes go straight to the timer interval, which the constructor sets to
            // 60000 ms.
            get { return _Timer.Interval; }
            set
            {
                _Timer.Interval = value;
            }
        }

        #endregion

        #region Constructors
        public EDUdpDeviceFinder()
        {
            _Timer = new System.Windows.Forms.Timer();
            _Timer.Tick += new EventHandler(_Timer_Tick);
            _Timer.Interval = 60 * 1000; //1 min
            _LocalPort = _GetFreeUdpPort();
        }
        #endregion


        /// <summary>
        /// Detect if the named service is enabled.
        /// </summary>
        /// <returns>false when 'Gallezo Boost.DIO Suite (device discovery)' services not Enabled;true when Enabled</returns>

        public bool IsFindDevicePossible()
        {
            // When the firewall is on, the search counts as possible if either the product's
            // discovery service entry or Windows "Network Discovery" is enabled.
            try
            {
                EDFirewallPortInstaller fp = new EDFirewallPortInstaller();
                if (fp.IsFirewallTurnOn() == false)
                {
                    //Windows firewall service not enabled
                    //no issue , always can find device.
                    return true;
                }
                else
                {
                    bool s1 = fp.IsServiceEnabled("Gallezo Boost.DIO Suite (device discovery)");

                    bool s2 = fp.IsServiceEnabled("Network Discovery");

                    return s1 || s2;
                }

            }
            catch (Exception ex )
            {
                
                // Any failure while checking is treated as "possible", so the caller goes ahead
                // with the search.
                return true;
            }
        }
        public void FindDevices()
        {
            try
            {
                count++;
                lock (_DeviceList)
                    _DeviceList.Clear();
                try
                {
                    // Stopping first closes any socket and thread left from an earlier search.
                    // Because StopFindingDevice raises OnFinished, subscribers also see OnFinished
                    // at the start of every new search.
                    StopFindingDevice();
                }
                catch (Exception ex)
                {
                    TraceLogger.LogError(ex, "EDUdpDeviceFinder", "FindDevices");
                }

                // _bStop is cleared only after the stop above, which set it to true. Otherwise the
                // new thread's loop would end at once.
                _bStop = false;
                // Starting the timer begins the Duration countdown that ends this search through
                // _Timer_Tick.
                _Timer.Enabled = true;

                _SendMulticastThread = new Thread(_SendMulticastThreadFunction);

                _SendMulticastThread.Name = "EDUdpDeviceFinder Multicast sender Thread";
                _SendMulticastThread.Start();
            }
            catch (Exception ex)
            {

                TraceLogger.LogError(ex, "EDUdpDeviceFinder", "FindDevices");
            }
        }


        public void StopFindingDevice()
        {
            try
            {
                count--;
                _Timer.Enabled = false;

                _bStop = true;

                lock (_DeviceList)
                    _DeviceList.Clear();

                try
                {
                    // Closing the socket makes a blocked ReceiveFrom in the sender thread throw.
                    // That is how the thread leaves its ten-second listen window early.
                    if (_MulticastSender != null)
                    {
                        _MulticastSender.Close();
                        Thread.Sleep(1);
                    }
                }
                catch (Exception ex)
                {
                }



                if (_SendMulticastThread != null)
                {
                    try
                    {
                        // The thread gets up to one second to finish on its own before
                        // Thread.Abort is tried. Any failure from either call is ignored.
                        _SendMulticastThread.Join(new TimeSpan(0, 0, 1));
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        _SendMulticastThread.Abort();
                    }
                    catch (Exception ex)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDUdpDeviceFinder", "FindDevices");
            }
            finally
            {
                // OnFinished is raised from the finally block, so it fires even when stopping
                // threw. It runs on whichever thread called StopFindingDevice, which is the UI
                // thread when called by the timer.
                _SendMulticastThread = null;
                if (OnFinished != null)
                    OnFinished();
            }
        }


        private void _SendMulticastThreadFunction()
        {
            try
            {
                // Every failure of the search thread ends here and is only logged. The caller of
                // FindDevices is not told.
                _StartMulticastSender();
            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDUdpDeviceFinder", "_SendMulticastThreadFunction");
            }
        }

        private void _StartMulticastSender()
        {
            #region byebye example
            //"NOTIFY * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nNT: upnp:rootdevice\r\nNTS: ssdp:byebye\r\nUSN: uuid:ed-1000-1001::upnp:rootdevice\r\n\r\n"
            #endregion

            String strDialStringSearchDevice;
            // In specific mode the search target is DeviceID with only "UUID" restored to lower
            // case. For example, "uuid:ab-12" becomes "UUID:AB-12" after ToUpper, then
            // "uuid:AB-12". Otherwise it searches for the GallezoED device type. Under SSDP, MX:3
            // lets devices spread their replies over up to three seconds.
            if (FindSpecificDeviceID)
            {
                strDialStringSearchDevice = "M-SEARCH * HTTP/1.1\r\n" +
                                            "HOST:239.255.255.250:1900\r\n" +
                                            "ST:" + this.DeviceID.ToUpper().Replace("UUID", "uuid") + "\r\n" +
                                            "Man:\"ssdp:discover\"\r\n" +
                                            "MX:3\r\n\r\n\r\n";

            }
            else {
                strDialStringSearchDevice = "M-SEARCH * HTTP/1.1\r\n" +
                    "HOST:239.255.255.250:1900\r\n" +
                    "ST:urn:schemas-upnp-org:device:GallezoED:1\r\n" +
                    "Man:\"ssdp:discover\"\r\n" +
                    "MX:3\r\n\r\n\r\n";
            }

            IPAddress HostIP = Dns.GetHostAddresses(Dns.GetHostName())[0];
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, _LocalPort);
            // The search always goes to port 1900, the SSDP port. Only the address can be changed,
            // through the app setting.
            IPEndPoint remoteEP = new IPEndPoint(_DiscoveryAddress, 1900);

            try
            {
                _MulticastSender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                byte[] ab = Encoding.ASCII.GetBytes(strDialStringSearchDevice);
                DateTime startTime = DateTime.Now;

                // Address reuse and broadcast are enabled before Bind. Options that affect binding
                // have no effect once the socket is bound.
                _MulticastSender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                _MulticastSender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, 0);//bug22275: Mac OS have to disable Exclusive Address Use, or will cause Bind() fail. 
                _MulticastSender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                try
                {
                    _MulticastSender.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Debug, 1);
                }
                catch (SocketException)
                {
                    // Socket debugging may need rights this process does not have.
                }
                _MulticastSender.EnableBroadcast = true;

                // Binding to the chosen local port on all addresses lets replies sent back to the
                // search's source port arrive on this same socket.
                _MulticastSender.Bind(localEP);
                // With a one-second receive timeout, ReceiveFrom returns about every second. The
                // ten-second window and the stop request can then be checked between waits.
                _MulticastSender.ReceiveTimeout = 1000;
                _MulticastSender.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                // Joins the SSDP group, when the search goes to a multicast address, so byebye
                // NOTIFY messages sent to the group reach this socket as well as direct replies.
                if ((remoteEP.Address.GetAddressBytes()[0] & 0xF0) == 0xE0)
                    _MulticastSender.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(IPAddress.Parse(_MulticastIP)));

                try
                {
                    // First pass: the search is sent once on each interface before listening
                    // starts. Failures on one interface are logged and the next interface is
                    // tried.
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface nic in nics)
                    {
                        if (nic.OperationalStatus == OperationalStatus.Up)
                        {//bug23108 ; Mac OS X not support later 'if', just check nic.OperationalStatus == OperationalStatus.Up, can send out from all nics,need more improve.
                            // On Windows NT 5.0 the search goes out on every interface that is up,
                            // whatever SupportsMulticast reports. On other systems only
                            // multicast-capable interfaces are used.
                            if ((Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 0) ||
                                                nic.SupportsMulticast)
                            {
                                IPInterfaceProperties ip = nic.GetIPProperties();
                                IPv4InterfaceProperties ip4 = ip.GetIPv4Properties();
                                if (ip4 != null)
                                {

                                    try
                                    {
                                        Int32 MulticastIndex = ip4.Index;
                                        try
                                        {
                                            // For IP-level MulticastInterface, Windows accepts an
                                            // interface index in network byte order in place of an
                                            // address. A failure here is ignored, and the send
                                            // still happens on the previously selected interface.
                                            _MulticastSender.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.HostToNetworkOrder(MulticastIndex));
                                        }
                                        catch (Exception ex)
                                        {

                                            
                                        }

                                        TraceLogger.LogVerbose("Sending Message to Find device.", "EDUdpDeviceFinder", "_StartMulticastSender");
                                        // Each interface gets the datagram twice, because UDP
                                        // gives no delivery guarantee. A zero byte count is only
                                        // logged.
                                        if (_MulticastSender.SendTo(ab, remoteEP) == 0)
                                            TraceLogger.LogWarning("Nothing get broadcase", "EDUdpDeviceFinder", "_StartMulticastSender");
                                        if (_MulticastSender.SendTo(ab, remoteEP) == 0)
                                            TraceLogger.LogWarning("Nothing get broadcase", "EDUdpDeviceFinder", "_StartMulticastSender");
                                    }
                                    catch (Exception ex)
                                    {
                                        TraceLogger.LogWarning("->(Ignore)" + ex.Message, "EDUdpDeviceFinder", "_StartMulticastSender");
                                        TraceLogger.LogWarning("->(Ignore)" + ex.StackTrace, "EDUdpDeviceFinder", "_StartMulticastSender");
                                    }
                                }
                            }


                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceLogger.LogWarning("->(Ignore)" + ex.Message, "EDUdpDeviceFinder", "_StartMulticastSender");
                    TraceLogger.LogWarning("->(Ignore)" + ex.StackTrace, "EDUdpDeviceFinder", "_StartMulticastSender");
                }

                // Each round resends the search on all interfaces and then listens for ten
                // seconds. _bStop is checked only between rounds, so a stop mostly ends the round
                // through the closed socket.
                while (!_bStop && _MulticastSender != null)
                {


                    #region test send not mute
                    TraceLogger.LogVerbose("Sending Message to Find device.", "EDUdpDeviceFinder", "_StartMulticastSender");
                    NetworkInterface[] nics2 = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface nic in nics2)
                    {
                        if (nic.OperationalStatus == OperationalStatus.Up)
                        {//bug23108 ; Mac OS X not support later 'if', just check nic.OperationalStatus == OperationalStatus.Up, can send out from all nics,need more improve.
                            if ((Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor == 0) ||
                                                nic.SupportsMulticast)
                            {
                                IPInterfaceProperties ip = nic.GetIPProperties();
                                IPv4InterfaceProperties ip4 = ip.GetIPv4Properties();
                                if (ip4 != null)
                                {

                                    try
                                    {
                                        Int32 MulticastIndex = ip4.Index;
                                        try
                                        {
                                            _MulticastSender.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.HostToNetworkOrder(MulticastIndex));
                                        }
                                        catch (Exception ex)
                                        {
                                            
                                        }

                                        TraceLogger.LogVerbose("Sending Message to Find device.", "EDUdpDeviceFinder", "_StartMulticastSender");
                                        if (_MulticastSender.SendTo(ab, remoteEP) == 0)
                                            TraceLogger.LogWarning("Nothing get broadcase", "EDUdpDeviceFinder", "_StartMulticastSender");
                                        if (_MulticastSender.SendTo(ab, remoteEP) == 0)
                                            TraceLogger.LogWarning("Nothing get broadcase", "EDUdpDeviceFinder", "_StartMulticastSender");
                                    }
                                    catch (Exception ex)
                                    {
                                        TraceLogger.LogWarning("->(Ignore)" + ex.Message, "EDUdpDeviceFinder", "_StartMulticastSender");
                                        TraceLogger.LogWarning("->(Ignore)" + ex.StackTrace, "EDUdpDeviceFinder", "_StartMulticastSender");
                                    }
                                }
                            }


                        }
                    }
                    #endregion

                    DateTime suspendTime = DateTime.Now;
                    // The window is measured by wall clock. Each receive timeout continues the
                    // loop until ten seconds have passed since this round's send.
                    while (DateTime.Now.Subtract(suspendTime).TotalSeconds < 10)//listen on the Multicast for 10 seconds.
                    {
                        Int32 iLength = 0;
                        // Room for the largest UDP datagram, so no reply is too long for
                        // ReceiveFrom.
                        byte[] bytes = new Byte[65536]; //Should be enough.
                        // This endpoint is only a holder. ReceiveFrom replaces it with the
                        // sender's address and port.
                        IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, _LocalPort);
                        EndPoint remoteEndPoint = remoteIpEndPoint;
                        try
                        {
                            TraceLogger.LogVerbose("Waiting/Listening device responses.." + count.ToString(), "EDUdpDeviceFinder", "_StartMulticastSender");
                            iLength = _MulticastSender.ReceiveFrom(bytes, SocketFlags.None, ref remoteEndPoint);
                        }
                        catch (SocketException ex)
                        {
                            // A timeout just means no reply came within the second. Any other
                            // socket error is rethrown and ends the search through the outer
                            // handlers.
                            if (ex.SocketErrorCode == SocketError.TimedOut)
                            {
                                continue;
                            }
                            else
                            {
                                TraceLogger.LogVerbose("_UnicastListener throw exception", "EDUdpDeviceFinder", "_StartReeciveUnicast");
                                throw ex;
                            }
                        }


                        if (iLength > 0)
                        {
                            //This should have enough to determine which kind of device this is and what it should do. 
                            string data = Encoding.ASCII.GetString(bytes, 0, iLength);
                            remoteIpEndPoint = (IPEndPoint)remoteEndPoint;//turn  to IPEndPoint
                            TraceLogger.LogVerbose("Got Response from..." + remoteIpEndPoint.Address.ToString(), "EDUdpDeviceFinder", "_StartReeciveUnicast");
                            // In the general search, a reply counts if it contains both "ST:" and
                            // "uuid:" anywhere, case-insensitively. In specific mode it must
                            // contain DeviceID. Only root-device replies are then reported.
                            if (((FindSpecificDeviceID == false) &&
                                (data.IndexOf("ST:", StringComparison.CurrentCultureIgnoreCase) != -1) && (data.IndexOf("uuid:", StringComparison.CurrentCultureIgnoreCase) != -1)) ||
                                (FindSpecificDeviceID && data.IndexOf(DeviceID, StringComparison.CurrentCultureIgnoreCase) != -1))
                            {


                                if ((data.IndexOf("upnp:rootdevice", StringComparison.CurrentCultureIgnoreCase) != -1))
                                {
                                    string strUniqueName = "";
                                    #region parsing  : get the unique ID from USN:

                                    int iStartUSN = data.IndexOf("USN:", StringComparison.CurrentCultureIgnoreCase);
                                    if (iStartUSN != -1)//bug22296 
                                    {
                                        //get UDN
                                        Int32 iStart = data.IndexOf("uuid:", iStartUSN, StringComparison.CurrentCultureIgnoreCase);
                                        Int32 iEnd = data.IndexOf("\r\n", iStartUSN, StringComparison.CurrentCultureIgnoreCase);

                                        if ((iStart != -1) && (iEnd != -1))
                                        {
                                            // The name runs from "uuid:" after "USN:" to the end
                                            // of that line. For example, "USN:
                                            // uuid:abc::upnp:rootdevice\r\n" gives
                                            // "uuid:abc::upnp:rootdevice". If no name is found it
                                            // stays empty, and the device can still be reported.
                                            strUniqueName = data.Substring(iStart, iEnd - iStart);
                                            strUniqueName = strUniqueName.Replace("\r\n", "");
                                        }

                                        #endregion

                                        #region parsing  get docUrl
                                        iStart = data.IndexOf("http://", 0, StringComparison.CurrentCultureIgnoreCase);
                                        iEnd = data.IndexOf(".xml", 0, StringComparison.CurrentCultureIgnoreCase);

                                        if ((iStart != -1) && (iEnd != -1))
                                        {
                                            string strDocUrl = data.Substring(iStart, iEnd + 4 - iStart);

                                            _FoundDevice Fd = new _FoundDevice();
                                            Fd.DevEndPoint = (IPEndPoint)remoteEndPoint;
                                            Fd.strDocUrl = strDocUrl;
                                            Fd.strUniqueName = strUniqueName;
                                            // Each accepted reply gets its own thread, so event
                                            // handlers cannot hold up the listening loop.
                                            Thread _DeviceFoundThread = new Thread(_DeviceFoundThreadFunction);

                                            _DeviceFoundThread.Name = "EDUdpDeviceFinder DeviceFound Thread";
                                            _DeviceFoundThread.Start(Fd);
                                            #endregion
                                        }
                                    }
                                }

                            }

                            else if ((data.IndexOf("NT:", StringComparison.CurrentCultureIgnoreCase) != -1) &&
                            (data.IndexOf("USN:", StringComparison.CurrentCultureIgnoreCase) != -1) &&
                            (data.IndexOf("ssdp:byebye", StringComparison.CurrentCultureIgnoreCase) != -1))
                            {

                                #region parsing  : get the unique ID from USN:

                                // Byebye names are cut the same way as found names: from uuid:
                                // to the end of the USN line.
                                int iStartUSN = data.IndexOf("USN:", StringComparison.CurrentCultureIgnoreCase);
                                if (iStartUSN != -1)//bug22296 
                                {
                                    //get UDN
                                    Int32 iStart = data.IndexOf("uuid:", iStartUSN, StringComparison.CurrentCultureIgnoreCase);
                                    Int32 iEnd = data.IndexOf("\r\n", iStartUSN, StringComparison.CurrentCultureIgnoreCase);

                                    if ((iStart != -1) && (iEnd != -1))
                                    {
                                        // This branch runs only when the found-device test above
                                        // fails. The removed name is not taken out of _DeviceList,
                                        // so that IP stays known until the list is cleared by the
                                        // next search or stop.
                                        string strUniqueName = data.Substring(iStart, iEnd - iStart);
                                        if (OnDeviceRemove != null)
                                            OnDeviceRemove(strUniqueName);
                                    }

                                    #endregion
                                }
                            }
                        }//end for if (iLength > 0)
                    }
                }
            }
            catch (SocketException ex)
            {
                TraceLogger.LogError(ex, "EDUdpDeviceFinder", "_StartMulticastSender");
            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDUdpDeviceFinder", "_StartMulticastSender");
            }
            finally
            {
                // Clearing the field after Close lets StopFindingDevice and the loop condition see
                // that no socket is open.
                if (_MulticastSender != null)
                {
                    _MulticastSender.Close();
                    _MulticastSender = null;
                }
            }
        }

        private void _DeviceFoundThreadFunction(object obj)
        {
           

            _FoundDevice Devdata = (_FoundDevice)obj;
            // Duplicates are detected by IP address. The dictionary is used from many threads,
            // so it is locked while it is checked and filled.
            lock (_DeviceList)
            {
                if (_DeviceList.ContainsValue(Devdata.DevEndPoint.Address.ToString()) == false)
                {
                    try
                    {
                        _DeviceList.Add(Devdata.DevEndPoint.Address.ToString(), Devdata.DevEndPoint.Address.ToString());
                    }
                    catch (Exception ex)
                    {
                    
                    }
                    // OnDeviceFound is raised on this worker thread while the list lock is held.
                    // Handlers that touch Windows Forms controls must marshal to the UI thread,
                    // and a slow handler delays other found-device threads.
                    if (OnDeviceFound != null)
                        OnDeviceFound(IPAddress.Parse(Devdata.DevEndPoint.Address.ToString()), Devdata.strDocUrl, Devdata.strUniqueName);
                }
            }

        }

        /// <summary>
        /// Fires once Duration has passed since FindDevices enabled the timer.
        /// </summary>
        private void _Timer_Tick(object sender, EventArgs e)
        {
            TraceLogger.LogInfo("Timer tick", "EDUdpDeviceFinder", "_Timer_Tick");

            StopFindingDevice();// this will cause OnFinished

            // StopFindingDevice already disabled the timer. This second disable repeats that so
            // the timer does not tick again.
            _Timer.Enabled = false;
        }

        /// <summary>
        /// Collects the ports of all active UDP listeners, then returns the first port from 10240
        /// up to 65535 that none of them uses. If 10240 and 10241 are taken, for example, it
        /// returns 10242. The port can still be taken by another program before Bind.
        /// </summary>
        private int _GetFreeUdpPort()
        {
            int RetVal = 19000;
            Dictionary<int, int> _Ports = new Dictionary<int, int>();
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] endPoints = properties.GetActiveUdpListeners();

            foreach (IPEndPoint endPoint in endPoints)
            {
                try
                {
                    // A port reported twice, such as one bound on two addresses, throws on Add.
                    // Ignoring the exception keeps one entry for it.
                    _Ports.Add(endPoint.Port, endPoint.Port);
                }
                catch (Exception ex)
                {
                }
            }
            //According to https://msdn.microsoft.com/en-us/library/system.net.sockets.socket%28v=vs.110%29.aspx
            //     TCP Port Ranges	Description
            //      0 thru 1023	Well-Known Ports. These ports are bound to commonly used services, for example 80 for HTTP Web traffic,
            //      1024 thru 49151	Registered Ports. These ports can be registered with the Internet Assigned Numbers Authority (IANA) for specific uses.
            //      49152 thru 65535	Anonymous Ports. To connect to a computer and ask it for a list of protocols it supports, you can use this port.
            //But we only want to use ports above 1023, say, 10240 to 65535
            for (int Port = 10240; Port < 65535+1; Port++)
            {
                int Value;
                if (_Ports.TryGetValue(Port, out Value) == false)
                {
                    RetVal = Port;
                    break;
                }
            }
            // 19000 is returned only when every port in the range is in use.
            return RetVal;
        }
    }//end for class
}
