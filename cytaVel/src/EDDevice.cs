/*
 * Models one networked serial and IO server as the host sees it: its identity, addresses and port
 * list, whether it is reachable, and whether a host-side port driver for it is installed.
 * Reachability comes from CheckDeviceOnline, which runs on demand, from worker threads and from a
 * System.Timers.Timer. A check that brings the device back starts _RetrieveDeviceInfoFunction,
 * which reloads the description and info XML, rebuilds Ports under a lock on that list and may
 * start driver detection. Driver install, remove, enable and detection run on their own threads
 * through EDDriverUtil, and each ends by detecting again. Changes to the device itself go out as
 * HTTP CGI requests through EDDeviceUtil. Setters collect changes in IsChanged, and most state
 * moves are reported through OnDeviceStateChange, often from a non-UI thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using xDeviceToolsLib;
using System.Timers;
using System.Xml;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using cytaVel.Properties;

namespace cytaVel
{
    public class EDDevice
    {
        /// <summary>
        /// Raised near the end of _DetectDeviceDriverThreadFunction with whether a driver was found
        /// and whether it reported a hardware error. It is raised only for user-started runs that
        /// did not rewrite any port's driver settings.
        /// </summary>
        public delegate void OnDeviceDriverDetectFinishedHandler(EDDevice dev, bool Found, bool DriverProblem);
        public event OnDeviceDriverDetectFinishedHandler OnDeviceDriverDetectFinished;

        /// <summary>
        /// Raised before a detection begins, and only for user-started runs, meaning no thread
        /// argument or a boxed true. Background rescans started from _RetrievePortInfoFunction stay
        /// silent.
        /// </summary>
        public delegate void OnDeviceDriverDetectStartedHandler(EDDevice dev);
        public event OnDeviceDriverDetectStartedHandler OnDeviceDriverDetectStarted;

        /// <summary>
        /// Raised on the install thread right after DriverState becomes Installing and before the
        /// installer is called, so a handler that redraws the icon gets the waiting overlay from
        /// GetDeviceIcon.
        /// </summary>
        public delegate void OnDeviceDriverInstallHandler(EDDevice dev);
        public event OnDeviceDriverInstallHandler OnDeviceDriverInstall;

        /// <summary>
        /// Raised once per install attempt with the installer's result; an exception from the
        /// installer reports false. Driver detection always follows on the same thread, so
        /// DriverState may change again after this event.
        /// </summary>
        public delegate void OnDeviceDriverInstallFinishedHandler(EDDevice dev, bool Success);
        public event OnDeviceDriverInstallFinishedHandler OnDeviceDriverInstallFinished;

        /// <summary>
        /// Raised on the removal thread before EDDriverUtil.RemoveDeviceDriver is called. It is
        /// also raised when the removal is the first half of a reinstall.
        /// </summary>
        public delegate void OnDeviceDriverRemoveStartedHandler(EDDevice dev);
        public event OnDeviceDriverRemoveStartedHandler OnDeviceDriverRemoveStarted;

        /// <summary>
        /// Raised after every removal attempt, whether it succeeded or not. Driver detection runs
        /// after it on the same thread.
        /// </summary>
        public delegate void OnDeviceDriverRemoveFinishedHandler(EDDevice dev);
        public event OnDeviceDriverRemoveFinishedHandler OnDeviceDriverRemoveFinished;

        /// <summary>
        /// The main change notification. It is raised by the DeviceState and DeviceStatus setters
        /// on real changes and by CheckDeviceOnline on online and offline moves. SetState,
        /// SetDeviceStuckInUpgrade, SetOnDeviceStateChangeEvent and a successful removal raise it
        /// too, as does each info reload while IsChanged is set. Handlers run on the raising
        /// thread, which is often a worker or timer thread, and one logical change may reach them
        /// more than once.
        /// </summary>
        public delegate void OnDeviceStateChangeHandler(EDDevice dev, DeviceStateType State, DeviceDrverStateType DriverState);
        public event OnDeviceStateChangeHandler OnDeviceStateChange;

        /// <summary>
        /// Raised from the WebClient completion handler once the downloaded bytes have decoded into
        /// an image. A cancelled, failed or undecodable download does not raise it.
        /// </summary>
        public delegate void OnDeviceDriverIconChangedHandler(EDDevice dev);
        public event OnDeviceDriverIconChangedHandler OnDeviceDriverIconChanged;

        /// <summary>
        /// Raised by the check timer for a device stuck in upgrade once it has been unseen for more
        /// than 30 s. It repeats on every later tick until the state changes or the timer is
        /// stopped.
        /// </summary>
        public delegate void OnRemoveFromListHandler(EDDevice dev);
        public event OnRemoveFromListHandler OnRemoveFromList;

        /// <summary>
        /// Raised from df_OnDeviceFound when a verified UPnP answer for this device carries a MAC
        /// that differs from the stored one; MacAddress has already been updated when it fires.
        /// </summary>
        public delegate void OnDeviceMacAddressChangeHandler(EDDevice dev, string OldMacAddress);
        public event OnDeviceMacAddressChangeHandler OnDeviceMacAddressChange;

        /// <summary>
        /// Forwards each EDPort's status change, with that port's index, to listeners of this
        /// device. Ports are hooked up when they are created during info reload or driver
        /// detection.
        /// </summary>
        public delegate void OnDevicePortStatusChangedHandler(EDDevice dev, int PortIndex);
        public event OnDevicePortStatusChangedHandler OnDevicePortStatusChanged;

        #region Cancel threads
        /// <summary>
        /// Each worker gets 200 ms to finish before it is aborted. Errors from Join and Abort are
        /// ignored so every thread is attempted.
        /// </summary>
        public bool CancelAllOperations()
        {
            // The timer is stopped first so that a tick cannot start a new online check, and
            // through it a new info reload, while the worker threads below are being stopped.
            if (_CheckTimer != null)
            {
                _CheckTimer.Enabled = false;
            }

            try
            {
                // Each block waits at most 200 ms, so stopping all seven threads can take up to
                // 1.4 s. Only the thread last stored in each field is reached. Threads started by
                // CheckDeviceOnlineAsync, CheckDeviceOnlineAsyncWithDelay and
                // _RestartDetectDeviceDriver are never kept in fields.
                if (_RetrieveDeviceInfoThread != null && _RetrieveDeviceInfoThread.IsAlive)
                {
                    _RetrieveDeviceInfoThread.Join(200);
                    _RetrieveDeviceInfoThread.Abort();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (_DetectDeviceDriverThread != null && _DetectDeviceDriverThread.IsAlive)
                {
                    _DetectDeviceDriverThread.Join(200);
                    _DetectDeviceDriverThread.Abort();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (_InstallDeviceDriverThread != null && _InstallDeviceDriverThread.IsAlive)
                {
                    _InstallDeviceDriverThread.Join(200);
                    _InstallDeviceDriverThread.Abort();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (_ReinstallDeviceDriverThread != null && _ReinstallDeviceDriverThread.IsAlive)
                {
                    _ReinstallDeviceDriverThread.Join(200);
                    _ReinstallDeviceDriverThread.Abort();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (_EnableDeviceDriverThread != null && _EnableDeviceDriverThread.IsAlive)
                {
                    _EnableDeviceDriverThread.Join(200);
                    _EnableDeviceDriverThread.Abort();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (_RemoveDeviceDriverThread != null && _RemoveDeviceDriverThread.IsAlive)
                {
                    _RemoveDeviceDriverThread.Join(200);
                    _RemoveDeviceDriverThread.Abort();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (_LocateDeviceThread != null && _LocateDeviceThread.IsAlive)
                {
                    _LocateDeviceThread.Join(200);
                    _LocateDeviceThread.Abort();
                }
            }
            catch (Exception)
            {
            }

            // The result is true on every path, so callers cannot learn from it whether any thread
            // was still running.
            return true;
        }

        /// <summary>
        /// Only the periodic online check is paused; running worker threads continue.
        /// </summary>
        public bool SuspendAllOperations()
        {
            if (_CheckTimer != null)
            {
                _CheckTimer.Enabled = false;
            }
            return true;
        }

        /// <summary>
        /// Re-enables the timer only if one was created earlier. A device whose timer was never
        /// started gets no periodic checks until _StartDeviceOnlineTimer runs, and enabling a
        /// System.Timers.Timer starts its interval count afresh.
        /// </summary>
        public bool ResumeAllOperations()
        {
            if (_CheckTimer != null)
            {
                _CheckTimer.Enabled = true;
            }
            return true;
        }
        #endregion


        #region Public Properties
        public string AssertMessage
        {
            get;
            set;
        }

        /// <summary>
        /// The setter compares references, so assigning any other Image object marks the device
        /// changed, even if it shows the same picture. The download handler writes _image directly,
        /// so a downloaded icon never sets IsChanged.
        /// </summary>
        public System.Drawing.Image DeviceIcon
        {
            get { return _image; }
            set 
            {
                if (this._image != value)
                {
                    this.IsChanged = true;
                }
                this._image = value;
            }
        }

        /// <summary>
        /// Set by most setters when the new value differs, and cleared only by
        /// _RetrieveDeviceInfoFunction after it raises OnDeviceStateChange. Changes made outside a
        /// reload are therefore reported at the next reload.
        /// </summary>
        public bool IsChanged
        {
            get;
            set;
        }

        /// <summary>
        /// When true, an info reload accepts a description whose unique device name differs from
        /// the stored one and adopts that new name, instead of dropping the update.
        /// </summary>
        public bool ManualAdded
        {
            get
            {
                return this._ManualAdd;
            }
            set
            {
                _ManualAdd = value;
            }
        }

        public uint ConfigPort
        {
            get
            {
                try
                {
                    // The URI is built only to normalise and validate the port. An unparsable IP
                    // logs an error and returns the stored port.
                    string sConfigurl = "http://" + this.IPAddress + ":" + this._ConfigPort.ToString() + "/description.xml";
                    Uri uri = new Uri(sConfigurl);

                    return (uint)uri.Port;
                }
                catch (Exception e)
                {
                    TraceLogger.LogError(e, "EDDevice", "ConfigPort");
                }

                return _ConfigPort;
            }
            set
            {
                // A zero port is ignored, so a missing value never overwrites a known one.
                if (value == 0)
                {
                    return;
                }

                // Only a real change to a non-zero port marks the device changed; assigning the
                // same port again leaves IsChanged alone.
                if (this._ConfigPort != value)
                {
                    this.IsChanged = true;
                }

                this._ConfigPort = value;
            }
        }

        public uint WebPort
        {
            get
            {
            try 
            {
                if (this.RoutedPortForwaredDevice == false)
                {
                    // An empty DeviceUrl means port 80. Routed devices always use the stored port,
                    // since their URL holds the device's internal port.
                    if (this.DeviceUrl == "")
                    {
                        return 80;
                    }
                    Uri uri = new Uri(this.DeviceUrl);

                    return (uint)uri.Port;
                }
            }
            catch (Exception e)
            {
                TraceLogger.LogError(e, "EDDevice", "WebPort");
            }

                return this._WebPort;
            }
            set
            {
                if (value == 0)
                {
                    return;
                }

                if (this._WebPort != value)
                {
                    this.IsChanged = true;
                }
                this._WebPort = value;
            }
        }

        public string Manufacturer
        {
            get
            {
                return this._Manufacturer;
            }
            set 
            {
                this._Manufacturer = value;
            }
        }

        /// <summary>
        /// One helper instance serves every network call this device makes, whether it comes from a
        /// caller, the check timer or any worker thread.
        /// </summary>
        private EDDeviceUtil _EDDeviceUtil = new EDDeviceUtil();        
        /// <summary>
        /// Returns the live list, not a copy. Info reload and driver detection lock this list
        /// object while they clear, add or update entries, and both expect the port with PortIndex
        /// i to sit at list position i.
        /// </summary>
        public List<EDPort> Ports
        {
            get { return _Ports; }
        }

        public string IPAddress
        {
            get 
            {
                return this._IPAddress;
            }

            set
            {
                if (_IPAddress != value.Trim())
                {
                    this.IsChanged = true;
                }

                _IPAddress = value.Trim();
            }
        }

        /// <summary>
        /// Read by WebPort to find the web port. An info reload overwrites it from the description
        /// only for devices that are not routed, so a routed device keeps whatever URL it was
        /// given.
        /// </summary>
        public string DeviceUrl
        {
            get
            {
                return _DeviceUrl;
            }
            set
            {
                if (_DeviceUrl != value)
                {
                    this.IsChanged = true;
                }

                _DeviceUrl = value;
            }
        }

        /// <summary>
        /// Equals and ToString use this name, and an info reload drops any description whose name
        /// differs unless the device was added by hand. The reload writes the backing field
        /// directly, so adopting a new name there does not mark the device changed.
        /// </summary>
        public string UniqueDeviceName
        {
            get
            {
                return _UniqueDeviceName;
            }
            set
            {
                if (_UniqueDeviceName != value)
                {
                    this.IsChanged = true;
                }
                _UniqueDeviceName = value;
            }
        }

        /// <summary>
        /// An empty name matters in two places. It allows the description retry on port 80 in the
        /// info reload, and together with StuckInUpgrade it makes GetDeviceIcon show the
        /// upgrade-required image.
        /// </summary>
        public string DeviceName
        {
            get
            {
                return this._DeviceName;
            }
            set
            {
                if (this._DeviceName != value)
                {
                    this.IsChanged = true;
                }
                this._DeviceName = value;
            }
        }

        public string FirmwareVersion
        {
            get
            {
                return _Firmware;
            }
            set 
            {
                if (_Firmware != value)
                {
                    this.IsChanged = true;
                }
                _Firmware = value;
            }
        }

        public string FirmwareType
        {
            get
            {
                return _FirmwareType;
            }
            set
            {
                if (_FirmwareType != value)
                {
                    this.IsChanged = true;
                }
                _FirmwareType = value;
            }
        }

        /// <summary>
        /// Holds the description's serial port count plus one, because reload adds a slot for the
        /// IO port. Removal, reinstall and enable refuse to run while it is 0, and export and
        /// import walk the slots up to this value.
        /// </summary>
        public int NoOfPorts
        {
            get
            {
                return this._NoOfPorts;
            }
            set
            {
                if (_NoOfPorts != value)
                {
                    this.IsChanged = true;
                }
                this._NoOfPorts = value;
            }
        }
        
        /// <summary>
        /// Filled from the description on reload. The install and sync detection paths build a
        /// fallback from ModelNumber when it is empty, and the reload's online test looks for "ed"
        /// or "bb" in it without regard to case.
        /// </summary>
        public string HardwareID
        {
            get 
            {
                return this._HardwareID;
            }
            set
            {
                if (_HardwareID != value)
                {
                    this.IsChanged = true;
                }
                this._HardwareID = value;
            }
        }

        public string Model
        {
            get 
            {
                return this._Model;
            }
            set
            {
                if (_Model != value)
                {
                    this.IsChanged = true;
                }
                this._Model = value;
            }
        }

        public string ModelVariant
        {
            get
            {
                return this._ModelVariant;
            }
            set
            {
                if (_ModelVariant != value)
                {
                    this.IsChanged = true;
                }
                this._ModelVariant = value;
            }
        }

        /// <summary>
        /// Compared with a settings file's Model on import and with the description returned after
        /// a UPnP search. In that search an empty value is filled from the description rather than
        /// compared.
        /// </summary>
        public string ModelNumber
        {
            get
            {
                return this._ModelNumber;
            }
            set
            {
                if (this._ModelNumber != value)
                {
                    this.IsChanged = true;
                }
                this._ModelNumber = value;
            }
        }

        public string MacAddress
        {
            get
            {
                return this._MacAddress.ToUpper ();
            }
            set
            {                
                if (this._MacAddress != value)
                {
                    this.IsChanged = true;
                }
                // The stored MAC is always upper case. The change check compares the raw input, so
                // a lower-case copy of the same MAC still marks the device changed.
                this._MacAddress = value.ToUpper ();
            }
        }

        public string IconUrl
        {
            get
            {
                return _IconUrl;
            }
            set
            {
                if (_IconUrl != value)
                {
                    this.IsChanged = true;
                    // Assigning a new URL starts an async icon download, while retrieval is
                    // enabled. The URL must be absolute or the Uri constructor throws.
                    if (_bRetrieveDeviceIcon == true)
                    {
                        Uri uri = new Uri(value);
                        _WebClient.DownloadDataAsync(uri, this);   
                    }
                }
                _IconUrl = value;

            }
        }

        public string StaticIPAddress
        {
            get
            {
                return _StaticIPAddress;
            }
            set
            {
                if (_StaticIPAddress != value)
                {
                    this.IsChanged = true;
                }
                _StaticIPAddress = value;
            }
        }

        /// <summary>
        /// Filled from the info XML, not the description, so it keeps its earlier value when the
        /// info request fails but the description succeeds.
        /// </summary>
        public string NetworkMask
        {
            get
            {
                return _NetworkMask;
            }
            set
            {
                if (_NetworkMask != value)
                {
                    this.IsChanged = true;
                }
                _NetworkMask = value;
            }
        }

        public string GatewayAddress
        {
            get
            {
                return _GatewayAddress;
            }
            set
            {
                if (_GatewayAddress != value)
                {
                    this.IsChanged = true;
                }
                _GatewayAddress = value;
            }
        }

        public bool FirmwareUpdateAvailable
        {
            get;
            set;
        }

        public string FirmwareUpdateFile
        {
            get;
            set;
        }

        /// <summary>
        /// ChangeIP reads this as the mode the device is leaving, to decide which ARP entry and
        /// route to undo, so it has to reflect the device's current mode before that call. ChangeIP
        /// itself does not update it.
        /// </summary>
        public bool IsDHCP
        {
            get 
            {
                return this._bUseDHCP;
            }
            set
            {
                if (this._bUseDHCP != value)
                {
                    this.IsChanged = true;
                }

                this._bUseDHCP = value;
            }
        }

        /// <summary>
        /// Filled from the info XML on reload. When false, both TestConnectivity overloads log and
        /// return true without testing anything.
        /// </summary>
        public bool CheckConnectivityEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Three time windows are measured from here. CheckDeviceOnline reuses an online answer for
        /// 15 s and demotes an online device after 60 s, and the check timer removes a
        /// stuck-in-upgrade entry after 30 s.
        /// </summary>
        public DateTime LastSeen
        {
            get
            {
                return this._LastSeen;
            }
            set
            {
                this._LastSeen = value;
            }
        }

        public DateTime FirstAdded
        {
            get
            {
                return this._FirstAdded;
            }
            set
            {
                this._FirstAdded = value;
            }
        }

        /// <summary>
        /// In milliseconds, 30000 (30 s) by default. It is copied into the timer only when
        /// _StartDeviceOnlineTimer first creates it.
        /// </summary>
        public int CheckDeviceOnlineInterval
        {
            get
            {
                return this._CheckDeviceOnlineInterval;
            }
            set
            {
                this._CheckDeviceOnlineInterval = value;
            }
        }

        public DeviceStatusType DeviceStatus
        {
            get
            {
                return this._DeviceStatus;
            }
            set
            {
                // Entering Upgrading flags a driver re-check for the next successful info load.
                if (value == DeviceStatusType.Upgrading)
                {
                    if (this._DeviceStatus != DeviceStatusType.Upgrading)
                    {
                        this._bMustDetectDriver = true;
                    }
                }
                
                // The event carries DeviceState and DriverState, not the status, so handlers that
                // care about upgrading or detecting must read DeviceStatus themselves. Assigning
                // the current status again raises nothing.
                if (value != this._DeviceStatus)
                {
                    this._DeviceStatus = value;

                    if (this.OnDeviceStateChange != null)
                    {
                        this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
                    }
                }
            }
        }
        private DeviceStatusType _DeviceStatus;

        public DeviceStateType DeviceState
        {
            get
            {
                return this._DeviceState;
            }
            set
            {
                // Going offline removes an ARP entry for this IP unless it maps to this device's
                // MAC.
                if (value == DeviceStateType.Offline)
                {
                    if (EDDeviceUtil.CheckCorrectArpEntry(this.IPAddress, this.MacAddress) == false)
                    {
                        EDDeviceUtil.RemoveIPAddressFromARP(this.IPAddress);
                    }
                }

                if (value == DeviceStateType.Online)
                {
                    // Each Online assignment refreshes LastSeen even when the state is unchanged;
                    // the 15 s and 60 s checks rely on this.
                    this.LastSeen = DateTime.Now;
                }
                
                if (this._DeviceState != value)
                {
                    this._DeviceState = value;
                    if (this.OnDeviceStateChange != null)
                    {
                        this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
                    }
                }
            }

        }
        private DeviceStateType _DeviceState = DeviceStateType.Offline;

        /// <summary>
        /// The setter only stores the value. It raises no event and does not set IsChanged, so
        /// every caller that must notify listeners raises OnDeviceStateChange itself.
        /// </summary>
        public DeviceDrverStateType DriverState
        {
            get
            {
                return this._DriverState;
            }
            set
            {
                this._DriverState = value;
            }
        }

        /// <summary>
        /// Import requires each IO value list in a settings file to hold exactly this many
        /// non-empty entries.
        /// </summary>
        public int NoOfIOLines
        {
            get;
            set;
        }

        public int NoOfDigitalInputLines
        {
            get;
            set;
        }

        /// <summary>
        /// Import sends one power-on, safe and e-stop value per output line, up to this count,
        /// indexing lists whose length was checked against NoOfIOLines. A count above NoOfIOLines
        /// makes that indexing throw, and the import returns false.
        /// </summary>
        public int NoOfDigitalOutputLines
        {
            get;
            set;
        }

        public int CurrentNetworkIOProtocol
        {
            get;
            set;
        }

        /// <summary>
        /// Used as the network port of the IO port slot. When it is 0, detection skips the
        /// network-port comparison against the driver's stored value.
        /// </summary>
        public int CurrentNetworkIOProtocolTcpPort
        {
            get;
            set;
        }

        /// <summary>
        /// For routed devices, WebPort returns the stored port rather than DeviceUrl's, and reload
        /// keeps DeviceUrl and each port's network number. The first info request waits 10 s
        /// instead of 3 s, and the driver is identified by "ip:webport".
        /// </summary>
        public bool RoutedPortForwaredDevice
        {
            get;
            set;
        }

        public string UpgradeLink
        {
            get;
            set;
        }
 
        #endregion



        private AutoResetEvent _IconDownloadCompleted = new AutoResetEvent(false);
        /// <summary>
        /// One client per device. The constructor hooks its completion event once, so every icon
        /// download, whether started by IconUrl, by a reload or by a retry, ends in
        /// _objwebClient_DownloadDataCompleted.
        /// </summary>
        private WebClient _WebClient = new WebClient();
        /// <summary>
        /// The device shows the bundled default icon until a download decodes successfully.
        /// </summary>
        private System.Drawing.Image _image = Resources.ed;

        /// <summary>
        /// Defaults used before any description has been read: 9000 for the description port and 80
        /// for the web port.
        /// </summary>
        private uint _ConfigPort = 9000;
        private uint _WebPort = 80;
        private string _DeviceUrl = "";
        private string _DeviceName = "";
        private string _Model = "";
        private string _ModelVariant = "";
        private string _ModelNumber = "";
        private string _MacAddress = "";
        private string _IconUrl = "";
        private string _Firmware = "";
        private string _FirmwareType = "";
        private string _UniqueDeviceName = "";
        private string _IPAddress = "";
        private List<EDPort> _Ports = new List<EDPort>();
        private string _Manufacturer = "";
        private string _StaticIPAddress = "0.0.0.0";
        private string _NetworkMask = "0.0.0.0";
        private string _GatewayAddress = "0.0.0.0";
        /// <summary>
        /// Set at construction, so the background driver rescan in _RetrievePortInfoFunction cannot
        /// start within the first 60 s of this object's life.
        /// </summary>
        private DateTime _LastDriverScan = DateTime.Now;
        private int _CheckDeviceOnlineInterval = 30000;
        private DeviceDrverStateType _DriverState = DeviceDrverStateType.NotInstall;
        /// <summary>
        /// The address recorded by the last detection that matched a port. While it differs from
        /// IPAddress, detection of an installed driver searches by MAC as well.
        /// </summary>
        private string _DriverIPAddress = "";

        /// <summary>
        /// Reset at the start of each UPnP search and set by df_OnDeviceFound only after the
        /// answering device has been verified and adopted.
        /// </summary>
        private ManualResetEvent _WaitDeviceUpnpResponse = new ManualResetEvent(false);
        /// <summary>
        /// True until one icon download decodes. While it is true, a new IconUrl or a reload starts
        /// a download.
        /// </summary>
        private bool _bRetrieveDeviceIcon = true;

        /// <summary>
        /// Set when an install starts, and cleared when a removal is requested or when detection
        /// rewrites a port's driver settings.
        /// </summary>
        private bool _bUpdateDriverSilent;
        /// <summary>
        /// The last thread started for each operation. Starting the operation again replaces the
        /// field, and CancelAllOperations stops only what the fields hold at that moment.
        /// </summary>
        private Thread _RetrieveDeviceInfoThread;
        private Thread _DetectDeviceDriverThread;
        private Thread _InstallDeviceDriverThread;
        private Thread _ReinstallDeviceDriverThread;
        private Thread _EnableDeviceDriverThread;
        private Thread _RemoveDeviceDriverThread;
        private Thread _LocateDeviceThread;
        private bool _ManualAdd;
        /// <summary>
        /// Created once, by SetDeviceStuckInUpgrade or _StartDeviceOnlineTimer. System.Timers.Timer
        /// raises Elapsed on thread-pool threads, so the handler can run alongside reloads and
        /// detections on other threads.
        /// </summary>
        private System.Timers.Timer _CheckTimer;
        /// <summary>
        /// Asks the next successful info reload to run driver detection at its end. It is set on
        /// entering Upgrading and after a UPnP search adopts a device, and that reload clears it.
        /// </summary>
        private bool _bMustDetectDriver;
        private int _NoOfPorts;
        private string _HardwareID;
        private bool _bUseDHCP;
        private DateTime _LastSeen;
        private DateTime _FirstAdded;
        /// <summary>
        /// Set when a detection request arrives while one is running. The running detection clears
        /// it when it finishes and starts one more pass.
        /// </summary>
        private bool _DriverDetectionMissed;

        public EDDevice()
        {
            this._WebClient.DownloadDataCompleted += new DownloadDataCompletedEventHandler(_objwebClient_DownloadDataCompleted);
        }

        public override string ToString()
        {
            return this.UniqueDeviceName;
        }

        /// <summary>
        /// Devices are equal by UniqueDeviceName. A null argument throws, because GetType is called
        /// on it.
        /// </summary>
        public override bool Equals(object dev)
        {
            if (dev.GetType() != this.GetType())
            {
                return false;
            }

            return (this.UniqueDeviceName == ((EDDevice)dev).UniqueDeviceName);
        }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Marks an entry for a device found in upgrade mode and known only by its MAC. For
        /// "aa:bb:cc:dd:ee:ff" the MAC is stored as "AA:BB:CC:DD:EE:FF" and the unique name becomes
        /// "uuid:00000000-0000-0000-0000-aabbccddeeff".
        /// </summary>
        public void SetDeviceStuckInUpgrade(string MACAddress) 
        {
            this.MacAddress = MACAddress.ToUpper();
            // The unique name is derived from the MAC in the same format GetDeviceUPnPResponse
            // searches for.
            UniqueDeviceName = "uuid:00000000-0000-0000-0000-" + MacAddress.Replace(":", "").ToLower();

            if (ModelNumber == "")
            {
                ModelNumber = "Unknown";
            }

            // LastSeen is set before the state so that the 30 s removal window in
            // _CheckTimer_Elapsed counts from now. StuckInUpgrade is neither Offline nor Online,
            // so the setter skips its ARP and LastSeen steps.
            this.LastSeen = DateTime.Now;
            this.DeviceState = DeviceStateType.StuckInUpgrade;

            if (_CheckTimer == null)
            {
                this._CheckTimer = new System.Timers.Timer();
                this._CheckTimer.Elapsed += new ElapsedEventHandler(_CheckTimer_Elapsed);

            }
            else
            {
                this._CheckTimer.Enabled = false;
            }
            // A stuck device is re-checked every 20 s. _CheckTimer_Elapsed removes it from the
            // list once it has not been seen for a while.
            this._CheckTimer.Interval = 20000;
            this._CheckTimer.Enabled = true;

            // This event is raised whether or not the setter above already raised one, so
            // listeners always hear of the stuck state, possibly twice.
            if (this.OnDeviceStateChange != null)
            {
                this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
            }
        }

        #region Public Functions
        /// <summary>
        /// Starts the reload on a new thread and returns at once. The new values reach listeners
        /// through OnDeviceStateChange once the reload finds IsChanged set.
        /// </summary>
        public void LoadDeviceInfo()
        {
            TraceLogger.LogVerbose("In", "EDDevice", "LoadDeviceInfo");
            this._RetrieveDeviceInfo();
            TraceLogger.LogVerbose("Out", "EDDevice", "LoadDeviceInfo");
        }

        /// <summary>
        /// Runs the same reload on the calling thread. That can block for the online probe plus
        /// info requests of up to 3 s and then 10 s, or longer if the reload recurses onto port 80.
        /// </summary>
        public void LoadDeviceInfoSync()
        {
            TraceLogger.LogVerbose("In", "EDDevice", "LoadDeviceInfoSync");
            this._RetrieveDeviceInfoFunction(null);
            TraceLogger.LogVerbose("Out", "EDDevice", "LoadDeviceInfoSync");
        }

        /// <summary>
        /// Forces a network probe and returns its live result.
        /// </summary>
        public bool CheckDeviceOnline()
        {
            return this.CheckDeviceOnline(true);
        }

        /// <summary>
        /// Returns whether the device answers, updating DeviceState, LastSeen and ARP entries along
        /// the way. Through a UPnP search it may also change IPAddress and the MAC. A forced call
        /// always probes the device, while a non-forced one may answer from the 15 s cache.
        /// </summary>
        public bool CheckDeviceOnline(bool bForce)
        {
            bool bOnline = false;
            bool bOffline = false;

            // A device stuck in upgrade is never probed here; it stays in that state until
            // something else moves it out.
            if (this.DeviceState == DeviceStateType.StuckInUpgrade)
            {
                return false;
            }

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "CheckDeviceOnline");

            // A non-forced call on an online device skips the network when it was seen recently,
            // so frequent callers do not flood the device.
            if ((bForce == false) && (this.DeviceState == DeviceStateType.Online) && (bOffline == false))
            {
                // For example, a non-forced call on an online device last seen 10 s ago returns
                // true at once, while one last seen 20 s ago is probed.
                TimeSpan ts = DateTime.Now.Subtract(_LastSeen);                
                // The cached "online" answer is reused for 15 s after the last sighting.
                if (ts.TotalSeconds <= 15)
                {
                    return true;
                }
            }

            if (bOffline == false)
            {
                // The probe goes to the description port through the ConfigPort getter, not to the
                // web port.
                bOnline = this._EDDeviceUtil.CheckDeviceOnline(this.IPAddress, this.MacAddress, (int)ConfigPort);
                
                // The network probe can take a while and another thread may mark the device stuck
                // in upgrade meanwhile, so the state is checked again before acting on the result.
                if (this.DeviceState == DeviceStateType.StuckInUpgrade)
                {
                    return false;
                }

                if (bOnline == true)
                {
                    this.LastSeen = DateTime.Now;

                    if((this.DeviceState == DeviceStateType.Offline) || (this.DeviceState == DeviceStateType.Assert) || (this.DeviceState == DeviceStateType.StuckInUpgrade))
                    {
                        TraceLogger.LogInfo(this.IPAddress + " is Online.", "EDDevice", "CheckDeviceOnline");                        
                        // This writes the backing field so the DeviceState setter's ARP and
                        // LastSeen side effects do not run. The event is then raised by hand and a
                        // full info reload is started.
                        this._DeviceState = DeviceStateType.Online;
                        if (this.OnDeviceStateChange != null)
                        {
                            this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
                        }
                        // The reload runs on its own thread and calls CheckDeviceOnline(false)
                        // itself. That call finds the fresh LastSeen and skips the network.
                        this._RetrieveDeviceInfo();
                    }
                    else
                    {
                        // For a device that is already online, polling the line info refreshes
                        // port state. It also starts an async re-check if that request fails.
                        this.IsAnyPortConnected();
                    }

                }
                else
                {
                    // For models without "BB-", an ARP entry with this MAC prefix at this IP
                    // counts as offline evidence. That evidence triggers the address re-discovery
                    // below.
                    if ((this.Model.Contains("BB-") == false) && (this._EDDeviceUtil.GetMACAddressFromARP(this.IPAddress).ToUpper().Contains("00:0A:4F") == true))
                    {
                        bOffline = true;
                    }
            

                    if (this.DeviceState == DeviceStateType.Online)
                    {
                        // For example, an online device last seen 45 s ago stays Online after a
                        // failed probe, while one last seen 61 s ago is set Offline.
                        TimeSpan ts = DateTime.Now.Subtract(_LastSeen);
                        TraceLogger.LogVerbose(this.IPAddress + " is Offline for " + ts.TotalSeconds.ToString() + " seconds.", "EDDevice", "CheckDeviceOnline");
                        // An online device is only demoted after 60 s without a response. Shorter
                        // outages keep it online.
                        if (ts.TotalSeconds >= 60) 
                        {
                            TraceLogger.LogInfo(this.IPAddress + " is offline for " + ts.TotalSeconds.ToString() + " seconds.", "EDDevice", "CheckDeviceOnline");
                            this._DeviceState = DeviceStateType.Offline;
                            if (this.OnDeviceStateChange != null)
                            {
                                this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
                            }
                        }
                
                        // A correct ARP entry for an unresponsive device is flushed so the next
                        // probe resolves the address again.
                        if (this.ModelNumber.Contains("BB-") == false)
                        {
                            if (EDDeviceUtil.CheckCorrectArpEntry(this.IPAddress, this.MacAddress) == true)
                            {
                                EDDeviceUtil.RemoveIPAddressFromARP(this.IPAddress);
                                bOffline = true;
                            }
                        }
                    }
                    else
                    {
                        // A device that was not online gets the periodic check timer started. The
                        // timer is created only once.
                        this._StartDeviceOnlineTimer();
                    }
                }
            }
            
            TraceLogger.LogVerbose("Out -" + this.IPAddress + " " + this.DeviceState.ToString(), "EDDevice", "CheckDeviceOnline");

            if (bOffline == true && this.Model.Contains("BB-") == false)
            {
                string macAddrCached = this.MacAddress;
                string macAddrInARP = this._EDDeviceUtil.GetMACAddressFromARP(this.IPAddress);


                TraceLogger.LogVerbose("New Mac: " + macAddrInARP + ", Old Mac: " + macAddrCached, "CheckDeviceOnline");
                // The ARP cache shows a different MAC at this IP. A UPnP search for that MAC
                // decides whether the device answers under a new identity.
                if (macAddrInARP != "" && macAddrCached != macAddrInARP)
                {
                    // mac address is not same with the arp cache.                    
                    bOnline = GetDeviceUPnPResponse(macAddrInARP);
                }
       
            }
            else if (bOnline == false && this.Model.Contains("BB-")) 
            {
                bOnline = GetDeviceUPnPResponse(this.MacAddress);
            }

            // A forced check reports the live result and demotes the device at once. A non-forced
            // check reports the cached state after any updates above.
            if (bForce == true)
            {
                if (bOnline == false)
                {
                    if (this._DeviceState != DeviceStateType.Offline)
                    {
                        this._DeviceState = DeviceStateType.Offline;
                        if (this.OnDeviceStateChange != null)
                        {
                            this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
                        }
                    }
                }

                // Only the live result counts here, so a device kept Online within the 60 s window
                // above is still demoted when the result is false.
                return bOnline;
            }
            else
            {
                if (this.DeviceState != DeviceStateType.Online)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// This broadcasts a UPnP search for the device ID derived from the MAC and waits up to 3
        /// s. The result is true only if df_OnDeviceFound completed every step and set the event.
        /// </summary>
        private bool GetDeviceUPnPResponse(string strMacAddress)
        {
            TraceLogger.LogVerbose("Finding " + strMacAddress, "EDDevice", "GetDeviceUPnPResponse");
            // The event is manual-reset, so without this reset a signal left by an earlier search
            // would make this one succeed at once.
            _WaitDeviceUpnpResponse.Reset();
            bool bResult;
            EDUdpDeviceFinder df = new EDUdpDeviceFinder();
            df.OnDeviceFound += new EDUdpDeviceFinder.OnDeviceFoundHandler(df_OnDeviceFound);
            df.FindSpecificDeviceID = true;
            // The ID format matches SetDeviceStuckInUpgrade. For example, "AA:BB:CC:DD:EE:FF"
            // becomes "uuid:00000000-0000-0000-0000-aabbccddeeff".
            df.DeviceID = "uuid:00000000-0000-0000-0000-" + strMacAddress.Replace(":", "").ToLower();
            df.FindDevices();

            // WaitOne returns true only if the handler set the event within 3 s. A later answer is
            // ignored once the finder is stopped below.
            bResult = this._WaitDeviceUpnpResponse.WaitOne(3000);

            df.StopFindingDevice();

            return bResult;
        }

        /// <summary>
        /// Called by the UPnP finder for an answer to the specific device ID. It checks that the
        /// answering device matches this entry's model, then adopts its address, port and MAC.
        /// </summary>
        void df_OnDeviceFound(System.Net.IPAddress newIP, string DocUrl, string UniqueName)
        {
            try
            {
                // The responder's name is replaced by this device's stored name, so the MAC below
                // always comes from this device's own identity.
                UniqueName = this.UniqueDeviceName;

                // A DocUrl that is not an absolute URL throws here. The catch below swallows the
                // exception, and the waiting search times out.
                Uri uri = new Uri(DocUrl);
                if ((UniqueName != null) && (UniqueName.Length > 0))
                {
                    // This takes the text after the last '-'. Only a 12-character remainder is
                    // treated as a MAC; anything else leaves the event unset and the search times
                    // out.
                    string mac = UniqueName.Remove(0, UniqueName.LastIndexOf('-') + 1).Trim();
                    if (mac.Length == 12)
                    {
                        // For example, "uuid:00000000-0000-0000-0000-aabbccddeeff" leaves
                        // "aabbccddeeff", 12 characters, which is upper-cased before colons are
                        // added.
                        mac = mac.ToUpper();
                        char[] macArray = mac.ToCharArray();

                        // This inserts colons every two characters, e.g. "AABBCCDDEEFF" becomes
                        // "AA:BB:CC:DD:EE:FF", to match the MacAddress format.
                        string strMac = string.Format("{0}{1}:{2}{3}:{4}{5}:{6}{7}:{8}{9}:{10}{11}", macArray[0], macArray[1], macArray[2], macArray[3], macArray[4], macArray[5], macArray[6], macArray[7], macArray[8], macArray[9], macArray[10], macArray[11]);
                        string oldIPStr = this.IPAddress;

                        // This writes the backing field directly so a zero port from the URI is
                        // not rejected by the setter's zero check.
                        _ConfigPort = (uint)uri.Port;
                        // The new address is applied before the description is fetched, so the
                        // helper requests the description from there. Only the model-mismatch
                        // branch restores the old address; when no description arrives, the new
                        // address stays and only the state becomes Offline.
                        this.IPAddress = newIP.ToString();

                        // The port just taken from the URI is tried first, read back through the
                        // ConfigPort getter.
                        DescriptionXMLContent DocXMLcontent = _EDDeviceUtil.RetrieveDescriptionXmlContent(IPAddress, strMac, (int)ConfigPort);
                        // If the advertised config port does not serve description.xml, port 80 is
                        // tried once. If both fail, the device is marked offline.
                        if (DocXMLcontent == null && ConfigPort != 80)
                        {
                            DocXMLcontent = _EDDeviceUtil.RetrieveDescriptionXmlContent(IPAddress, strMac, 80);
                        }

                        if (DocXMLcontent == null)
                        {
                            // The setter's Offline step removes an ARP entry for the newly set
                            // address when that entry does not map to this device's MAC.
                            this.DeviceState = DeviceStateType.Offline;
                            return;
                        }

                        TraceLogger.LogVerbose(DocXMLcontent.ModelNumber + " from xml.", "EDDevice", "df_OnDeviceFound");
                        TraceLogger.LogVerbose(this.ModelNumber + " from device.", "EDDevice", "df_OnDeviceFound");

                        if (ModelNumber == "")
                        {
                            this.ModelNumber = DocXMLcontent.ModelNumber;
                        }

                        // A different model at the new address means another device answered. The
                        // previous IP is restored so this entry keeps pointing at its own device.
                        if (DocXMLcontent.ModelNumber != this.ModelNumber)
                        {
                            this.DeviceState = DeviceStateType.Offline;
                            this.IPAddress = oldIPStr;
                            return;
                        }

                        // Going through the setter refreshes LastSeen and raises the event if the
                        // device was not already online.
                        this.DeviceState = DeviceStateType.Online;

                        if (this.MacAddress != strMac)
                        {
                            this.MacAddress = strMac;

                            if (this.OnDeviceMacAddressChange != null)
                            {
                                this.OnDeviceMacAddressChange(this, this.MacAddress);
                            }

                        }
                        // The address or MAC may have changed, so the driver parameters are
                        // re-checked on the next info load.
                        this._bMustDetectDriver = true;
                        this.IsChanged = true;
                        // The async reload consumes _bMustDetectDriver. If IsChanged is still set
                        // when the reload finishes, it raises one state event.
                        this.LoadDeviceInfo();

                        // The event is set only after the whole update succeeds. Every early
                        // return above leaves GetDeviceUPnPResponse reporting false.
                        _WaitDeviceUpnpResponse.Set();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The search thread is not stored, so CancelAllOperations cannot reach it. It ends by
        /// itself after a hit or after five searches.
        /// </summary>
        public void CheckDeviceOnlineAsync()
        {
            Thread DeviceOnlineCheckThread = new Thread(_CheckDeviceOnlineAsyncThreadFunction);

            DeviceOnlineCheckThread.Name = "CheckDeviceOnlineAsync (" + this.IPAddress + ")";
            DeviceOnlineCheckThread.Priority = ThreadPriority.Normal;
            DeviceOnlineCheckThread.Start();
        }

        /// <summary>
        /// delaySeconds is boxed for Thread.Start and cast back to int by the thread function, so
        /// passing 5 waits 5 s before the first search.
        /// </summary>
        public void CheckDeviceOnlineAsyncWithDelay(int delaySeconds)
        {
            Thread DeviceOnlineCheckThread = new Thread (_CheckDeviceOnlineAsyncWithDelayThreadFunction);

            DeviceOnlineCheckThread.Name = "CheckDeviceOnlineAsync (" + this.IPAddress + ")";
            DeviceOnlineCheckThread.Priority = ThreadPriority.Normal;
            DeviceOnlineCheckThread.Start(delaySeconds);
        }

        /// <summary>
        /// This makes up to 5 UPnP searches, 1 s apart. Each search waits up to 3 s, so the loop
        /// gives up after about 20 s. A hit triggers a forced online check.
        /// </summary>
        void _CheckDeviceOnlineAsyncThreadFunction(object o)
        {
            try
            {
                int retry = 0;

                while (retry < 5)
                {
                    if (GetDeviceUPnPResponse(this.MacAddress.ToUpper()))
                    {
                        this.CheckDeviceOnline(true);
                        break;
                    }

                    retry += 1;
                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The delay is in seconds; for example, 5 sleeps 5000 ms. It gives a rebooting device time
        /// to go down before it is searched for.
        /// </summary>
        void _CheckDeviceOnlineAsyncWithDelayThreadFunction(object delay)
        {
            int delaySec = (int)delay;
            
            System.Threading.Thread.Sleep(delaySec * 1000);

            try
            {

                // There is no pause between attempts here; each attempt is bounded only by the 3 s
                // UPnP wait.
                for (int retry = 0; retry < 5; retry++)
                {
                    // Five misses in a row take at most about 15 s of searching after the delay.
                    if (GetDeviceUPnPResponse(this.MacAddress.ToUpper()))
                    {
                        this.CheckDeviceOnline(true);
                        break;
                    }

                }
            }
            catch (Exception e)
            {
                TraceLogger.LogError(e, "EDDevice", "_CheckDeviceOnlineAsyncWithDelayThreadFunction");
            }
            // The periodic check starts whether or not the device was found, so it keeps being
            // polled.
            _StartDeviceOnlineTimer();
        }

        /// <summary>
        /// Returns true as soon as the thread starts. Whether the device accepted the buzz request
        /// is not reported back.
        /// </summary>
        public bool Locate()
        {
            this._LocateDeviceThread = new Thread(_LocateDeviceThreadFunction);

            this._LocateDeviceThread.Name = "_LocateDeviceThread (" + this.IPAddress + ")";
            this._LocateDeviceThread.Priority = ThreadPriority.Normal;
            this._LocateDeviceThread.Start();

            return true;
        }

        public bool DetectDeviceDriver()
        {          
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "DetectDeviceDriver");

            // Devices stuck in upgrade are never scanned from this entry point;
            // DetectDeviceDriverSync has no such check.
            if (DeviceState == DeviceStateType.StuckInUpgrade)
            {
                return false;
            }

            if (this.MacAddress == null || this.HardwareID == null) 
            {
                TraceLogger.LogWarning("Out -" + this.IPAddress + " MacAddress or HardwareID is null", "EDDevice", "DetectDeviceDriver");
                return false;
            }

            if (this.MacAddress.Length == 0)
           {
               TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress length is zero.", "EDDevice", "DetectDeviceDriver");
               return false;
           }

           if (this.HardwareID.Length == 0)
           {
               TraceLogger.LogError("Out -" + this.IPAddress + " HardwareID length is zero.", "EDDevice", "DetectDeviceDriver");
               return false;
           }

            // A detection is already running. The request is recorded in _DriverDetectionMissed
            // and replayed when that run finishes, so the caller still gets true.
            if ((this._DetectDeviceDriverThread != null) && (this._DetectDeviceDriverThread.IsAlive == true))
            {
                TraceLogger.LogWarning("Out -" + this.IPAddress + " _DetectDeviceDriverThread is still in progress.", "EDDevice", "DetectDeviceDriver");
                _DriverDetectionMissed = true;
                return true;
            }


            try
            {
                // The thread is started without an argument, which the thread function treats as a
                // user-started run that raises the start and finish events.
                _DetectDeviceDriverThread = new Thread(_DetectDeviceDriverThreadFunction);

                _DetectDeviceDriverThread.Name = "_DetectDeviceDriverThread (" + this.IPAddress + ")";
                _DetectDeviceDriverThread.Priority = ThreadPriority.Normal;

                _DetectDeviceDriverThread.Start();
            }
            catch (Exception)
            {
                return false;
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "DetectDeviceDriver");
            return true;
        }

        /// <summary>
        /// Runs detection on the calling thread. Unlike DetectDeviceDriver, it neither refuses
        /// stuck devices nor checks for a running detection thread, though the thread function
        /// still returns early while detection status is set. It returns true whatever was found;
        /// the outcome is in DriverState.
        /// </summary>
        public bool DetectDeviceDriverSync()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "DetectDeviceDriverSync");

            if (this.MacAddress == null || this.HardwareID == null) 
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress or HardwareID is null", "EDDevice", "DetectDeviceDriverSync");
                return false;
            }            

            if (this.MacAddress.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress length is zero.", "EDDevice", "DetectDeviceDriverSync");
                return false;
            }

            if (this.HardwareID.Length == 0)
            {
                if (ModelNumber == "")
                {
                    TraceLogger.LogError("Out -" + this.IPAddress + " HardwareID length is zero.", "EDDevice", "DetectDeviceDriverSync");
                    return false;
                }

                // A missing HardwareID is derived from the model number with dashes removed. For
                // example, "AB-12" becomes @"root\AB12".
                this.HardwareID = @"root\" + ModelNumber.Replace("-", "");
            }

            _DetectDeviceDriverThreadFunction(null);
            
            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "DetectDeviceDriverSync");
            return true;
        }

        /// <summary>
        /// Unlike removal, reinstall and enable, install does not need NoOfPorts set, because the
        /// install thread reloads the device info before calling the installer.
        /// </summary>
        public bool InstallDeviceDriver()
        {            
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "InstallDeviceDriver");

            if (this.MacAddress == null || this.HardwareID == null) 
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress or HardwareID is null", "EDDevice", "InstallDeviceDriver");
                return false;
            }

            if (this.MacAddress.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress length is zero.", "EDDevice", "InstallDeviceDriver");
                return false;
            }

            if (this.HardwareID.Length == 0)
            {
                if (ModelNumber == "")
                {
                    TraceLogger.LogError("Out -" + this.IPAddress + " HardwareID length is zero.", "EDDevice", "InstallDeviceDriver");
                    return false;
                }

                this.HardwareID = @"root\" + ModelNumber.Replace("-", "");
            }

            // The new handle replaces any earlier one. A second request while an install runs is
            // filtered inside the thread by the Installing state.
            _InstallDeviceDriverThread = new Thread(_InstallDeviceDriverThreadFunction);
            
            _InstallDeviceDriverThread.Name = "_InstallDeviceDriverThread (" + this.IPAddress + ")";
            _InstallDeviceDriverThread.Priority = ThreadPriority.Normal;

            _InstallDeviceDriverThread.Start();

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "InstallDeviceDriver");            
            return true;
        }

        public bool RemoveDeviceDriver()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "RemoveDeviceDriver");

            if (this.MacAddress == null || this.HardwareID == null) 
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress or HardwareID is null", "EDDevice", "RemoveDeviceDriver");
                return false;
            }

            if (this.MacAddress.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress length is zero.", "EDDevice", "RemoveDeviceDriver");
                return false;
            }

            if (this.HardwareID.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " HardwareID length is zero.", "EDDevice", "RemoveDeviceDriver");
                return false;
            }

            if (this.NoOfPorts == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " NoOfPorts is zero.", "EDDevice", "RemoveDeviceDriver");
                return false;
            }

            // Removal clears the silent-update flag; installation sets it. The flag forces the
            // next detection to rewrite driver parameters for RS232422485 ports.
            _bUpdateDriverSilent = false;
            _RemoveDeviceDriverThread = new Thread(_RemoveDeviceDriverThreadFunction);

            _RemoveDeviceDriverThread.Name = "_RemoveDeviceDriverThread (" + this.IPAddress + ")";
            _RemoveDeviceDriverThread.Priority = ThreadPriority.Normal;

            _RemoveDeviceDriverThread.Start();

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "RemoveDeviceDriver");            
            return true;
        }

        /// <summary>
        /// Reinstall calls the remove and install thread functions directly, so unlike
        /// RemoveDeviceDriver it does not clear _bUpdateDriverSilent first; the install step sets
        /// it again either way.
        /// </summary>
        public bool ReinstallDeviceDriver()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "ReinstallDeviceDriver");

            if (this.MacAddress == null || this.HardwareID == null) 
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress or HardwareID is null", "EDDevice", "ReinstallDeviceDriver");
                return false;
            }

            if (this.MacAddress.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress length is zero.", "EDDevice", "ReinstallDeviceDriver");
                return false;
            }

            if (this.HardwareID.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " HardwareID length is zero.", "EDDevice", "ReinstallDeviceDriver");
                return false;
            }

            if (this.NoOfPorts == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " NoOfPorts is zero.", "EDDevice", "ReinstallDeviceDriver");
                return false;
            }

            _ReinstallDeviceDriverThread = new Thread(_ReinstallDeviceDriverThreadFunction);

            _ReinstallDeviceDriverThread.Name = "_ReinstallDeviceDriverThread (" + this.IPAddress + ")";
            _ReinstallDeviceDriverThread.Priority = ThreadPriority.Normal;

            _ReinstallDeviceDriverThread.Start();

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "ReinstallDeviceDriver");
            return true;
        }

        /// <summary>
        /// After the enable call, the same thread waits 2 s and runs detection. The new driver
        /// state reaches listeners through that detection.
        /// </summary>
        public bool EnableDeviceDriver()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "EnableDeviceDriver");

            if (this.MacAddress == null || this.HardwareID == null) 
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress or HardwareID is null", "EDDevice", "EnableDeviceDriver");
                return false;
            }

            if (this.MacAddress.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " MacAddress length is zero.", "EDDevice", "EnableDeviceDriver");
                return false;
            }

            if (this.HardwareID.Length == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " HardwareID length is zero.", "EDDevice", "EnableDeviceDriver");
                return false;
            }

            if (this.NoOfPorts == 0)
            {
                TraceLogger.LogError("Out -" + this.IPAddress + " NoOfPorts is zero.", "EDDevice", "EnableDeviceDriver");
                return false;
            }

            _EnableDeviceDriverThread = new Thread(_EnableDeviceDriverThreadFunction);

            _EnableDeviceDriverThread.Name = "_EnableDeviceDriverThread (" + this.IPAddress + ")";
            _EnableDeviceDriverThread.Priority = ThreadPriority.Normal;

            _EnableDeviceDriverThread.Start();

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "EnableDeviceDriver");
            return true;
        }

        public bool Reboot()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "Reboot");

            // A failed request triggers a blocking online check. A successful one schedules a
            // re-check 5 s later, since the device drops off during reboot.
            if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, "GET /restart.cgi?restart=1 HTTP/1.1\r\n", true))
            {   
                // A failed request runs a blocking forced online check on the caller's thread
                // before returning false. Rename and ChangeIP handle a failed request the same
                // way.
                this.CheckDeviceOnline();
                TraceLogger.LogError("Out (error) -" + this.IPAddress, "EDDevice", "Reboot");
                return false;
            }

            // Returns before the device is back. The delayed search thread runs the forced online
            // check once the device answers UPnP, and then starts the periodic timer if it is not
            // yet running.
            this.CheckDeviceOnlineAsyncWithDelay(5);

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "Reboot");

            return true;
        }

        /// <summary>
        /// A failed request still schedules the delayed search, just as a successful one does,
        /// instead of the blocking check Reboot uses.
        /// </summary>
        public bool RestoreFactory()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "RestoreFactory");

            string strCGI = "GET /defaults.cgi?default=1&Admin=1 HTTP/1.1\r\n";
            if (this.FirmwareVersion != "")
            {
                // A firmware string that does not parse as a number throws inside this try and is
                // ignored, leaving the request as set above.
                try
                {
                    // Both firmware branches send the same request.
                    if (double.Parse(this.FirmwareVersion) < 3)
                    {
                        strCGI = "GET /defaults.cgi?default=1&Admin=1 HTTP/1.1\r\n";
                    }
                }
                catch (Exception)
                {
                }
            }

            if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, strCGI, true))
            {
                this.CheckDeviceOnlineAsyncWithDelay(5);
                TraceLogger.LogError("Out (error) -" + this.IPAddress, "EDDevice", "RestoreFactory");
                return false;
            }

            this.CheckDeviceOnlineAsyncWithDelay(5);
            
            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "RestoreFactory");
            return true;
        }

        /// <summary>
        /// Called at the start of every detection run. A nested DetectDeviceDriverSync runs before
        /// that outer run sets DetectingDriver, so it is not refused and performs a full detection
        /// of its own.
        /// </summary>
        public void CleanUpPhantomDriver()
        {
            bool bPending = false;
            using (EDDriverUtil du = new EDDriverUtil())
            {
                bPending = du.CleanUpPhantomDriver(this.HardwareID);
            }

            // A cleanup that leaves work pending is followed by a synchronous detection to refresh
            // the port list.
            if (bPending)
            {
                this.DetectDeviceDriverSync();
            }
        }

        public bool Rename(string Name)
        {
            if (Name == null)
            {
                return false;
            }

            TraceLogger.LogVerbose("In -" + this.IPAddress + " New Name: " + Name, "EDDevice", "Rename");

            // The name is URL-encoded because it goes into a query string. Spaces and '&' would
            // otherwise break the request.
            string encodedName = HttpUtility.UrlEncode(Name);

            // For example, "Lab & Test" is sent as "Lab+%26+Test", since UrlEncode turns spaces
            // into '+' and '&' into "%26".
            if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, "GET /dev.cgi?devname=" + encodedName + " HTTP/1.1\r\n"))
            {
                this.CheckDeviceOnline();
                TraceLogger.LogError("Out (error) -" + this.IPAddress, "EDDevice", "Rename");
                return false;
            }
            // Success starts an async reload, which reads the new name back from the device's
            // description.
            this._RetrieveDeviceInfo();

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "Rename");
            return true;
        }

        public bool ChangeIP(bool UseDHCP, string StaticIP, string Mask, string GateWay)
        {
            // Each address is only checked to have four dot-separated parts. The parts are passed
            // through to the device unvalidated.
            string[] SIP = StaticIP.Split('.');
            string[] MIP = Mask.Split('.');
            string[] GIP = GateWay.Split('.');
            string strCGI;

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "ChangeIP");

            TraceLogger.LogVerbose("New Settings - UseDHCP:" + UseDHCP.ToString() + " StaticIP:" + StaticIP + " Mask:" + Mask + " Gateway:" + GateWay, "EDDevice", "ChangeIP");

            if (SIP.Length != 4)
            {
                TraceLogger.LogError("Wrong StaticIP format. (" + StaticIP + ")", "EDDevice", "ChangeIP");
                return false;
            }

            if (MIP.Length != 4)
            {
                TraceLogger.LogError("Wrong network mask format. (" + Mask + ")", "EDDevice", "ChangeIP");
                return false;
            }

            if (GIP.Length != 4)
            {
                TraceLogger.LogError("Wrong network gateway format. (" + GateWay + ")", "EDDevice", "ChangeIP");
                return false;
            }

            strCGI = "GET /network.cgi?usedhcp=" + (UseDHCP == true ? "1" : "0") + "&sip1=" + SIP[0] + "&sip2=" + SIP[1] + "&sip3=" + SIP[2] + "&sip4=" + SIP[3] + "&mip1=" + MIP[0] + "&mip2=" + MIP[1] + "&mip3=" + MIP[2] + "&mip4=" + MIP[3] + "&gip1=" + GIP[0] + "&gip2=" + GIP[1] + "&gip3=" + GIP[2] + "&gip4=" + GIP[3] + " HTTP/1.1\r\n";

            if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, strCGI))
            {
                this.CheckDeviceOnline();
                TraceLogger.LogError("Out (error) -" + this.IPAddress, "EDDevice", "ChangeIP");
                return false;
            }
            // IPAddress, IsDHCP and StaticIPAddress are left unchanged here. Only host routes and
            // ARP entries are adjusted on this side.
            EDDeviceUtil _du = new EDDeviceUtil();

            // When switching to a static IP, a stale ARP entry for the new address is removed, any
            // host route for the old static address is dropped, and a route to the new address is
            // added.
            if (UseDHCP == false)
            {
                EDDeviceUtil.RemoveIPAddressFromARP(StaticIP);

                if (this.IsDHCP == false)
                {
                    _du.CallRemoveRoute(this.IPAddress);
                }
                _du.AddRoute(StaticIP);
            }
            else
            {
                // When leaving a static setup for DHCP, the old address's ARP entry and route are
                // removed. Coming from DHCP, there is nothing to undo.
                if (this.IsDHCP == false)
                {
                    EDDeviceUtil.RemoveIPAddressFromARP(this.IPAddress);
                    _du.CallRemoveRoute(this.IPAddress);
                }
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "ChangeIP");
            return true;
        }

        /// <summary>
        /// For example, going from (Online, Install) to (Online, Problem) raises one event with the
        /// new pair, while passing the current pair again raises nothing.
        /// </summary>
        public void SetState(DeviceStateType State, DeviceDrverStateType DeviceDriverState)
        {
            bool bStateChanged = false;

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "SetState");

            if ((this.DeviceState != State) || (this.DriverState != DeviceDriverState))
            {
                TraceLogger.LogInfo("Old DeviceState -" + this.DeviceState.ToString() + " New DeviceState -" + State.ToString(), "EDDevice", "SetState");
                TraceLogger.LogInfo("Old DriverState -" + this.DriverState.ToString() + " New DriverState -" + DeviceDriverState.ToString(), "EDDevice", "SetState");

                bStateChanged = true;
            }
            
            this.DriverState = DeviceDriverState;
            // This writes the backing field, not the property, so the ARP clean-up and LastSeen
            // update in the DeviceState setter are skipped.
            this._DeviceState = State;
            
            if (bStateChanged)
            {
                if (this.OnDeviceStateChange != null)
                {
                    this.OnDeviceStateChange(this, State, DeviceDriverState);
                }
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "SetState");
        }

        /// <summary>
        /// Raises the event with the current state even when nothing changed, for callers that need
        /// listeners to redraw.
        /// </summary>
        public void SetOnDeviceStateChangeEvent()
        {
            if (this.OnDeviceStateChange != null)
            {
                this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
            }
        }

        /// <summary>
        /// For example, DeleteConfigBlock true sends "GET /upg.cgi?upg=2". The method returns true
        /// when the first request succeeded and either the device stopped answering ping or the
        /// repeat request succeeded. It does not confirm that the device entered upgrade mode.
        /// </summary>
        public bool SetUpgradeMode(bool DeleteConfigBlock)
        {
            // upg=2 asks the device to delete its configuration block; upg=1 keeps it.
            int nDeleteConfigBlock = DeleteConfigBlock ? 2 : 1;

            TraceLogger.LogVerbose("In -" + this.IPAddress + " (DeleteConfigBlock = " + DeleteConfigBlock.ToString() + ")", "EDDevice", "SetUpgradeMode");

            if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)this.WebPort, "GET /upg.cgi?upg=" + nDeleteConfigBlock.ToString() + " HTTP/1.1\r\n"))
            {
                return false;
            }

            // After 3 s the device should have left normal mode. If it still answers a ping, the
            // request is sent again with the extra flag set.
            Thread.Sleep(3000);

            if (this._EDDeviceUtil.Ping(this.IPAddress, this.MacAddress, 2, 1000))
            {
                if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)this.WebPort, "GET /upg.cgi?upg=" + nDeleteConfigBlock.ToString() + " HTTP/1.1\r\n", true))
                {
                    return false;
                }
            }

            // Icon retrieval is re-armed so the icon is fetched again after the upgrade.
            _bRetrieveDeviceIcon = true;
            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "SetUpgradeMode");
            return true;
        }

        /// <summary>
        /// For port 5000 with broadcast, the request carries
        /// lport=5000&amp;rport=5000&amp;broadcast=1. After a successful CGI, the wait below has no
        /// timeout, so the receive call's own limit bounds this method. bResult is written on the
        /// listener thread and read only after that thread has set _evt.
        /// </summary>
        public bool TestConnectivity(int port, bool broadcast)
        {
            if (this.CheckConnectivityEnabled == false)
            {
                TraceLogger.LogUpgrade("Frimware " + this.FirmwareVersion + " not support connectivity check. Skipping connectivity test");
                return true;
            }

            bool bResult = false;

            ManualResetEvent _evt = new ManualResetEvent(false);
            ManualResetEvent _evtReady = new ManualResetEvent(false);
            
            // The listener thread signals ready before it starts receiving. Only then is the test
            // CGI sent, so the device's UDP reply is less likely to arrive before anyone listens.
            Thread tTestConnectivity = new Thread(() =>
                {
                    _evtReady.Set ();

                    if (broadcast)
                    {
                        bResult = _EDDeviceUtil.ReceiveBroadcastUDP (IPAddress, port, MacAddress);
                    }
                    else
                    {
                        bResult = _EDDeviceUtil.ReceiveUnicastUDP (IPAddress, port, MacAddress);
                    }
                    _evt.Set ();

                    return;
                });

            tTestConnectivity.Start ();

            _evtReady.WaitOne ();

            EDDeviceUtil.CgiReturnCode cgiResult = _EDDeviceUtil.SendCgiToDeviceWithReturnCode(this.IPAddress, (int)this.WebPort, "GET /upg.cgi?test=1&lport=" + port.ToString () + "&rport=" + port.ToString () + "&broadcast=" + (broadcast ? "1" : "0") + " HTTP/1.1\r\n\r\n");

            // If the CGI fails, this returns without waiting for the listener thread; that thread
            // finishes on its own timeout.
            if (cgiResult != EDDeviceUtil.CgiReturnCode.Success)
            {
                return false;
            }

            _evt.WaitOne ();

            return bResult;
        }

        /// <summary>
        /// Same handshake as the overload above, except that the listener both sends and receives
        /// and the request has no broadcast field.
        /// </summary>
        public bool TestConnectivity(int port)
        {
            if (this.CheckConnectivityEnabled == false)
            {
                TraceLogger.LogUpgrade("Frimware " + this.FirmwareVersion + " not support connectivity check. Skipping connectivity test");
                return true;
            }

            bool bResult = false;

            ManualResetEvent _evt = new ManualResetEvent(false);
            ManualResetEvent _evtReady = new ManualResetEvent(false);
            
            Thread tTestConnectivity = new Thread(() =>
            {
                _evtReady.Set();
                bResult = _EDDeviceUtil.SendAndReceiveUnicastUDP(IPAddress, port, MacAddress);
                _evt.Set();

                return;
            });

            tTestConnectivity.Start ();

            _evtReady.WaitOne ();

            EDDeviceUtil.CgiReturnCode cgiResult = _EDDeviceUtil.SendCgiToDeviceWithReturnCode(this.IPAddress, (int)this.WebPort, "GET /upg.cgi?test=1&lport=" + port.ToString () + "&rport=" + port.ToString () + " HTTP/1.1\r\n\r\n");

            if (cgiResult != EDDeviceUtil.CgiReturnCode.Success)
            {
                return false;
            }

            _evt.WaitOne ();

            return bResult;
        }

        public EDDeviceUtil.CgiReturnCode SetUpgradeModeReturnCode(bool DeleteConfigBlock)
        {
            int nDeleteConfigBlock = DeleteConfigBlock ? 2 : 1;
            TraceLogger.LogVerbose("In -" + this.IPAddress + " (DeleteConfigBlock = " + DeleteConfigBlock.ToString() + ")", "EDDevice", "SetUpgradeMode");

            EDDeviceUtil.CgiReturnCode result = EDDeviceUtil.CgiReturnCode.Failed;

            // A new event and monitor are created on each call, and the handler closes over them.
            // MACs are compared in upper case, so "aa:bb:cc:dd:ee:ff" from the monitor matches
            // "AA:BB:CC:DD:EE:FF".
            ManualResetEvent _evtDeviceFound = new ManualResetEvent(false);

            MonitorStuckInUpgrade stuckInUpgradeMonitor = new MonitorStuckInUpgrade();

            // The device counts as in upgrade mode once the monitor reports a MAC equal to this
            // device's, compared without regard to case.
            stuckInUpgradeMonitor.OnDeviceFound += (Mac, DeviceModel, DeviceType) =>
            {
                if (Mac.ToUpper() == this.MacAddress.ToUpper())
                {
                    _evtDeviceFound.Set();
                }
            };

            _evtDeviceFound.Reset();
            // Unlike SetUpgradeMode, this request ends with a blank line.
            result = this._EDDeviceUtil.SendCgiToDeviceWithReturnCode(this.IPAddress, (int)this.WebPort, "GET /upg.cgi?upg=" + nDeleteConfigBlock.ToString() + " HTTP/1.1\r\n\r\n");

            if (result != EDDeviceUtil.CgiReturnCode.Success)
            {
                // An Error code may mean the device rebooted before it answered. If it appears in
                // upgrade mode within 5 s, the Error code is returned unchanged.
                if (result == EDDeviceUtil.CgiReturnCode.Error)
                {
                    stuckInUpgradeMonitor.Start();
                    if (_evtDeviceFound.WaitOne (5000) == true)
                    {
                        stuckInUpgradeMonitor.Stop();
                        return result;
                    }

                    // An Error result with no sighting within 5 s falls through to the general
                    // wait below, the same path a Success result takes.
                    _evtDeviceFound.Reset();
                }
                else
                {
                    TraceLogger.LogError("Out (error) -" + this.IPAddress, "EDDevice", "SetUpgradeMode");
                    // Any failure code other than Error returns at once, before the monitor is
                    // started.
                    return result;
                }
            }


            stuckInUpgradeMonitor.Start();

            // If the device did not show up in 5 s and still pings, the request is repeated once.
            // The device then gets 10 s to appear.
            if (_evtDeviceFound.WaitOne (5000) == false)
            {
                _evtDeviceFound.Reset();
                // Only a device that still pings after 5 s gets the repeat request. A device that
                // no longer answers falls through, and Success is returned.
                if (this._EDDeviceUtil.Ping(this.IPAddress, this.MacAddress, 2, 1000))
                {
                    result = this._EDDeviceUtil.SendCgiToDeviceWithReturnCode(this.IPAddress, (int)this.WebPort, "GET /upg.cgi?upg=" + nDeleteConfigBlock.ToString() + " HTTP/1.1\r\n\r\n");
                    if (result != EDDeviceUtil.CgiReturnCode.Success)
                    {
                        if (result == EDDeviceUtil.CgiReturnCode.Error)
                        {
                            stuckInUpgradeMonitor.Start();
                            if (_evtDeviceFound.WaitOne (10000) == true)
                            {
                                stuckInUpgradeMonitor.Stop();
                                return result;
                            }
                        }
                        else
                        {
                            stuckInUpgradeMonitor.Stop();
                            return result;
                        }
                    }
                }
            }

            // Reaching here returns Success even if the device was never seen in upgrade mode. The
            // monitor is stopped on every return once started, so its listeners do not outlive
            // the call.
            stuckInUpgradeMonitor.Stop();
            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "SetUpgradeMode");
            return EDDeviceUtil.CgiReturnCode.Success;
        }

        /// <summary>
        /// Costs one info request with a 3 s limit. When no connection is open, it adds one port
        /// request per slot from index 1, and each of those may also run CheckDeviceOnline(false).
        /// </summary>
        public bool IsAnyPortConnected()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "IsPortConnected");
            LineInfoXMLContent r = _EDDeviceUtil.RetrieveLineInfoXmlContent(this.IPAddress, MacAddress, (int)WebPort, 3000);

            if (r == null)
            {
                CheckDeviceOnlineAsync();
                return false;
            }
            else
            {
                // Any open connection on the device answers at once, without querying each port.
                if (r.NoOfCurrentConnections != 0)
                {
                    return true;
                }
            }

            // The loop starts at index 1, so the entry at index 0 is never queried.
            for (int i = 1; i < this.Ports.Count; i++)
            {
                EDPort p = this.Ports[i];
                
                if (this._RetrievePortInfoFunction(i, ref p))
                {
                    if (p.PortState == true)
                    {
                        TraceLogger.LogVerbose("Out - One of the prot is connected" + this.IPAddress, "EDDevice", "IsPortConnected");
                        return true;
                    }
                }
            }

            TraceLogger.LogVerbose("Out - All port are not connected" + this.IPAddress, "EDDevice", "IsPortConnected");
            return false;
        }

        /// <summary>
        /// Writes device, network, serial port, protocol, IO line and security settings to an XML
        /// file that ImportSettings reads back. It returns false if any step throws, which can
        /// leave a partly written file behind.
        /// </summary>
        public bool ExportSettings(string strFileName)
        {
            bool r = true;

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "ExportSettings");

            XmlTextWriter xmlWriter = null;
            try
            {
                // This starts a background reload and does not wait for it, so the properties
                // written below are the values held before the call.
                this.LoadDeviceInfo();
                // A null result, such as a device unreachable within 3 s, makes the protocol
                // section below throw, and the export ends with false.
                DeviceInfoXMLContent DevInfo = this._EDDeviceUtil.RetrieveDeviceInfoXmlContent(this.IPAddress, this.MacAddress, (int)this.WebPort, 3000);

                // The file receives the admin and user credentials exactly as read from the
                // device.
                xmlWriter = new XmlTextWriter(strFileName, null);

                // With the null encoding above, XmlTextWriter writes UTF-8, and the XML
                // declaration has no encoding attribute.
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteComment("Gallezo Ethernet to IO configuration file.");
                xmlWriter.WriteStartElement("EDSettings");

                xmlWriter.WriteStartElement("DeviceSettings");
                xmlWriter.WriteComment("General Device Settings.");
                xmlWriter.WriteStartElement("Model");
                xmlWriter.WriteString(this.ModelNumber);
                xmlWriter.WriteEndElement();// - Model
                xmlWriter.WriteStartElement("ModelVariant");
                xmlWriter.WriteString(this.ModelVariant);
                xmlWriter.WriteEndElement();// - ModelVariant
                xmlWriter.WriteStartElement("ModelName");
                xmlWriter.WriteString(this.Model);
                xmlWriter.WriteEndElement();// - ModelName
                xmlWriter.WriteStartElement("Name");
                xmlWriter.WriteString(this.DeviceName);
                xmlWriter.WriteEndElement();// - Name
                xmlWriter.WriteStartElement("NoOfPort");
                xmlWriter.WriteString(this.NoOfPorts.ToString());
                xmlWriter.WriteEndElement();// - NoOfPort
                xmlWriter.WriteStartElement("FirmwareVer");
                xmlWriter.WriteString(this.FirmwareVersion);
                xmlWriter.WriteEndElement();// - FirmwareVer
                xmlWriter.WriteEndElement();// - DeviceSettings

                xmlWriter.WriteStartElement("NetworkSettings");
                xmlWriter.WriteComment("Network Configuration Settings.");
                xmlWriter.WriteStartElement("MacAddress");
                xmlWriter.WriteString(this.MacAddress);
                xmlWriter.WriteEndElement();// - MacAddress
                xmlWriter.WriteStartElement("UseDhcp");
                // UseDhcp is written as 0 or 1. Import also accepts "False" for static addressing.
                xmlWriter.WriteString(this.IsDHCP == false ? "0" : "1");
                xmlWriter.WriteEndElement();// - UseDhcp
                xmlWriter.WriteStartElement("NetworkAddress");
                xmlWriter.WriteString(this.IPAddress.ToString());
                xmlWriter.WriteEndElement();// - NetworkAddress
                xmlWriter.WriteStartElement("NetworkMask");
                xmlWriter.WriteString(this.NetworkMask);
                xmlWriter.WriteEndElement();// - NetworkMask
                xmlWriter.WriteStartElement("GatewayAddress");
                xmlWriter.WriteString(this.GatewayAddress);
                xmlWriter.WriteEndElement();// - GatewayAddress
                xmlWriter.WriteStartElement("WebPort");
                xmlWriter.WriteString(this.WebPort.ToString());
                xmlWriter.WriteEndElement();// - WebPort
                xmlWriter.WriteStartElement("ConfigPort");
                xmlWriter.WriteString(this.ConfigPort.ToString());
                xmlWriter.WriteEndElement();// - ConfigPort
                xmlWriter.WriteEndElement();// - Network Settings


                // Export runs only with two or more slots. Elements are named Port2…PortN, and
                // element Port{i} comes from Ports[i - 1].
                if (this.NoOfPorts > 1)
                {
                    xmlWriter.WriteStartElement("Ports");
                    xmlWriter.WriteComment("Serial Port Settings.");
                    for (int i = 2; i <= this.NoOfPorts; i++)
                    {
                        // For NoOfPorts 3, Port2 comes from Ports[1] and Port3 from Ports[2], the
                        // IO slot, which gets the fixed IO defaults; Ports[0] is never written. A
                        // slot whose retrieval fails is left out of the file.
                        EDPort p = this.Ports[i - 1];

                        if (this._RetrievePortInfoFunction(i - 1, ref p))
                        {
                            xmlWriter.WriteStartElement("Port" + i.ToString());
                            xmlWriter.WriteStartElement("PortType");
                            xmlWriter.WriteString(p.PortType.ToString());
                            xmlWriter.WriteEndElement();// - PortType
                            xmlWriter.WriteStartElement("BaudRate");
                            xmlWriter.WriteString(p.BaudRate.ToString());
                            xmlWriter.WriteEndElement();// - BaudRate
                            xmlWriter.WriteStartElement("DataBits");
                            xmlWriter.WriteString(p.DataBits.ToString());
                            xmlWriter.WriteEndElement();// - DataBits
                            xmlWriter.WriteStartElement("Parity");
                            xmlWriter.WriteString(((int)p.Parity).ToString());
                            xmlWriter.WriteEndElement();// - Parity
                            xmlWriter.WriteStartElement("StopBits");
                            xmlWriter.WriteString(((int)p.StopBits).ToString());
                            xmlWriter.WriteEndElement();// - StopBits
                            xmlWriter.WriteStartElement("FlowControl");
                            xmlWriter.WriteString(((int)p.FlowControl).ToString());
                            xmlWriter.WriteEndElement();// - FlowControl
                            xmlWriter.WriteStartElement("DuplexMode");
                            xmlWriter.WriteString(((int)p.DuplexMode).ToString());
                            xmlWriter.WriteEndElement();// - DuplexMode
                            xmlWriter.WriteStartElement("NetworkProtocol");
                            xmlWriter.WriteString(((int)p.NetworkProtocol).ToString());
                            xmlWriter.WriteEndElement();// - NetworkProtocol
                            xmlWriter.WriteStartElement("NetworkPort");
                            xmlWriter.WriteString(p.NetworkPortNumber.ToString());
                            xmlWriter.WriteEndElement();// - NetworkPort
                            xmlWriter.WriteStartElement("ConnectionIdleTimeout");
                            xmlWriter.WriteString(p.ConnectionIdleTimeout.ToString());
                            xmlWriter.WriteEndElement();// - ConnectionIdleTimeout
                            xmlWriter.WriteStartElement("TxInterval");
                            xmlWriter.WriteString(p.TxInterval.ToString());
                            xmlWriter.WriteEndElement();// - TxInterval
                            xmlWriter.WriteStartElement("PortMode");
                            // Anything other than RS232, the combo type included, is written as 1.
                            xmlWriter.WriteString(p.PortMode == SerialPortType.RS232 ? "0" : "1");
                            xmlWriter.WriteEndElement();// - PortMode
                            xmlWriter.WriteStartElement("Override");
                            xmlWriter.WriteString(p.Override ? "1" : "0");
                            xmlWriter.WriteEndElement();// - Override
                            xmlWriter.WriteStartElement("TunnelEnabled");
                            // Both TunnelEnabled and TunnelMode use the same mapping: any "on"
                            // variant writes 1, and the two "off" variants write 0.
                            switch (p.TunnelMode)
                            {
                                case TunnellingMode.TunnellingModeOff:
                                case TunnellingMode.TunnellingModeSlaveOff:
                                    xmlWriter.WriteString("0");
                                    break;
                                case TunnellingMode.TunnellingModeOn:
                                case TunnellingMode.TunnellingModeOnDisconnected:
                                case TunnellingMode.TunnellingModeSlaveOn:
                                    xmlWriter.WriteString("1");
                                    break;
                            }
                            xmlWriter.WriteEndElement();// - TunnelEnabled
                            xmlWriter.WriteStartElement("TunnelMode");
                            switch (p.TunnelMode)
                            {
                                case TunnellingMode.TunnellingModeOn:
                                case TunnellingMode.TunnellingModeSlaveOn:
                                case TunnellingMode.TunnellingModeOnDisconnected:
                                    xmlWriter.WriteString("1");
                                    break;
                                case TunnellingMode.TunnellingModeOff:
                                case TunnellingMode.TunnellingModeSlaveOff:
                                    xmlWriter.WriteString("0");
                                    break;
                            }
                            xmlWriter.WriteEndElement();// - TunnelMode
                            xmlWriter.WriteStartElement("TunnelDeviceIP");
                            xmlWriter.WriteString(p.TunnelDeviceIP.ToString());
                            xmlWriter.WriteEndElement();// - TunnelDeviceIP
                            xmlWriter.WriteStartElement("TunnelDevicePort");
                            xmlWriter.WriteString(p.TunnelDevicePort.ToString());
                            xmlWriter.WriteEndElement();// - TunnelDevicePort
                            xmlWriter.WriteEndElement();// - Port - PortNumber
                        }
                    }
                    xmlWriter.WriteEndElement();// - Ports
                }

                xmlWriter.WriteStartElement("ProtocolSettings");
                xmlWriter.WriteComment("Protocol Details Settings.");

                xmlWriter.WriteStartElement("DCON");
                xmlWriter.WriteComment("DCON Protocol Details Settings.");
                xmlWriter.WriteStartElement("DCONAddress");
                // These values are written as ToString gives them. Import reads them back as plain
                // strings and places them in the protocol request.
                xmlWriter.WriteString(DevInfo.DconAddress.ToString ());
                xmlWriter.WriteEndElement();// - DCONAddress
                xmlWriter.WriteStartElement("DCONTcpPort");
                xmlWriter.WriteString(DevInfo.DconTcpPort.ToString());
                xmlWriter.WriteEndElement();// - DCONTcpPort
                xmlWriter.WriteStartElement("DCONMaxConn");
                xmlWriter.WriteString(DevInfo.DconMaxConn.ToString());
                xmlWriter.WriteEndElement();// - DCONMaxConn
                xmlWriter.WriteStartElement("DCONMaxConnPerDev");
                xmlWriter.WriteString(DevInfo.DconMaxConnPerDev.ToString());
                xmlWriter.WriteEndElement();// - DCONMaxConnPerDev
                xmlWriter.WriteStartElement("DCONIdleTimeout");
                xmlWriter.WriteString(DevInfo.DconIdleTimeout.ToString());
                xmlWriter.WriteEndElement();// - DCONIdleTimeout
                xmlWriter.WriteStartElement("DCONCounterUpdateDirection");
                xmlWriter.WriteString(DevInfo.DconCounterUpdateDirection.ToString());
                xmlWriter.WriteEndElement();// - DCONCounterUpdateDirection
                xmlWriter.WriteStartElement("DCONInputActiveState");
                xmlWriter.WriteString(DevInfo.DconInputActiveState.ToString());
                xmlWriter.WriteEndElement();// - DCONInputActiveState
                xmlWriter.WriteStartElement("DCONOutputActiveState");
                xmlWriter.WriteString(DevInfo.DconOutputActiveState.ToString());
                xmlWriter.WriteEndElement();// - DCONOutputActiveState
                xmlWriter.WriteStartElement("DCONChecksum");
                xmlWriter.WriteString(DevInfo.DconChecksum.ToString());
                xmlWriter.WriteEndElement();// - DCONChecksum
                xmlWriter.WriteStartElement("DCONGatewayBaudRate");
                xmlWriter.WriteString(DevInfo.DconGatewayBaudRate.ToString());
                xmlWriter.WriteEndElement();// - DCONGatewayBaudRate
                xmlWriter.WriteStartElement("DCONGatewayTimeout");
                xmlWriter.WriteString(DevInfo.DconGatewayTimeout.ToString());
                xmlWriter.WriteEndElement();// - DCONGatewayTimeout
                xmlWriter.WriteEndElement();// - DCON
                xmlWriter.WriteEndElement();// - ProtocolSettings

                xmlWriter.WriteStartElement("IOLines");
                xmlWriter.WriteComment("IO Lines Settings.");

                // Import splits each of the three value lists on commas and requires NoOfIOLines
                // entries, so for a round trip these strings have to hold comma-separated values.
                xmlWriter.WriteStartElement("IOLinesPowerOnValues");
                xmlWriter.WriteString(DevInfo.IOLinesPowerOnValues.ToString());
                xmlWriter.WriteEndElement();// - IOLinesPowerOnValues

                xmlWriter.WriteStartElement("IOLinesSafeValues");
                xmlWriter.WriteString(DevInfo.IOLinesSafeValues.ToString());
                xmlWriter.WriteEndElement();// - IOLinesSafeValues

                xmlWriter.WriteStartElement("IOLinesEStopValues");
                xmlWriter.WriteString(DevInfo.IOLinesEStopValues.ToString());
                xmlWriter.WriteEndElement();// - IOLinesEStopValues

                xmlWriter.WriteStartElement("IOLinesEStopLine");
                xmlWriter.WriteString(DevInfo.IOLinesEStopLine.ToString());
                xmlWriter.WriteEndElement();// - IOLinesEStopLine
                xmlWriter.WriteStartElement("IOLinesEStopLineEdgeDirection");
                xmlWriter.WriteString(DevInfo.IOLinesEStopLineEdgeDirection.ToString());
                xmlWriter.WriteEndElement();// - IOLinesEStopLineEdgeDirection

                xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecuritySettings");
                xmlWriter.WriteComment("Security Configuration Settings.");

                xmlWriter.WriteStartElement("SecurityAdminUserName");
                xmlWriter.WriteString(DevInfo.SecurityAdminUserName.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminUserName

                xmlWriter.WriteStartElement("SecurityAdminPassword");
                xmlWriter.WriteString(DevInfo.SecurityAdminPassword.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminPassword

                xmlWriter.WriteStartElement("SecurityAdminMacEnabled");
                xmlWriter.WriteString(DevInfo.SecurityAdminMacEnabled.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminMacEnabled

                xmlWriter.WriteStartElement("SecurityAdminMac1");
                xmlWriter.WriteString(DevInfo.SecurityAdminMac1.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminMac1

                xmlWriter.WriteStartElement("SecurityAdminMac2");
                xmlWriter.WriteString(DevInfo.SecurityAdminMac2.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminMac2

                xmlWriter.WriteStartElement("SecurityAdminMac3");
                xmlWriter.WriteString(DevInfo.SecurityAdminMac3.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminMac3

                xmlWriter.WriteStartElement("SecurityAdminMac4");
                xmlWriter.WriteString(DevInfo.SecurityAdminMac4.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminMac4

                xmlWriter.WriteStartElement("SecurityAdminMac5");
                xmlWriter.WriteString(DevInfo.SecurityAdminMac5.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminMac5

                xmlWriter.WriteStartElement("SecurityAdminMac6");
                xmlWriter.WriteString(DevInfo.SecurityAdminMac6.ToString());
                xmlWriter.WriteEndElement();// - SecurityAdminMac6

                xmlWriter.WriteStartElement("SecurityUserName");
                xmlWriter.WriteString(DevInfo.SecurityUserName.ToString());
                xmlWriter.WriteEndElement();// - SecurityUserName
                xmlWriter.WriteStartElement("SecurityPassword");
                xmlWriter.WriteString(DevInfo.SecurityPassword.ToString());
                xmlWriter.WriteEndElement();// - SecurityPassword
                xmlWriter.WriteStartElement("SecurityMacListEnabled");
                xmlWriter.WriteString(DevInfo.SecurityMacListEnabled.ToString());
                xmlWriter.WriteEndElement();// - SecurityMacListEnabled
                xmlWriter.WriteStartElement("SecurityChallenge");
                xmlWriter.WriteString(DevInfo.SecurityChallenge.ToString());
                xmlWriter.WriteEndElement();// - SecurityChallenge
                xmlWriter.WriteStartElement("SecurityReset");
                xmlWriter.WriteString(DevInfo.SecurityReset.ToString());
                xmlWriter.WriteEndElement();// - SecurityReset

                // SecurityMac0 to SecurityMac31 make 32 entries, the same count the import loop
                // requires.
                xmlWriter.WriteStartElement("SecurityMac0");
                    xmlWriter.WriteString(DevInfo.SecurityMac0.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac1");
                    xmlWriter.WriteString(DevInfo.SecurityMac1.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac2");
                    xmlWriter.WriteString(DevInfo.SecurityMac2.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac3");
                    xmlWriter.WriteString(DevInfo.SecurityMac3.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac4");
                    xmlWriter.WriteString(DevInfo.SecurityMac4.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac5");
                    xmlWriter.WriteString(DevInfo.SecurityMac5.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac6");
                    xmlWriter.WriteString(DevInfo.SecurityMac6.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac7");
                    xmlWriter.WriteString(DevInfo.SecurityMac7.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac8");
                    xmlWriter.WriteString(DevInfo.SecurityMac8.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac9");
                    xmlWriter.WriteString(DevInfo.SecurityMac9.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac10");
                    xmlWriter.WriteString(DevInfo.SecurityMac10.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac11");
                    xmlWriter.WriteString(DevInfo.SecurityMac11.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac12");
                    xmlWriter.WriteString(DevInfo.SecurityMac12.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac13");
                    xmlWriter.WriteString(DevInfo.SecurityMac13.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac14");
                    xmlWriter.WriteString(DevInfo.SecurityMac14.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac15");
                    xmlWriter.WriteString(DevInfo.SecurityMac15.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac16");
                    xmlWriter.WriteString(DevInfo.SecurityMac16.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac17");
                    xmlWriter.WriteString(DevInfo.SecurityMac17.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac18");
                    xmlWriter.WriteString(DevInfo.SecurityMac18.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac19");
                    xmlWriter.WriteString(DevInfo.SecurityMac19.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac20");
                    xmlWriter.WriteString(DevInfo.SecurityMac20.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac21");
                    xmlWriter.WriteString(DevInfo.SecurityMac21.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac22");
                    xmlWriter.WriteString(DevInfo.SecurityMac22.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac23");
                    xmlWriter.WriteString(DevInfo.SecurityMac23.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac24");
                    xmlWriter.WriteString(DevInfo.SecurityMac24.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac25");
                    xmlWriter.WriteString(DevInfo.SecurityMac25.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac26");
                    xmlWriter.WriteString(DevInfo.SecurityMac26.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac27");
                    xmlWriter.WriteString(DevInfo.SecurityMac27.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac28");
                    xmlWriter.WriteString(DevInfo.SecurityMac28.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac29");
                    xmlWriter.WriteString(DevInfo.SecurityMac29.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac30");
                    xmlWriter.WriteString(DevInfo.SecurityMac30.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteStartElement("SecurityMac31");
                    xmlWriter.WriteString(DevInfo.SecurityMac31.ToString ());
                    xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();// - SecuritySettings

                xmlWriter.WriteEndElement();// - EDSettings

                xmlWriter.Close();

                TraceLogger.LogInfo("Settings are successfully exported to " + strFileName, "EDDevice", "ExportSettings");
            }
            catch (Exception e)
            {
                TraceLogger.LogError(e, "EDDevice", "ExportSettings");
                r = false;
            }
            finally
            {
                // A write that failed leaves the file open until it is closed here.
                if (xmlWriter != null)
                    xmlWriter.Close();
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "ExportSettings");
            return r;
        }

        /// <summary>
        /// Reads a file written by ExportSettings and checks that it matches this device's model
        /// and slot count. It then sends ports, name, IO lines, protocol and network settings, and
        /// reboots the device. Every node is read before the first send, so a missing node changes
        /// nothing on the device, but a failed send or a bad tunnel address found while sending
        /// leaves earlier settings applied.
        /// </summary>
        public bool ImportSettings(string strFileName, ref string strErrorMessage)
        {
            // Slot counter for the port loop below; it starts at 1 and stops when it reaches
            // NoOfPorts.
            int portNo = 1;
            bool r = true;
            string orgModelNumber;
            int orgNoOfPorts;

            string orgName = "";
            bool bUseDHCP = false;
            string strIPAddr = "";
            string strMask = "";
            string[] IPArray = null;
            string[] MaskArray = null;
            string[] GateWayArray = null;

            String strImpWebPort;
            String strImpConfigPort;

            // The arrays are sized from the current NoOfPorts before the file is read. The size
            // check against the file's NoOfPort below keeps the indexes in range.
            string[] strImpPortBaudRate = new string[NoOfPorts];
            string[] strImpPortDataBits = new string[NoOfPorts];
            string[] strImpPortParity = new string[NoOfPorts];
            string[] strImpPortStopBits = new string[NoOfPorts];
            string[] strImpPortFlowControl = new string[NoOfPorts];
            string[] strImpPortDuplexMode = new string[NoOfPorts];
            string[] strImpPortNetworkProtocol = new string[NoOfPorts];
            string[] strImpPortNetworkPort = new string[NoOfPorts];
            string[] strImpPortConnectionIdleTimeout = new string[NoOfPorts];
            string[] strImpPortTxInterval = new string[NoOfPorts];
            string[] strImpPortTunnelEnabled = new string[NoOfPorts];
            string[] strImpPortTunnelMode = new string[NoOfPorts];
            string[] strImpPortTunnelDeviceIP = new string[NoOfPorts];
            string[] strImpPortTunnelDevicePort = new string[NoOfPorts];
            string[] strImpPortPortMode = new string[NoOfPorts];
            string[] strImpPortOverRide = new string[NoOfPorts];
            string strImpDCONAddress = "";
            string strImpDCONTcpPort = "";
            string strImpDCONMaxConn = "";
            string strImpDCONMaxConnPerDev = "";
            string strImpDCONIdleTimeout = "";
            string strImpDCONCounterUpdateDirection = "";
            string strImpDCONInputActiveState = "";
            string strImpDCONOutputActiveState = "";
            string strImpDCONChecksum = "";
            string strImpDCONGatewayBaudRate = "";
            string strImpDCONGatewayTimeout = "";

            // These arrays are replaced by the Split results below, so their initial size does not
            // limit how many values are read.
            string[] strImpIOLinesPowerOnValues = new string[NoOfDigitalOutputLines];
            string[] strImpIOLinesSafeValues = new string[NoOfDigitalOutputLines];
            string[] strImpIOLinesEStopValues = new string[NoOfDigitalOutputLines];
            string strImportIOLinesEStopLine = "";
            string strImportIOLinesEStopLineEdgeDirection = "";

            string SecurityAdminUserName = "";
            string SecurityAdminPassword = "";
            string SecurityAdminMacEnabled = "";
            string SecurityAdminMac1 = "";
            string SecurityAdminMac2 = "";
            string SecurityAdminMac3 = "";
            string SecurityAdminMac4 = "";
            string SecurityAdminMac5 = "";
            string SecurityAdminMac6 = "";
            string SecurityUserName = "";
            string SecurityPassword = "";
            string SecurityMacListEnabled = "";
            string SecurityChallenge = "";
            string SecurityReset = "";
            String[] Macs = new String[32];

            // This message is returned for every failure except a model mismatch or a failed send,
            // which set their own text.
            strErrorMessage = "Invalid setting file.";

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "ImportSettings");

            try
            {
                System.Xml.XmlNodeList nodeList;
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // A missing or malformed file throws here, and the catch returns false with the
                // default message.
                xmlDoc.Load(strFileName);

                // Comapare Model Number and number of ports.
                nodeList = xmlDoc.SelectNodes("/EDSettings/DeviceSettings/Model");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/DeviceSettings/Model' node not found in " + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }

                orgModelNumber = nodeList[0].InnerText;

                nodeList = xmlDoc.SelectNodes("/EDSettings/DeviceSettings/NoOfPort");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/DeviceSettings/NoOfPort' node not found in " + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }

                // A non-numeric count throws and is handled by the catch at the end of this block.
                orgNoOfPorts = int.Parse(nodeList[0].InnerText);

                // Import is refused unless the file's model number and port count both equal this
                // device's.
                if ((this.ModelNumber != orgModelNumber) ||
                    (this.NoOfPorts != orgNoOfPorts))
                {
                    TraceLogger.LogError("Out (error)- setting in the " + strFileName + " is incompatable.", "EDDevice", "ImportSettings");
                    strErrorMessage = "This file is not for " + this.ModelNumber + " device.";
                    return false;
                }

                
                // Get Device Name
                nodeList = xmlDoc.SelectNodes("/EDSettings/DeviceSettings/Name");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/DeviceSettings/Name' node not found in " + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }

                orgName = nodeList[0].InnerText;


                // Get bUseDHCP
                nodeList = xmlDoc.SelectNodes("/EDSettings/NetworkSettings/UseDhcp");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/UseDhcp' node not found in " + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }


                // Only "0" and "False" mean static addressing; any other text enables DHCP.
                if (nodeList[0].InnerText == "0")
                {
                    bUseDHCP = false;
                }
                else if (nodeList[0].InnerText == "False")
                {
                    bUseDHCP = false;
                }
                else
                {
                    // The tests are case-sensitive, so "false" in lower case lands here with
                    // "True" and "1" and enables DHCP.
                    bUseDHCP = true;
                }

                // Get Static IP Address
                nodeList = xmlDoc.SelectNodes("/EDSettings/NetworkSettings/NetworkAddress");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/NetworkAddress' node not found in " + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }
                strIPAddr = nodeList[0].InnerText;
                // Only the part count is checked, so "a.b.c.d" passes, and its parts are sent to
                // the device as they are.
                IPArray = strIPAddr.Split('.');
                if (IPArray.Length != 4)
                {
                   TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/NetworkAddress' data is invalid IP Address format." + strFileName, "EDDevice", "ImportSettings");
                   return false;
                }

                // Get Network Mask
                nodeList = xmlDoc.SelectNodes("/EDSettings/NetworkSettings/NetworkMask");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/NetworkAddress' node not found in " + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }
                strMask = nodeList[0].InnerText;
                MaskArray = strMask.Split('.');
                if (MaskArray.Length != 4)
                {
                   TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/NetworkMask' data is invalid IP Address format." + strFileName, "EDDevice", "ImportSettings");
                   return false;
                }

                // Get Gateway Address
                nodeList = xmlDoc.SelectNodes("/EDSettings/NetworkSettings/GatewayAddress");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/GatewayAddress' data is invalid IP Address format." + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }
                GateWayArray = nodeList[0].InnerText.Split('.');
                if (GateWayArray.Length != 4)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/GatewayAddress' data is invalid IP Address format." + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }

                nodeList = xmlDoc.SelectNodes("/EDSettings/NetworkSettings/WebPort");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/WebPort' data is invalid IP Address format." + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }
                strImpWebPort = nodeList[0].InnerText;

                nodeList = xmlDoc.SelectNodes("/EDSettings/NetworkSettings/ConfigPort");
                if (nodeList.Count != 1)
                {
                    TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/ConfigPort' data is invalid IP Address format." + strFileName, "EDDevice", "ImportSettings");
                    return false;
                }
                strImpConfigPort = nodeList[0].InnerText;


                // Get Port Settings
                do
                {
                    // Slot 1 reads nothing. For portNo above 2, element Port{portNo-1} is stored
                    // at index portNo-2.
                    if (portNo > 2)
                    {
                        // For NoOfPorts 4, portNo 1 and 2 read nothing, portNo 3 reads Port2 into
                        // index 1, and portNo 4 reads Port3 into index 2, after which the loop
                        // stops. Port4, the IO slot that export writes, is never read.
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/BaudRate", out strImpPortBaudRate[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/DataBits", out strImpPortDataBits[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/Parity", out strImpPortParity[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/StopBits", out strImpPortStopBits[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/FlowControl", out strImpPortFlowControl[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/DuplexMode", out strImpPortDuplexMode[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/NetworkProtocol", out strImpPortNetworkProtocol[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/NetworkPort", out strImpPortNetworkPort[portNo - 2]) == false)
                        {
                            return false;
                        }
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/ConnectionIdleTimeout", out strImpPortConnectionIdleTimeout[portNo - 2]) == false)
                        {
                            return false;
                        }
                        // Fields read with a "0" default may be missing from older files. A
                        // missing field takes that default instead of failing the import.
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/TxInterval", out strImpPortTxInterval[portNo - 2], "0") == false)
                        {
                            return false;
                        }

                        string PortMode;
                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/PortMode", out PortMode, "0") == false)
                        {
                            return false;
                        }
                        // PortMode may be written as text containing "232" or "422", or as "0" or
                        // "1". Anything else falls back to "0".
                        if (PortMode.Contains("232"))
                        {
                            strImpPortPortMode[portNo - 2] = "0";
                        }
                        else if (PortMode.Contains("422"))
                        {
                            strImpPortPortMode[portNo - 2] = "1";
                        }
                        else if ((PortMode == "0") || (PortMode == "1"))
                        {
                            strImpPortPortMode[portNo - 2] = PortMode;
                        }
                        else
                        {
                            strImpPortPortMode[portNo - 2] = "0";
                        }

                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/Override", out strImpPortOverRide[portNo - 2], "0") == false)
                        {
                            return false;
                        }

                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/TunnelEnabled", out strImpPortTunnelEnabled[portNo - 2], "0") == false)
                        {
                            return false;
                        }

                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/TunnelMode", out strImpPortTunnelMode[portNo - 2], "0") == false)
                        {
                            return false;
                        }

                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/TunnelDeviceIP", out strImpPortTunnelDeviceIP[portNo - 2], "0") == false)
                        {
                            return false;
                        }

                        if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/Ports/Port" + (portNo - 1).ToString() + "/TunnelDevicePort", out strImpPortTunnelDevicePort[portNo - 2], "0") == false)
                        {
                            return false;
                        }
                    }

                    // With NoOfPorts below 1 this never matches. The loop reaches portNo 3,
                    // indexes past the empty arrays, and the thrown exception makes the import
                    // return false.
                    if (portNo == this.NoOfPorts)
                        break;

                    portNo += 1;

                } while (true);

                // Import the protocol settings for the DCON
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONAddress", out strImpDCONAddress) == false) { return false; }
                // The protocol fields have no default, so a file missing any one of them is
                // rejected.
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONTcpPort", out strImpDCONTcpPort) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONMaxConn", out strImpDCONMaxConn) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONMaxConnPerDev", out strImpDCONMaxConnPerDev) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONIdleTimeout", out strImpDCONIdleTimeout) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONCounterUpdateDirection", out strImpDCONCounterUpdateDirection) == false) { return false;}
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONInputActiveState", out strImpDCONInputActiveState) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONOutputActiveState", out strImpDCONOutputActiveState) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONChecksum", out strImpDCONChecksum) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONGatewayBaudRate", out strImpDCONGatewayBaudRate) == false) { return false; }
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/ProtocolSettings/DCON/DCONGatewayTimeout", out strImpDCONGatewayTimeout) == false) { return false; }


                // Import the IOLines Settings
                string strPowerOnValues;
                string strSafeValues;
                string stEStopValues;


                // Power-On Values
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/IOLines/IOLinesPowerOnValues", out strPowerOnValues) == false)
                {
                    return false;
                }

                // Empty entries are dropped before counting. For example, "1,0,,1" yields 3
                // values, which must equal NoOfIOLines.
                strImpIOLinesPowerOnValues = strPowerOnValues.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (strImpIOLinesPowerOnValues.Length != NoOfIOLines)
                {
                    TraceLogger.LogError("Incorrect value for IOLinesPowerOnValues", "EDDevice", "ImportSettings");
                    return false;
                }

                // Safe State Values
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/IOLines/IOLinesSafeValues", out strSafeValues) == false)
                {
                    return false;
                }

                strImpIOLinesSafeValues = strSafeValues.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (strImpIOLinesSafeValues.Length != NoOfIOLines)
                {
                    TraceLogger.LogError("Incorrect value for IOLinesSafeValues", "EDDevice", "ImportSettings");
                    return false;
                }

                // E-Stop values
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/IOLines/IOLinesEStopValues", out stEStopValues) == false)
                {
                    return false;
                }

                strImpIOLinesEStopValues = stEStopValues.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (strImpIOLinesEStopValues.Length != NoOfIOLines)
                {
                    TraceLogger.LogError("Incorrect value for IOLinesEStopValues", "EDDevice", "ImportSettings");
                    return false;
                }

                //IOLinesEStopLine
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/IOLines/IOLinesEStopLine", out strImportIOLinesEStopLine) == false)
                {
                    return false;
                }
                //IOLinesEStopLineEdgeDirection
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/IOLines/IOLinesEStopLineEdgeDirection", out strImportIOLinesEStopLineEdgeDirection) == false)
                {
                    return false;
                }

                //SecurityAdminUserName
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminUserName", out SecurityAdminUserName) == false)
                {
                    return false;
                }

                //SecurityAdminPassword
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminPassword", out SecurityAdminPassword) == false)
                {
                    return false;
                }

                //SecurityAdminMacEnabled
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminMacEnabled", out SecurityAdminMacEnabled) == false)
                {
                    return false;
                }

                //SecurityAdminMac1
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminMac1", out SecurityAdminMac1) == false)
                {
                    return false;
                }


                //SecurityAdminMac2
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminMac2", out SecurityAdminMac2) == false)
                {
                    return false;
                }


                //SecurityAdminMac3
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminMac3", out SecurityAdminMac3) == false)
                {
                    return false;
                }

                //SecurityAdminMac4
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminMac4", out SecurityAdminMac4) == false)
                {
                    return false;
                }

                //SecurityAdminMac5
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminMac5", out SecurityAdminMac5) == false)
                {
                    return false;
                }


                //SecurityAdminMac6
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityAdminMac6", out SecurityAdminMac6) == false)
                {
                    return false;
                }


                //SecurityUserName
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityUserName", out SecurityUserName) == false)
                {
                    return false;
                }

                //SecurityPassword
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityPassword", out SecurityPassword) == false)
                {
                    return false;
                }

                //SecurityMacListEnabled
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityMacListEnabled", out SecurityMacListEnabled) == false)
                {
                    return false;
                }

                //SecurityChallenge
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityChallenge", out SecurityChallenge) == false)
                {
                    return false;
                }

                //SecurityReset
                if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityReset", out SecurityReset) == false)
                {
                    return false;
                }

                // All 32 SecurityMac entries are required. Any missing entry fails the import
                // before anything is sent.
                for (int i = 0; i < Macs.Length; i++)
                {
                    if (_RetrieveXMLNodeValue(xmlDoc, "/EDSettings/SecuritySettings/SecurityMac" + i.ToString(), out Macs[i]) == false)
                    {
                        return false;
                    }
                }

            }
            catch (Exception e)
            {
                r = false;
                TraceLogger.LogError(e, "EDDevice", "ImportSettings");
                return false;
            }

            try
            {

                byte[] SendBytes;
                string strCGI;

                    
                #region Port Settings
                // Settings are sent in a fixed order: ports, name, IO, DCON, then network last. A
                // network change can move the device, so the earlier requests must go to the
                // current address first. Index i - 2 holds element Port{i-1}, which goes back to
                // port i - 1.
                for (int i = 3; i <= this.NoOfPorts; i++)
                {
                    // A missing TunnelDeviceIP was read as the default "0", which splits into one
                    // part and fails this check. The import then stops with ports before this one
                    // already changed on the device.
                    String[] arrayIP = strImpPortTunnelDeviceIP[i - 2].Split('.');
                
                    if (arrayIP.Length != 4)
                    {
                        TraceLogger.LogError("Out (error)- '/EDSettings/NetworkSettings/TunnelDeviceIP' data is invalid IP Address format." + strFileName, "EDDevice", "ImportSettings");
                        return false;
                     }

                    // A non-zero TunnelEnabled adds "tunnelling=1". The tunnel target fields are
                    // sent in both forms.
                    if (strImpPortTunnelEnabled[i - 2] == "0")
                    {
                        SendBytes = Encoding.ASCII.GetBytes("GET /port.cgi?port=" + (i - 1) + "&portmode=" + strImpPortPortMode[i - 2] + "&override=" + strImpPortOverRide[i - 2] + "&duplex=" + strImpPortDuplexMode[i - 2] + "&baud=" + strImpPortBaudRate[i - 2] + "&databits=" + strImpPortDataBits[i - 2] + "&parity=" + strImpPortParity[i - 2] + "&stopbits=" + strImpPortStopBits[i - 2] + "&flow=" + strImpPortFlowControl[i - 2] + "&protocol=" + strImpPortNetworkProtocol[i - 2] + "&tcpport=" + strImpPortNetworkPort[i - 2] + "&timeout=" + strImpPortConnectionIdleTimeout[i - 2] + "&txint=" + strImpPortTxInterval[i - 2] + "&trel=" + strImpPortTunnelMode[i - 2] + "&rip1=" + arrayIP[0] + "&rip2=" + arrayIP[1] + "&rip3=" + arrayIP[2] + "&rip4=" + arrayIP[3] + "&rtcpport=" + strImpPortTunnelDevicePort[i - 2] + " HTTP/1.1\r\n");
                    }
                    else
                    {
                        SendBytes = Encoding.ASCII.GetBytes("GET /port.cgi?port=" + (i - 1) + "&portmode=" + strImpPortPortMode[i - 2] + "&override=" + strImpPortOverRide[i - 2] + "&duplex=" + strImpPortDuplexMode[i - 2] + "&baud=" + strImpPortBaudRate[i - 2] + "&databits=" + strImpPortDataBits[i - 2] + "&parity=" + strImpPortParity[i - 2] + "&stopbits=" + strImpPortStopBits[i - 2] + "&flow=" + strImpPortFlowControl[i - 2] + "&protocol=" + strImpPortNetworkProtocol[i - 2] + "&tcpport=" + strImpPortNetworkPort[i - 2] + "&timeout=" + strImpPortConnectionIdleTimeout[i - 2] + "&txint=" + strImpPortTxInterval[i - 2] + "&tunnelling=1&trel=" + strImpPortTunnelMode[i - 2] + "&rip1=" + arrayIP[0] + "&rip2=" + arrayIP[1] + "&rip3=" + arrayIP[2] + "&rip4=" + arrayIP[3] + "&rtcpport=" + strImpPortTunnelDevicePort[i - 2] + " HTTP/1.1\r\n");
                    }

                    // A failed send stops the import at once; ports sent before it keep their new
                    // settings.
                    if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, Encoding.ASCII.GetString(SendBytes), true))
                    {
                        strErrorMessage = "Cannot set settings to the device. Please make sure device is connected to network and all serial port are not connected.";
                        TraceLogger.LogError(strErrorMessage + "Port " + (i).ToString(), "EDDevice", "ImportSettings");
                        TraceLogger.LogError("Out -" + this.IPAddress, "EDDevice", "ImportSettings");
                        return false;
                    }

                    // There is a 1 s pause between port updates, and longer ones after the IO (5
                    // s) and DCON (10 s) updates, to give the device time to apply each change.
                    Thread.Sleep(1000);
                }

                // Set Device Name
                SendBytes = Encoding.ASCII.GetBytes("GET /dev.cgi?devname=" + HttpUtility.UrlEncode(orgName) + " HTTP/1.1\r\n");
                // The name is URL-encoded the same way Rename encodes it.
                if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, Encoding.ASCII.GetString(SendBytes), true))
                {
                    strErrorMessage = "Cannot set settings to the device. Please make sure device is connected to network and all serial port are not connected.";
                    TraceLogger.LogError(strErrorMessage + "(DeviceName)", "EDDevice", "ImportSettings");
                    TraceLogger.LogError("Out -" + this.IPAddress, "EDDevice", "ImportSettings");
                    return false;
                }
                #endregion

                Thread.Sleep(1000);

                #region IO Lines

                // Set IO Values
                strCGI = "GET /io.cgi?";
                // One set of values is sent for each digital output line, entries 0 through
                // NoOfDigitalOutputLines - 1.
                for (int i = 0; i < this.NoOfDigitalOutputLines ; i++)
                {
                    // For two output lines, the query becomes
                    // ioPv0=..&ioSv0=..&ioEv0=..&ioPv1=..&ioSv1=..&ioEv1=..&sEL=..&dcu=.. Each
                    // group ends with '&', so sEL follows directly.
                    strCGI = strCGI + "ioPv" + (i).ToString() + "=" + strImpIOLinesPowerOnValues[i];
                    strCGI = strCGI + "&ioSv" + (i).ToString() + "=" + strImpIOLinesSafeValues[i];
                    strCGI = strCGI + "&ioEv" + (i).ToString() + "=" + strImpIOLinesEStopValues[i];
                    strCGI += "&";
                }

                strCGI = strCGI + "sEL=" + strImportIOLinesEStopLine;
                strCGI += "&";
                strCGI = strCGI + "dcu=" + strImportIOLinesEStopLineEdgeDirection;
                SendBytes = Encoding.ASCII.GetBytes(strCGI + " HTTP/1.1\r\n");

                if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, Encoding.ASCII.GetString(SendBytes), false))
                {
                    strErrorMessage = "Cannot set settings to the device. Please make sure device is connected to network and all serial port are not connected.";
                    TraceLogger.LogError(strErrorMessage + "(IO Lines settings)", "EDDevice", "ImportSettings");
                    TraceLogger.LogError("Out -" + this.IPAddress, "EDDevice", "ImportSettings");
                    return false;
                }
                Thread.Sleep(5000);
                #endregion

                #region DCON Setting
                // Set Protocol Settings
                SendBytes = Encoding.ASCII.GetBytes("GET /proto.cgi?enablepenet=1&penet=1&enableps1=1&ps1=1&mAddr=&mtcpport=&mmaxc=&mmaxcd=&midle=&mmsgto=&s1baud=&s1parity=1&s1type=&s2baud=&s2parity=1&dAddr=" + strImpDCONAddress + "&dtcpport=" + strImpDCONTcpPort + "&didle=" + strImpDCONIdleTimeout + "&dcu=" + strImpDCONCounterUpdateDirection + "&dcs=" + strImpDCONChecksum + "&diA=" + strImpDCONInputActiveState + "&doA=" + strImpDCONOutputActiveState +  "&dbaud=" + strImpDCONGatewayBaudRate + "&dcmdto=" + strImpDCONGatewayTimeout  + " HTTP/1.1\r\n");
                // Only the values read from the file vary in this request; every other parameter
                // is fixed text.
                if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, Encoding.ASCII.GetString(SendBytes), false))
                {
                    strErrorMessage = "Cannot set settings to the device. Please make sure device is connected to network and all serial port are not connected.";
                    TraceLogger.LogError(strErrorMessage + "(Protocol settings)", "EDDevice", "ImportSettings");
                    TraceLogger.LogError("Out -" + this.IPAddress, "EDDevice", "ImportSettings");
                    return false;
                }
                Thread.Sleep(10000);
                #endregion

                // Set Network Settings
                SendBytes = Encoding.ASCII.GetBytes("GET /network.cgi?usedhcp=" + (bUseDHCP == true ? "1" : "0") + "&sip1=" + IPArray[0] + "&sip2=" + IPArray[1] + "&sip3=" + IPArray[2] + "&sip4=" + IPArray[3] + "&mip1=" + MaskArray[0] + "&mip2=" + MaskArray[1] + "&mip3=" + MaskArray[2] + "&mip4=" + MaskArray[3] + "&gip1=" + GateWayArray[0] + "&gip2=" + GateWayArray[1] + "&gip3=" + GateWayArray[2] + "&gip4=" + GateWayArray[3] + " HTTP/1.1\r\n");
                // The network request is built from the file's address, mask and gateway parts and
                // its DHCP flag.
                if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, Encoding.ASCII.GetString(SendBytes), false))
                {
                    strErrorMessage = "Cannot set settings to the device. Please make sure device is connected to network and all serial port are not connected.";
                    TraceLogger.LogError(strErrorMessage + "(Network settings)", "EDDevice", "ImportSettings");
                    TraceLogger.LogError("Out -" + this.IPAddress, "EDDevice", "ImportSettings");
                    return false;
                }

                // After import, the device is rebooted and shown as offline at once. An async
                // search then finds it again, possibly at a new address.
                this.Reboot();
                // Reboot sends its request to IPAddress, which still holds the address from before
                // the import. SetState writes the state field directly, so the Offline setter's
                // ARP step does not run while listeners see the device go offline.
                this.SetState(DeviceStateType.Offline, this.DriverState);
                Thread.Sleep(1000);
                this.CheckDeviceOnlineAsync();

                if (this.DriverState == DeviceDrverStateType.Install)
                {
                    // Detection compares the driver's stored parameters with the device's current
                    // ones and rewrites any that differ.
                    this.DetectDeviceDriver();
                }
                


                TraceLogger.LogInfo("Settings are successfully imported from " + strFileName, "EDDevice", "ImportSettings");

            }
            catch (Exception e)
            {
                r = false;
                TraceLogger.LogError(e, "EDDevice", "ImportSettings");
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "ImportSettings");

            return r;
        }

        #endregion

        /// <summary>
        /// An empty default means a missing node fails the lookup.
        /// </summary>
        private bool _RetrieveXMLNodeValue(System.Xml.XmlDocument doc, string NodeName, out string Value)
        {
            return _RetrieveXMLNodeValue(doc, NodeName, out Value, "");
        }

        private bool _RetrieveXMLNodeValue(System.Xml.XmlDocument doc, string NodeName, out string Value, string defaultValue)
        {
            // For example, a file without TxInterval, read with the default "0", yields Value "0"
            // and true, while the overload above yields "" and false. A node that exists but is
            // empty yields "" and true.
            System.Xml.XmlNodeList nodeList = doc.SelectNodes(NodeName);

            // A missing node with an empty default fails the lookup. A missing node with a
            // non-empty default succeeds and yields that default. When nodes exist, the first
            // one's text is used.
            if (nodeList.Count == 0)
            {
                TraceLogger.LogError("Out (error)- '" + NodeName + "' node not found.", "EDDevice", "_RetrieveXMLNodeValue");
                Value = defaultValue;
                if (defaultValue == "")
                {
                    return false;
                }
                return true;
            }

            Value = nodeList[0].InnerText;
            
            return true;
        }

        /// <summary>
        /// Detection runs after a 2 s pause on this same thread, so the enable shows up in
        /// DriverState once detection has run.
        /// </summary>
        private void _EnableDeviceDriverThreadFunction(object o)
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_EnableDeviceDriverThreadFunction");

            using (EDDriverUtil du = new EDDriverUtil())
            {
                du.EnableCardDriver(this.HardwareID, this.IPAddress, this.ModelNumber);
                System.Threading.Thread.Sleep(2000);
            }

            this._DetectDeviceDriverThreadFunction(null);

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_EnableDeviceDriverThreadFunction");
        }

        private void _ReinstallDeviceDriverThreadFunction(object o)
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_ReinstallDeviceDriverThreadFunction");

            // Reinstall runs remove then install on one thread, so the install always sees the
            // removal finished.
            this._RemoveDeviceDriverThreadFunction(null);

            this._InstallDeviceDriverThreadFunction(null);

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_ReinstallDeviceDriverThreadFunction");
        }

        private void _RemoveDeviceDriverThreadFunction(object o)
        {
            bool Ret = false;

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_RemoveDeviceDriverThreadFunction");

            if (this.OnDeviceDriverRemoveStarted != null)
            {
                this.OnDeviceDriverRemoveStarted(this);
            }

            // The driver helper is disposed before any event is raised.
            using (EDDriverUtil du = new EDDriverUtil())
            {
                Ret = du.RemoveDeviceDriver(this);
            }

            if (Ret)
            {
                TraceLogger.LogInfo("Uninstall Driver Successfully -" + this.IPAddress, "EDDevice", "_RemoveDeviceDriverThreadFunction");

                if (this.OnDeviceStateChange != null)
                {
                    this.DriverState = DeviceDrverStateType.NotInstall;
                    this.OnDeviceStateChange(this, this.DeviceState, DeviceDrverStateType.NotInstall);
                }

            }
            else
            {
                // The message box blocks this thread until it is closed, so the finish event and
                // the following detection wait for the user.
                System.Windows.Forms.MessageBox.Show("Removing COM port for " + this.DeviceName + " (" + this.IPAddress + ") failed. \r\n\r\nOne or more COM ports has been opened by another application. \r\nPlease close the COM ports and try again.", "Error Removing COM Port", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                TraceLogger.LogError("Uninstall Driver Unsuccessfully -" + this.IPAddress, "EDDevice", "_RemoveDeviceDriverThreadFunction");

            }

            if (this.OnDeviceDriverRemoveFinished != null)
            {
                this.OnDeviceDriverRemoveFinished(this);
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_RemoveDeviceDriverThreadFunction");

            // Detection runs after removal, whatever its outcome, so DriverState reflects what is
            // actually present.
            this._DetectDeviceDriverThreadFunction(null);
        }

        private void _InstallDeviceDriverThreadFunction(object o)
        {
            DeviceUtils dutils = new DeviceUtils();
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_InstallDeviceDriverThreadFunction");
            // Info is reloaded first so that HardwareID, ports and addresses passed to the
            // installer are current.
            LoadDeviceInfoSync();

            // A second install while one is running returns without raising install events.
            if (DriverState == DeviceDrverStateType.Installing)
            {
                return;
            }

            // While DriverState is Installing, detection runs return early and GetDeviceIcon draws
            // the waiting overlay.
            this.DriverState = DeviceDrverStateType.Installing;
            if (OnDeviceDriverInstall != null)
            {
                OnDeviceDriverInstall(this);
            }

            // This flag makes the follow-up detection rewrite the driver settings of any
            // combo-type port, even when nothing else differs.
            this._bUpdateDriverSilent = true;

            try
            {
                bool Ret = false;
                using (EDDriverUtil du = new EDDriverUtil())
                {
                    Ret = du.InstallDeviceDriver(this);
                }

                if (Ret)
                {
                    this.DriverState = DeviceDrverStateType.Install;
                }
                else
                {
                    this.DriverState = DeviceDrverStateType.NotInstall;
                }

                TraceLogger.LogInfo(this.IPAddress + " Driver State -" + this.DriverState.ToString(), "EDDevice", "_InstallDeviceDriverThreadFunction");

                if (this.OnDeviceDriverInstallFinished != null)
                {
                    this.OnDeviceDriverInstallFinished(this, Ret);
                }
            }
            catch (Exception e)
            {
                this.DriverState = DeviceDrverStateType.NotInstall;
                if (this.OnDeviceDriverInstallFinished != null)
                {
                    this.OnDeviceDriverInstallFinished(this, false);
                }

                TraceLogger.LogError(e, "EDDevice", "_InstallDeviceDriverThreadFunction");
            }
            finally
            {
                // Detection always follows, even after an exception, so DriverState and the icon
                // settle on the real result.
                this.DetectDeviceDriver();
            }

            TraceLogger.LogInfo("Out -" + this.IPAddress, "EDDevice", "_InstallDeviceDriverThreadFunction");

        }

        /// <summary>
        /// Returns true even when the thread fails to start, because the catch swallows that error.
        /// </summary>
        private bool _RetrieveDeviceInfo()
        {
            try
            {
                TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_RetrieveDeviceInfo");

                this._RetrieveDeviceInfoThread = new Thread(_RetrieveDeviceInfoFunction);
                
                this._RetrieveDeviceInfoThread.Name = "_RetrieveDeviceInfoThread (" + this.IPAddress + ")";
                this._RetrieveDeviceInfoThread.Priority = ThreadPriority.Normal;

                this._RetrieveDeviceInfoThread.Start();

                TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_RetrieveDeviceInfo");
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Counts XML fetches in progress; it is raised and lowered with Interlocked around each
        /// request.
        /// </summary>
        private int _RetrieveDevInfoLock;
        private void _RetrieveDeviceInfoFunction(object o)
        {
            Uri uri = null;
            bool bMustDetectDriver = false;

            // Stuck devices are left to SetDeviceStuckInUpgrade and the check timer.
            if (this.DeviceState == DeviceStateType.StuckInUpgrade)
            {
                return;
            }

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_RetrieveDeviceInfo");


            try
            {                
                
                // This is a non-forced check, so a device seen in the last 15 s is not probed
                // again. If the device was Offline, a successful probe here starts another reload
                // on a new thread.
                if (!CheckDeviceOnline(false))
                {
                    TraceLogger.LogError("Out (error)- Device is not online." + this.IPAddress, "EDDevice", "_RetrieveDeviceInfo");
                    return;
                }

                uri = this._GetDeviceUri();

                DescriptionXMLContent DocXMLcontent = null;
                DeviceInfoXMLContent infoXMLcontent = null;

                // A non-zero counter means a description or info fetch is running on another
                // thread; this call backs off.
                if (_RetrieveDevInfoLock > 0)
                {
                    TraceLogger.LogWarning("Out - Retrieving device info is in progress.(" + this.IPAddress + ")", "EDDevice", "_RetrieveDeviceInfo");
                    return;
                }

                Interlocked.Increment(ref _RetrieveDevInfoLock);
                DocXMLcontent = this._EDDeviceUtil.RetrieveDescriptionXmlContent(uri.Host, this.MacAddress, uri.Port);
                Interlocked.Decrement(ref _RetrieveDevInfoLock);

                Interlocked.Increment(ref _RetrieveDevInfoLock);
                // The first info request waits 10 s for routed devices and 3 s for others. If it
                // fails while the description succeeded, it is retried once with 10 s.
                infoXMLcontent = this._EDDeviceUtil.RetrieveDeviceInfoXmlContent(uri.Host, this.MacAddress, uri.Port, RoutedPortForwaredDevice ? 10000 : 3000);
                if (infoXMLcontent == null)
                {
                    // sometimes,it timed out during enumeration data.
                    if (DocXMLcontent != null)
                    {
                        // Wait for more time.
                        infoXMLcontent = this._EDDeviceUtil.RetrieveDeviceInfoXmlContent(uri.Host, this.MacAddress, uri.Port, 10000);
                    }
                }
                Interlocked.Decrement(ref _RetrieveDevInfoLock);

                if (DocXMLcontent == null)
                {
                    TraceLogger.LogError("Out - Loading description xml failed.(" + this.IPAddress + ")", "EDDevice", "_RetrieveDeviceInfo");
                    // Retrieving Device Information Failed.
                    if (this.DeviceState == DeviceStateType.StuckInUpgrade)
                    {
                        // Device state changed during retrieving device info.
                        return;
                    }
                    // The description failed. The device is searched for by MAC, since its address
                    // may have changed. Failing that, an unnamed device retries once on port 80.
                    // The recursion stops because ConfigPort is then 80.
                    if (GetDeviceUPnPResponse(this.MacAddress))
                    {
                        // A successful search has already started a reload from the UPnP handler,
                        // so this starts a second one. The fetch counter may make one of the two
                        // back off.
                        this.LoadDeviceInfo();
                    }
                    else if (this.DeviceName == "" && ConfigPort != 80)
                    {
                        // Assigning 80 also marks the device changed if the port was different.
                        // The recursive call runs on this same thread.
                        ConfigPort = 80;
                        this._RetrieveDeviceInfoFunction(null);
                    }
                    return;
                }

                // A different unique name at this address means another device answered, and the
                // update is dropped. Manually added entries accept whatever answers.
                if ((this._UniqueDeviceName.ToLower() != DocXMLcontent.UniqueDeviceName.ToLower()) && (this.ManualAdded == false))
                {
                    // Names are compared lower-cased, so "uuid:…-AABBCCDDEEFF" matches
                    // "uuid:…-aabbccddeeff". An entry whose stored name is empty is rejected here
                    // unless it was added by hand.
                    TraceLogger.LogError("Out - Uniquie device name is different.(" + this.IPAddress + ")", "EDDevice", "_RetrieveDeviceInfo");
                    return;
                }

                TraceLogger.LogInfo("Retrieving description.xml successful.(" + this.IPAddress + ")", "EDDevice", "_RetrieveDeviceInfo");

                // The IconUrl setter starts a download when the URL changes and icon retrieval is
                // still armed.
                this.IconUrl = DocXMLcontent.IconURL;
                this.DeviceName = DocXMLcontent.DeviceName;
                this.MacAddress = DocXMLcontent.MacAddress;
                this.Manufacturer = DocXMLcontent.Manufacturer;
                this.ModelNumber = DocXMLcontent.ModelNumber;
                this.Model = DocXMLcontent.Model;
                if (infoXMLcontent != null)
                    this.ModelVariant = infoXMLcontent.DeviceModelVariant;

                if (!RoutedPortForwaredDevice)
                {
                    this.DeviceUrl = DocXMLcontent.DeviceUrl;
                }
                this.FirmwareVersion = DocXMLcontent.FirmwareVersion;
                this.FirmwareType = DocXMLcontent.FirmwareType;
                this.HardwareID = DocXMLcontent.HardwareID;
                // One slot is added to the reported port count. The last index is filled as the IO
                // port in _RetrievePortInfoFunction.
                this.NoOfPorts = DocXMLcontent.NoOfPorts + 1;
                
                this.StaticIPAddress = DocXMLcontent.StaticIPAddress;
                if (infoXMLcontent != null)
                    this.NetworkMask = infoXMLcontent.Subnet;
                this.GatewayAddress = DocXMLcontent.GatewayAddress;
                if (infoXMLcontent != null)
                    this.CheckConnectivityEnabled = infoXMLcontent.CheckConnectivity;
                this.IsDHCP = DocXMLcontent.IsDHCP;
                // Written to the backing field, so adopting the description's name does not by
                // itself mark the device changed.
                this._UniqueDeviceName = DocXMLcontent.UniqueDeviceName;

                this.NoOfIOLines = DocXMLcontent.NoOfIOLines;
                this.NoOfDigitalInputLines = DocXMLcontent.NoOfDigitalInputLines;
                this.NoOfDigitalOutputLines = DocXMLcontent.NoOfDigitalOutputLines;
                this.CurrentNetworkIOProtocol = DocXMLcontent.CurrentNetworkIOProtocol;
                this.CurrentNetworkIOProtocolTcpPort = DocXMLcontent.CurrentNetworkIOProtocolTcpPort;
                this.UpgradeLink = DocXMLcontent.UpgradeLink;
                
                this._LastSeen = DateTime.Now;
                // A relative IconUrl throws here. The outer catch logs it, and the port rebuild,
                // driver detection and change event below are skipped for this reload.
                Uri iconUri = IconUrl == "" ? null : new Uri(IconUrl);

                // The IconUrl setter above may already have started this download.
                if ((this._bRetrieveDeviceIcon == true) && (iconUri != null) && (this._WebClient.IsBusy == false))
                {                    
                    this._WebClient.DownloadDataAsync(iconUri, this);                    
                }

                // The device is only promoted to online when the manufacturer and hardware ID
                // strings match the expected vendor and families.
                if (Manufacturer.ToLower().Contains("gallezo") == true)
                {
                    if (HardwareID.ToLower().Contains("ed") || HardwareID.ToLower().Contains("bb"))
                    {
                        // The setter refreshes LastSeen and raises the event on a change. A device
                        // that fails the vendor test keeps its current state.
                        DeviceState = DeviceStateType.Online;
                    }
                }
                
                // Ports is shared with the driver detection thread, so it is only rebuilt under
                // this lock. A shrinking count clears the list, which is then refilled by index.
                lock (this.Ports)
                {
                    // For example, if NoOfPorts drops from 5 to 3, the list is cleared and three
                    // fresh ports are built. If it grows, existing entries are refreshed and new
                    // ones are appended.
                    if (this.Ports.Count > this.NoOfPorts)
                    {
                        this.Ports.Clear();
                    }

                    for (int i = 0; i < this.NoOfPorts; i++)
                    {
                        bool bExist = false;
                        EDPort p;

                        foreach (EDPort t in this.Ports)
                        {
                            if (t.PortIndex == i)
                            {
                                bExist = true;
                            }
                        }

                        if (bExist)
                        {
                            // This relies on the port with PortIndex i sitting at list position i.
                            p = this.Ports[i];
                            this._RetrievePortInfoFunction(i, ref p);
                        }
                        else
                        {
                            // A new port gets its status hook before it is filled and is then
                            // appended. Appending in index order keeps list position equal to
                            // PortIndex.
                            p = new EDPort();
                            p.OnPortStatusChanged += new EDPort.OnPortStatusChangedHandler(Port_OnPortStatusChanged);
                            this._RetrievePortInfoFunction(i, ref p);
                            this.Ports.Add(p);
                        }
                        
                    }
                }

                // _bMustDetectDriver is set when an upgrade starts or the address changes. It is
                // consumed here exactly once.
                if ((bMustDetectDriver) || (this._bMustDetectDriver))
                {
                    // DetectDeviceDriver returns early for stuck devices or an empty hardware ID,
                    // and defers to a detection that is already running.
                    this.DetectDeviceDriver();
                }
                this._bMustDetectDriver = false;

                // IsChanged gathers setter changes since the last load. One state event is raised
                // for all of them, then the flag is reset.
                if (this.IsChanged)
                {
                    if (this.OnDeviceStateChange != null)
                    {
                        this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
                    }
                    this.IsChanged = false;
                }
                // The check timer starts after the first successful reload; later calls find it
                // already created and do nothing.
                this._StartDeviceOnlineTimer();



            }
            catch (Exception e)
            {
                TraceLogger.LogError(e, "EDDevice", "_RetrieveDeviceInfo");
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_RetrieveDeviceInfo");
        }

        /// <summary>
        /// Public so it can be attached to each EDPort; it adds this device to the port index it
        /// receives.
        /// </summary>
        public void Port_OnPortStatusChanged (int PortIndex)
        {
            if (OnDevicePortStatusChanged != null)
            {
                OnDevicePortStatusChanged(this, PortIndex);
            }
        }

        private void _DisableEnableDriver()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_DisableEnableDriver");
            using (EDDriverUtil du = new EDDriverUtil())
            {
                du.DisableEnableCardDriver(this.HardwareID, this.IPAddress, this.Model);
            }
            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_DisableEnableDriver");
        }

        private Uri _GetDeviceUri()
        {
            Uri uri = null;

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_GetDeviceUri");
            string sConfigurl = "http://" + this.IPAddress + ":" + this.ConfigPort.ToString() + "/description.xml";
            uri = new Uri(sConfigurl);

            TraceLogger.LogVerbose("Out -" + this.IPAddress + " DeviceUri: " + uri.ToString(), "EDDevice", "_GetDeviceUri");
            return uri;
        }

        /// <summary>
        /// Runs on a thread-pool thread on every tick, so a slow check can overlap the next tick.
        /// </summary>
        private void _CheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.DeviceState != DeviceStateType.StuckInUpgrade)
            {
                TraceLogger.LogVerbose(this.IPAddress + " cheking device state...", "EDDevice", "_CheckTimer_Elapsed");
                this.CheckDeviceOnline();
            }
            else
            {
                TimeSpan ts = DateTime.Now.Subtract(_LastSeen);
                // The entry is removed once the device has not been seen for 30 s.
                if (ts.TotalSeconds > 30)
                {
                    // OnRemoveFromList is raised on each tick while this condition holds, every 20
                    // s after SetDeviceStuckInUpgrade.
                    if (this.OnRemoveFromList != null)
                    {
                        this.OnRemoveFromList(this);
                    }
                }
            }
        }

        /// <summary>
        /// Fills one EDPort from the device's port XML, or with fixed values for the IO slot. It
        /// returns false without touching p when the device is offline or the request fails, and
        /// callers then keep their previous port data.
        /// </summary>
        private bool _RetrievePortInfoFunction(int PortIndex, ref EDPort p)
        {
            Uri uri = null;            

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_RetrievePortInfoFunction");
            try
            {           
                // Offline devices are not queried; callers get false and keep their port data.
                if (this.DeviceState == DeviceStateType.Offline)
                {
                    return false;
                }

                // This is a non-forced check, so within 15 s of a sighting it costs nothing. A
                // failure sets Offline through the setter, which also runs its ARP step.
                if (!CheckDeviceOnline(false))
                {
                    this.DeviceState = DeviceStateType.Offline;
                    TraceLogger.LogError("Out (error)- Device is not online." + this.IPAddress, "EDDevice", "_RetrievePortInfoFunction");
                    return false;
                }

                uri = this._GetDeviceUri();
                PortXMLContent portXMLcontent = null;
                
                // Indexes below NoOfPorts - 1 are serial ports read from the device. The last
                // index is the IO port and gets fixed defaults plus the IO protocol TCP port.
                if (PortIndex < this.NoOfPorts - 1)
                {
                    portXMLcontent = this._EDDeviceUtil.RetrievePortXmlContent(uri.Host, this.MacAddress, uri.Port, PortIndex);

                    if (portXMLcontent == null)
                    {
                        TraceLogger.LogError("Error loading port data." + this.IPAddress + " port index:" + PortIndex.ToString(), "EDDevice", "_RetrievePortInfoFunction");
                        return false;
                    }

                    TraceLogger.LogInfo("Loading port data successfully." + this.IPAddress + " port index:" + PortIndex.ToString(), "EDDevice", "_RetrievePortInfoFunction");

                    p.PortIndex = PortIndex;
                    p.PortType = portXMLcontent.PortType;
                    p.PortMode = portXMLcontent.PortMode;
                    p.Override = portXMLcontent.Override;
                    p.BaudRate = portXMLcontent.BaudRate;
                    p.DataBits = portXMLcontent.DataBits;
                    p.Parity = portXMLcontent.Parity;
                    p.StopBits = portXMLcontent.StopBits;
                    p.FlowControl = portXMLcontent.FlowControl;
                    p.DuplexMode = portXMLcontent.DuplexMode;
                    p.PortState = portXMLcontent.PortState;
                    p.NetworkProtocol = portXMLcontent.NetworkProtocol;
                    // For routed devices, the port's network number is not overwritten with the
                    // value the device reports.
                    if (RoutedPortForwaredDevice == false)
                    {
                        p.NetworkPortNumber = portXMLcontent.NetworkPortNumber;
                    }
                    p.ConnectionIdleTimeout = portXMLcontent.ConnectionIdleTimeout;
                    p.MaximumBaudRate = portXMLcontent.MaximumBaudRate;
                    p.MinimumBaudRate = portXMLcontent.MinimumBaudRate;
                    p.DhcpWasUsed = portXMLcontent.DhcpWasUsed;
                    p.CtsLineSupported = portXMLcontent.CtsLineSupported;
                    p.RtsLineSupported = portXMLcontent.RtsLineSupported;
                    p.DtrLineSupported = portXMLcontent.DtrLineSupported;
                    p.DsrLineSupported = portXMLcontent.DsrLineSupported;
                    p.RiLineSupported = portXMLcontent.RiLineSupported;
                    p.DcdLineSupported = portXMLcontent.DcdLineSupported;
                    p.SupportedFlowControl = portXMLcontent.SupportedFlowControl;
                    p.HalfDuplexSupported = portXMLcontent.HalfDuplexSupported;
                    p.TxInterval = portXMLcontent.TxInterval;
                    p.ConnnectedIP = portXMLcontent.ConnectedIP;
                    p.ConnectedPort = portXMLcontent.ConnectedPort;
                    p.TunnelDeviceIP = portXMLcontent.TunnelDeviceIP;
                    p.TunnelDevicePort = portXMLcontent.TunnelDevicePort;
                    p.TunnelMode = portXMLcontent.TunnelMode;
                }
                else
                {
                    TraceLogger.LogError("Port Index is greater than No Of Ports. This is IO Port." + this.IPAddress + " port index:" + PortIndex.ToString(), "EDDevice", "_RetrievePortInfoFunction");
                    p.PortIndex =  PortIndex;
                    p.PortType =  SerialPortType.IOPort;
                    p.PortMode =  SerialPortType.IOPort;
                    p.BaudRate =  9600;
                    p.DataBits =  8;
                    p.Parity = ParityType.NO_PARITY;
                    p.StopBits =  StopBitsType.STOPBIT_1;
                    p.FlowControl =  FlowControlType.NO_FLOWCONTROL;
                    p.DuplexMode =  DuplexModeType.DUPLEX_MODE_NONE;
                    p.PortState =  false;
                    p.NetworkProtocol = NetworkProtocolType.RAW_TCP;
                    // The IO slot's network port is the IO protocol's TCP port from the
                    // description; every other value here is fixed.
                    p.NetworkPortNumber = (uint)CurrentNetworkIOProtocolTcpPort;
                    p.ConnectionIdleTimeout =  0;
                    p.MaximumBaudRate = 1000000;
                    p.MinimumBaudRate = 30;
                    p.DhcpWasUsed =  IsDHCP;
                    p.CtsLineSupported =  false;
                    p.RtsLineSupported =  false;
                    p.DtrLineSupported =  false;
                    p.DsrLineSupported =  false;
                    p.RiLineSupported =  false;
                    p.DcdLineSupported =  false;
                    p.SupportedFlowControl =  0xFF;
                    p.HalfDuplexSupported =  false;
                    p.TxInterval =  0;
                    p.ConnnectedIP =  "0.0.0.0";
                    p.ConnectedPort =  0;
                    p.TunnelDeviceIP = "0.0.0.0";
                    p.TunnelDevicePort = 0;
                    p.TunnelMode = TunnellingMode.TunnellingModeOff;

                }
                // Combo-type ports with an installed driver may start a background re-scan no more
                // than once per 60 s window.
                if (p.PortType == SerialPortType.RS232422485 && _DriverState == DeviceDrverStateType.Install)
                {
                    if (System.DateTime.Now.Subtract(_LastDriverScan).TotalSeconds > 60)
                    {
                        _DetectDeviceDriverThread = new Thread(this._DetectDeviceDriverThreadFunction);

                        _DetectDeviceDriverThread.Name = "_DetectDeviceDriverThread (" + IPAddress + ")";
                        _DetectDeviceDriverThread.Priority = ThreadPriority.Normal;

                        // Starting with false marks the run as background, so it raises no start
                        // or finish events. This also replaces the handle held in
                        // _DetectDeviceDriverThread.
                        _DetectDeviceDriverThread.Start(false);
                        _LastDriverScan = DateTime.Now;
                    }

                }
            }
            catch (Exception e)
            {
                TraceLogger.LogError(e, "EDDevice", "_RetrievePortInfoFunction");

                return false;
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_RetrievePortInfoFunction");

            return true;
        }

        /// <summary>
        /// Finds this device's host-side driver and its ports, brings each port's driver parameters
        /// in line with the device, and sets DriverState. It runs on its own thread, after install,
        /// removal or enable on that operation's thread, or on the caller's thread from the sync
        /// entry point.
        /// </summary>
        private void _DetectDeviceDriverThreadFunction(object o)
        {
            bool bStartedByUser;

            bool Found = false;
            bool DriverError = false;
            bool Disabled = false;
            bool bPortSettingIsChanged = false;
            Win32API.DEVINFO_DATA DevInfoData = new Win32API.DEVINFO_DATA();
            DevInfoData.cbSize = (uint)Marshal.SizeOf(typeof(Win32API.DEVINFO_DATA));

            // No argument, as from DetectDeviceDriver, _RestartDetectDeviceDriver and the direct
            // calls, means the run was started by the user.
            if (o == null)
            {
                bStartedByUser = true;
            }
            else
            {
                // A boxed bool says whether the user started the run; false, or any non-bool
                // argument, is a background run.
                bStartedByUser = (o is bool) && (bool)o;
            }

            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_DetectDeviceDriverThreadFunction");

            // During an install, this run returns without events and without recording a missed
            // request; the install's own detection follows later.
            if (this.DriverState == DeviceDrverStateType.Installing)
            {
                TraceLogger.LogWarning("Out - Driver installation is in progress. -" + this.IPAddress, "EDDevice", "_DetectDeviceDriverThreadFunction");
                return;
            }

            // A second detection while one runs is recorded and replayed at the end instead of
            // running twice.
            if (this.DeviceStatus == DeviceStatusType.DetectingDriver)
            {
                TraceLogger.LogWarning("Out - Detecting Driver already in progress..... -" + this.IPAddress, "EDDevice", "_DetectDeviceDriverThreadFunction");
                this._DriverDetectionMissed = true;
                return;
            }

            if ((this.OnDeviceDriverDetectStarted != null) && (bStartedByUser))
            {
                this.OnDeviceDriverDetectStarted(this);
            }

            BusDriverInfo Info = new BusDriverInfo();

            CleanUpPhantomDriver();
                
            // From here on, other detection requests see DetectingDriver and are deferred. The
            // status goes back to Idle only after the driver search and the port updates.
            this.DeviceStatus = DeviceStatusType.DetectingDriver;

            using (EDDriverUtil du = new EDDriverUtil())
            {
                // A driver installed for a different IP is looked up without the MAC, so it is
                // still found after re-addressing.
                if ((this.DriverState == DeviceDrverStateType.Install)
                    && (this._IsDriverGotSameIP() == false)
                    )
                {
                    if (this.RoutedPortForwaredDevice)
                    {
                        // Routed devices are identified to the driver by "ip:webport", since
                        // several devices may share one public IP.
                        Found = du.DetectDriverInstalled(this.HardwareID, this.IPAddress + ":" + this.WebPort.ToString(), this.ModelNumber, this.MacAddress, ref Info);
                    }
                    else
                    {
                        Found = du.DetectDriverInstalled(this.HardwareID, this.IPAddress, this.ModelNumber, this.MacAddress, ref Info);
                    }
                }
                else
                {
                    if (this.RoutedPortForwaredDevice)
                    {
                        Found = du.DetectDriverInstalled(this.HardwareID, this.IPAddress + ":" + this.WebPort.ToString(), this.ModelNumber, ref Info);
                    }
                    else
                    {
                        Found = du.DetectDriverInstalled(this.HardwareID, this.IPAddress, this.ModelNumber, ref Info);
                    }
                }
            }

            if (Found)
            {
                lock (this.Ports)
                {
                    // Disabled and hardware-error status come from the bus driver information, and
                    // they decide DriverState after the port loop.
                    Disabled = Info.DriverStatus == DeviceUtils.DeviceDriverStatusType.DriverStatus_Disabled;
                    DriverError = Info.DriverStatus == DeviceUtils.DeviceDriverStatusType.DriverStatus_HardwareError;

                    Thread.Sleep(1000);

                    foreach (PortDriverInfo pdi in Info.Ports)
                    {
                        bool bPortExist = false;
                        EDPort p;

                        foreach (EDPort t in this.Ports)
                        {
                            if (t.PortIndex == pdi.PortIndex)
                            {
                                bPortExist = true;
                            }
                        }

                        if (bPortExist)
                        {
                            // Like the reload, this relies on the port with PortIndex i being at
                            // list position i.
                            p = this.Ports[pdi.PortIndex];
                        }
                        else
                        {
                            p = new EDPort();
                            p.OnPortStatusChanged += new EDPort.OnPortStatusChangedHandler(Port_OnPortStatusChanged);
                        }

                        p.HardwareID = pdi.HardwareID;
                        p.DeviceInstanceID = pdi.DeviceInstanceID;
                        p.DeviceInstanceIDNumber = pdi.DeviceInstanceIDNumber;
                        p.PortName = pdi.PortName;
                        p.PortIndex = pdi.PortIndex;

                        // A port whose device data cannot be read is not added and gets no
                        // parameter rewrite.
                        if (this._RetrievePortInfoFunction(p.PortIndex, ref p))
                        {
                            // For an offline device, the port type is inferred from the driver's
                            // hardware ID. "232422485" must be tested first, because it also
                            // contains "422485" and "232".
                            if (this.DeviceState == DeviceStateType.Offline)
                            {
                                if (p.HardwareID.Contains("232422485") == true)
                                {
                                    p.PortType = SerialPortType.RS232422485;
                                    p.PortMode = SerialPortType.RS232;
                                }
                                else if (p.HardwareID.Contains("422485") == true)
                                {
                                    p.PortMode = SerialPortType.RS422485;
                                    p.PortType = SerialPortType.RS422485;
                                }
                                else if (p.HardwareID.Contains("232") == true)
                                {
                                    p.PortType = SerialPortType.RS232;
                                    p.PortMode = SerialPortType.RS232;
                                }
                                else
                                {
                                    p.PortType = SerialPortType.IOPort;
                                    p.PortMode = SerialPortType.IOPort;
                                }
                            }

                            // Recording the address here makes the next detection use the plain,
                            // MAC-less search as long as the address stays the same.
                            this._DriverIPAddress = this.IPAddress;

                            if (!bPortExist)
                            {
                                this.Ports.Add(p);
                            }

                            if (this.DeviceState != DeviceStateType.Offline)
                            {
                                // Any difference between the driver's stored parameters and the
                                // device's current ones causes a rewrite. The silent flag alone
                                // also forces one for RS232422485 ports.
                                if ((pdi.IPAddress != this.IPAddress) ||
                                    ((this.RoutedPortForwaredDevice == false) && (pdi.NetworkPortNumber != p.NetworkPortNumber) && (CurrentNetworkIOProtocolTcpPort != 0)) ||
                                    (pdi.ProtocolType != (uint)p.NetworkProtocol) ||
                                    (pdi.ServerConfigPort != this.ConfigPort) ||
                                    ((this.RoutedPortForwaredDevice == false) && (pdi.ServerWebPort != this.WebPort)) ||
                                    (Info.MacAddress != this.MacAddress) ||
                                    ((p.PortType == SerialPortType.RS232422485) && (this._bUpdateDriverSilent == true)))
                                {
                                    using (EDDriverUtil du = new EDDriverUtil())
                                    {
                                        // For RS422/485, the receiver mask holds the bit for this
                                        // port: index 2 gives 1 << 2 = 4. IO ports pass their port
                                        // type value instead.
                                        int ReceiverBits = p.PortType == SerialPortType.RS422485 || p.PortMode == SerialPortType.RS422485 ? 1 << p.PortIndex : 0;
                                        if (p.PortType == SerialPortType.IOPort)
                                        {
                                            ReceiverBits = (int)p.PortType;
                                        }
                                        this._bUpdateDriverSilent = false;

                                        bPortSettingIsChanged = true;
                                        if (pdi.IPAddress != this.IPAddress)
                                        {
                                            TraceLogger.LogWarning("IPAddress (" + this.IPAddress + ") on device driver parameter (" + pdi.IPAddress + ") is different.", "_DetectDeviceDriverThreadFunction");
                                        }
                                        if ((this.RoutedPortForwaredDevice == false) && (pdi.NetworkPortNumber != p.NetworkPortNumber) && (CurrentNetworkIOProtocolTcpPort != 0))
                                        {
                                            TraceLogger.LogWarning("NetworkPortNumber (" + p.NetworkPortNumber.ToString() + ") on device driver parameter (" + pdi.NetworkPortNumber.ToString() + ") is different.", "_DetectDeviceDriverThreadFunction");
                                        }
                                        if (pdi.ProtocolType != (uint)p.NetworkProtocol)
                                        {
                                            TraceLogger.LogWarning("NetworkProtocol (" + p.NetworkProtocol.ToString() + ") on device driver parameter (" + pdi.ProtocolType.ToString() + ") is different.", "_DetectDeviceDriverThreadFunction");
                                        }
                                        if (pdi.ServerConfigPort != this.ConfigPort)
                                        {
                                            TraceLogger.LogWarning("ServerConfigPort (" + this.ConfigPort.ToString() + ") on device driver parameter (" + pdi.ServerConfigPort.ToString() + ") is different.", "_DetectDeviceDriverThreadFunction");
                                        }
                                        if ((this.RoutedPortForwaredDevice == false) && (pdi.ServerWebPort != this.WebPort))
                                        {
                                            TraceLogger.LogWarning("ServerWebPort (" + this.WebPort.ToString() + ") on device driver parameter (" + pdi.ServerWebPort.ToString() + ") is different.", "_DetectDeviceDriverThreadFunction");
                                        }    
                                        if (p.PortType == SerialPortType.RS232422485)
                                        {
                                            TraceLogger.LogWarning("PortType is RS232422485.", "_DetectDeviceDriverThreadFunction");
                                        }
                                        if (this._bUpdateDriverSilent == true)
                                        {
                                            TraceLogger.LogWarning("_bUpdateDriverSilent is set.", "_DetectDeviceDriverThreadFunction");
                                        }

                                        // A port that reports network port 0 keeps the driver's
                                        // stored number instead. Every other parameter comes from
                                        // the device's current values.
                                        if (!du.UpdatePortDriverInformation(pdi.DeviceInstanceID, 
                                            p.PortIndex, 
                                            IPAddress, 
                                            (int)(p.NetworkPortNumber == 0 ? pdi.NetworkPortNumber : p.NetworkPortNumber),  
                                            (int)p.NetworkProtocol, 
                                            (int)ConfigPort, 
                                            (int)WebPort, 
                                            MacAddress, 
                                            (int)p.DuplexMode, 
                                            ReceiverBits))
                                        {
                                            TraceLogger.LogError("Could not update port information to the driver. One of the port might be opened. will try again in 10 sec. " + this.IPAddress, "EDDevice", "_DetectDeviceDriverThreadFunction()");
                                            // An update fails while a COM port is open, so it is
                                            // retried once after 10 s.
                                            System.Threading.Thread.Sleep(10000);
                                            if (!du.UpdatePortDriverInformation(pdi.DeviceInstanceID,
                                            p.PortIndex,
                                            IPAddress,
                                            (int)(p.NetworkPortNumber == 0 ? pdi.NetworkPortNumber : p.NetworkPortNumber),
                                            (int)p.NetworkProtocol,
                                            (int)ConfigPort,
                                            (int)WebPort,
                                            MacAddress,
                                            (int)p.DuplexMode,
                                            ReceiverBits))
                                            {
                                                TraceLogger.LogError("Could not update port information to the driver. One of the port might be opened." + this.IPAddress, "EDDevice", "_DetectDeviceDriverThreadFunction()");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The status is returned to Idle before DriverState is set, so a new detection request
            // is accepted from here on.
            this.DeviceStatus = DeviceStatusType.Idle;

            // Precedence: a hardware error outranks found, found and disabled gives
            // InstallButDisabled, and not found gives NotInstall.
            if (DriverError)
            {
                this.DriverState = DeviceDrverStateType.Problem;
            }
            else if (Found)
            {
                if (Disabled)
                {
                    this.DriverState = DeviceDrverStateType.InstallButDisabled;
                }
                else
                {
                    this.DriverState = DeviceDrverStateType.Install;
                }
            }
            else
            {
                this.DriverState = DeviceDrverStateType.NotInstall;
            }

            TraceLogger.LogInfo(this.IPAddress + " Driver State -" + this.DriverState.ToString(), "EDDevice", "_DetectDeviceDriverThreadFunction");
            // A forced check with a live probe. It may demote the device or start a UPnP search
            // before the events below are raised.
            this.CheckDeviceOnline();

            // Background runs and runs that rewrote port settings raise no events, so the UI is
            // not refreshed twice.
            if ((this.IsChanged) && (this.OnDeviceStateChange != null) && (bPortSettingIsChanged == false) && (bStartedByUser == true))
            {
                this.OnDeviceStateChange(this, this.DeviceState, this.DriverState);
            }

            if ((this.OnDeviceDriverDetectFinished != null) && (bPortSettingIsChanged == false) && (bStartedByUser == true))
            {
                this.OnDeviceDriverDetectFinished(this, Found, DriverError);
            }

            this._StartDeviceOnlineTimer();

            // A request that arrived during this run is replayed on a new thread, so a late
            // address or driver change is not lost.
            if (this._DriverDetectionMissed == true)
            {
                this._DriverDetectionMissed = false;
                this._RestartDetectDeviceDriver();
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_DetectDeviceDriverThreadFunction");

        }

        /// <summary>
        /// The new thread gets no argument, so the replayed run counts as user-started and raises
        /// its events. It is not stored in _DetectDeviceDriverThread.
        /// </summary>
        private void _RestartDetectDeviceDriver()
        {
            Thread DetectDriverAgain = new Thread(_DetectDeviceDriverThreadFunction);

            DetectDriverAgain.Name = "_DetectDeviceDriverThread (" + IPAddress + ")";
            DetectDriverAgain.Priority = ThreadPriority.Normal;

            DetectDriverAgain.Start();
        }

        private void _StartDeviceOnlineTimer()
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "_StartDeviceOnlineTimer");
            // The timer is created once. Its interval comes from CheckDeviceOnlineInterval at that
            // moment, and later changes to the property do not reach it.
            if (this._CheckTimer == null)
            {
                // LastSeen is reset when the timer is created, so the 60 s demotion window starts
                // from here.
                this.LastSeen = DateTime.Now;
                this._CheckTimer = new System.Timers.Timer();
                this._CheckTimer.Elapsed += new ElapsedEventHandler(_CheckTimer_Elapsed);
                this._CheckTimer.Interval = this.CheckDeviceOnlineInterval;
                this._CheckTimer.Enabled = true;
                TraceLogger.LogVerbose("Start periodic timer to check device was online. " + this.IPAddress, "EDDevice", "_StartDeviceOnlineTimer");
            }
            
            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "_StartDeviceOnlineTimer");
        }

        private void _CheckDeviceOnlineThreadFunction()
        {
            this.CheckDeviceOnline();
        }

        /// <summary>
        /// Decodes the downloaded bytes into the device icon. Success disarms further downloads,
        /// and a decode failure retries the download while the device is online. Cancelled or
        /// failed downloads are only logged.
        /// </summary>
        void _objwebClient_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            MemoryStream ms = null;

            try
            {
                if ((e.Cancelled == false) && (e.Error == null))
                {
                    ms = new MemoryStream(e.Result);
                    // Writes the field, not DeviceIcon, so the new icon does not set IsChanged;
                    // OnDeviceDriverIconChanged reports the change instead.
                    this._image = System.Drawing.Image.FromStream(ms);
                    TraceLogger.LogInfo("Device Icon download complete. -" + this.IPAddress, "EDDevice", "_objwebClient_DownloadDataCompleted");

                    if (this.OnDeviceDriverIconChanged != null)
                    {
                        this.OnDeviceDriverIconChanged(this);
                    }
                    // The icon is fetched only until one download succeeds. SetUpgradeMode re-arms
                    // the fetch.
                    this._bRetrieveDeviceIcon = false;

                }
                else
                {
                    TraceLogger.LogInfo("D");
                }
            }
            catch (System.Net.WebException)
            {
                TraceLogger.LogInfo("D");
            }
            catch (System.Reflection.TargetInvocationException)
            {
                // A failed icon decode is retried while the device is online with a known icon
                // URL.
                try
                {
                    if ((this.DeviceState == DeviceStateType.Online) && (this.IconUrl != ""))
                    {
                        Uri uri = new Uri(this.IconUrl);
                        this._WebClient.DownloadDataAsync(uri, this);
                    }
                }
                catch (Exception e1)
                {
                    TraceLogger.LogError("Exception occurred - " + this.IPAddress, "EDDevice", "_objwebClient_DownloadDataCompleted");
                    TraceLogger.LogError(e1, "EDDevice", "_objwebClient_DownloadDataCompleted");
                }
            }
            catch (System.Exception)
            {
                try
                {
                    if ((this.DeviceState == DeviceStateType.Online) && (this.IconUrl != ""))
                    {
                        Uri uri = new Uri(this.IconUrl);
                        this._WebClient.DownloadDataAsync(uri, this);
                    }
                }
                catch (Exception e1)
                {
                    TraceLogger.LogError("Exception occurred - " + this.IPAddress, "EDDevice", "_objwebClient_DownloadDataCompleted");
                    TraceLogger.LogError(e1, "EDDevice", "_objwebClient_DownloadDataCompleted");
                }
            }
            finally
            {
                // The completion event is set on every path so that any waiter is released.
                _IconDownloadCompleted.Set();
            }
        }

        /// <summary>
        /// Compares the current address with the one recorded by the last detection. Before any
        /// detection has matched a port, the recorded value is empty.
        /// </summary>
        private bool _IsDriverGotSameIP()
        {
            if (IPAddress != _DriverIPAddress)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the buzz request. A failure starts the async UPnP search, so a device that has
        /// moved can be found again.
        /// </summary>
        private void _LocateDeviceThreadFunction(object o)
        {
            TraceLogger.LogVerbose("In -" + this.IPAddress, "EDDevice", "Locate");

            if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, "GET /dev.cgi?buzz=1 HTTP/1.1\r\n"))
            {
                this.CheckDeviceOnlineAsync();
                TraceLogger.LogInfo("Out (Error)-" + this.IPAddress, "EDDevice", "Locate");
                return;
            }

            TraceLogger.LogVerbose("Out -" + this.IPAddress, "EDDevice", "Locate");
        }

        public System.Drawing.Image GetDeviceIcon(bool SmallIcon)
        {
            System.Drawing.Image image;
            // The stored icon is cloned so that overlays and greying never change DeviceIcon
            // itself.
            if ((this.DeviceState != DeviceStateType.StuckInUpgrade)  || (this.DeviceName != ""))
            {
                image = (System.Drawing.Image)this.DeviceIcon.Clone ();
            }
            else
            {
                image = Resources.UpgradeRequired;
            }
            
            // The size before any overlay is kept for scaling the small icon below.
            int image_width = image.Width;
            int image_height = image.Height;
            
            int iconWidth = 48;
            int iconHeight = 48;
            
            // Overlays are 16 pixels: driver state goes at bottom-left, and the upgrade and tunnel
            // marks at top-right. The tunnel mark is drawn after the upgrade mark in the same
            // corner, so it covers it.
            int bordersize = 16;
            
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(image);
            switch (this.DriverState)
            {
                case DeviceDrverStateType.Installing:
                    // Installing
                    g.DrawImage(Resources.Waiting16.ToBitmap(), 0, image.Height - bordersize, bordersize, bordersize);
                    break;
                case DeviceDrverStateType.Install:
                    g.DrawImage(Resources.DriverEnabled16.ToBitmap(), 0, image.Height - bordersize, bordersize, bordersize);
                    break;
                case DeviceDrverStateType.InstallButDisabled:
                    // Disabled
                    g.DrawImage(Resources.DriverDisabled16.ToBitmap(), 0, image.Height - bordersize, bordersize, bordersize);
                    break;
                case DeviceDrverStateType.Problem:
                    // Hardware Problem
                    g.DrawImage(Resources.DriverConflict16.ToBitmap(), 0, image.Height - bordersize, bordersize, bordersize);
                    break;
                case DeviceDrverStateType.NotInstall:
                // This case matches the combined flag value, which draws no overlay, the same as
                // NotInstall.
                case DeviceDrverStateType.NotInstall | DeviceDrverStateType.Installing:
                    break;
            }
            if (this.DeviceState == DeviceStateType.Offline || this.DeviceStatus == DeviceStatusType.Upgrading || this.DeviceState == DeviceStateType.StuckInUpgrade)
            {
                ImageAttributes attributes = new ImageAttributes();

                // Each output channel becomes 0.3 × (R + G + B) and alpha is kept. For example,
                // (200, 100, 0) becomes (90, 90, 90).
                float[][] colorMatrixElements = { 
                       new float[] {0.3f,  0.3f,  0.3f,  0,  0},
                       new float[] {0.3f,  0.3f,  0.3f,  0,  0},
                       new float[] {0.3f,  0.3f,  0.3f,  0,  0},
                       new float[] {0,  0,  0,  1,  0},
                       new float[] {0,  0,  0,  0,  1}
                };

                ColorMatrix colorMatrix = new ColorMatrix(colorMatrixElements);

                attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                // The image is drawn onto itself through the colour matrix, turning offline and
                // upgrading devices grey. Overlays drawn before this step are greyed too; those
                // drawn after keep their colour.
                g.DrawImage(image, new System.Drawing.Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, System.Drawing.GraphicsUnit.Pixel, attributes);
                attributes.Dispose();
            }
            if (this.DeviceStatus == DeviceStatusType.Upgrading || this.DeviceState == DeviceStateType.StuckInUpgrade)
            {
                g.DrawImage(Resources.UpgradeRequired, image.Width - bordersize, 0, bordersize, bordersize);
            }
            if (this.IsTunnelling ())
            {
                g.DrawImage (Resources.tunneloverlay.ToBitmap (), image.Width - bordersize, 0, bordersize, bordersize);
            }
            // The crash mark covers the top-left 48×48 area and is drawn after greying, so it
            // stays in colour.
            if (this.DeviceState == DeviceStateType.Assert)
            {
                // Assert
                g.DrawImage(Resources.Crash.ToBitmap(), 0, 0, iconWidth, iconHeight);
            }
            g.Dispose();
            // The small icon is the finished large image scaled to 32×32. The new bordersize does
            // not affect it.
            if (SmallIcon)
            {
                iconWidth = 32;
                iconHeight = 32;
                bordersize = 8;

                System.Drawing.Image SmallImage = new System.Drawing.Bitmap(iconWidth, iconHeight);
                System.Drawing.Graphics g2 = System.Drawing.Graphics.FromImage(SmallImage);
                Rectangle rect = new Rectangle(0, 0, iconWidth, iconHeight);
                g2.DrawImage(image, rect, 0, 0, image_width, image_height, System.Drawing.GraphicsUnit.Pixel);
                g2.Dispose();
                return SmallImage;
            }
            return image;
        }

        /// <summary>
        /// Walks the live Ports list, so the answer reflects the tunnel modes last read from the
        /// device.
        /// </summary>
        public bool IsTunnelling ()
        {
            foreach (EDPort p in this.Ports)
            {
                // TunnelMode is tested as a flag, so every mode that contains the On bit counts as
                // tunnelling.
                if ((p.TunnelMode & TunnellingMode.TunnellingModeOn) == TunnellingMode.TunnellingModeOn)
                {
                 return true;   
                }
            }

            return false;
        }

        /// <summary>
        /// For example, RemotePortIndex 1 uses RemoteDevice.Ports[1].NetworkPortNumber as the
        /// target port and the remote device's current IPAddress as the target address.
        /// </summary>
        public bool SetupTunnel (bool bMaster, int PortIndex, EDDevice RemoteDevice, int RemotePortIndex, bool bEnabled)
        {
            // RemotePortIndex indexes the remote device's own Ports list. Its network port becomes
            // the tunnel target.
            return SetupTunnel(bMaster, PortIndex, RemoteDevice.IPAddress, (int)RemoteDevice.Ports[RemotePortIndex].NetworkPortNumber, bEnabled);
        }

        public bool SetupTunnel (bool bMaster, int PortIndex, string RemoteDeviceIP, int RemoteDevicePort, bool bEnabled)
        {
            byte[] SendBytes;
            string[] arrayIP = RemoteDeviceIP.Split('.');
            if (arrayIP.Length != 4)
            {
                return false;
            }

            if (!bEnabled)
            {
                // The device numbers ports from 1, so list index 0 is sent as port=1. Enabling
                // adds "tunnelling=1"; the other settings are resent unchanged.
                SendBytes = Encoding.ASCII.GetBytes("GET /port.cgi?port=" + (PortIndex + 1) + "&duplex=" + ((int)this.Ports[PortIndex].DuplexMode).ToString() + "&baud=" + this.Ports[PortIndex].BaudRate + "&databits=" + this.Ports[PortIndex].DataBits + "&parity=" + ((int)this.Ports[PortIndex].Parity).ToString() + "&stopbits=" + ((int)this.Ports[PortIndex].StopBits).ToString() + "&flow=" + ((int)this.Ports[PortIndex].FlowControl).ToString() + "&protocol=" + ((int)this.Ports[PortIndex].NetworkProtocol).ToString() + "&tcpport=" + this.Ports[PortIndex].NetworkPortNumber + "&timeout=" + this.Ports[PortIndex].ConnectionIdleTimeout + "&txint=" + this.Ports[PortIndex].TxInterval + "&trel=" + (bMaster == true ? "1" : "0")  + "&rip1=" + arrayIP[0] + "&rip2=" + arrayIP[1] + "&rip3=" + arrayIP[2] + "&rip4=" + arrayIP[3] + "&rtcpport=" + RemoteDevicePort + " HTTP/1.1\r\n");
            }
            else
            {
                // The serial settings come from this device's Ports entry as last loaded, not from
                // a fresh read. bMaster sends trel=1; otherwise trel=0 is sent.
                SendBytes = Encoding.ASCII.GetBytes("GET /port.cgi?port=" + (PortIndex + 1) + "&duplex=" + ((int)this.Ports[PortIndex].DuplexMode).ToString() + "&baud=" + this.Ports[PortIndex].BaudRate + "&databits=" + this.Ports[PortIndex].DataBits + "&parity=" + ((int)this.Ports[PortIndex].Parity).ToString() + "&stopbits=" + ((int)this.Ports[PortIndex].StopBits).ToString() + "&flow=" + ((int)this.Ports[PortIndex].FlowControl).ToString() + "&protocol=" + ((int)this.Ports[PortIndex].NetworkProtocol).ToString() + "&tcpport=" + this.Ports[PortIndex].NetworkPortNumber + "&timeout=" + this.Ports[PortIndex].ConnectionIdleTimeout + "&txint=" + this.Ports[PortIndex].TxInterval + "&tunnelling=1&trel=" + (bMaster == true ? "1" : "0")  + "&rip1=" + arrayIP[0] + "&rip2=" + arrayIP[1] + "&rip3=" + arrayIP[2] + "&rip4=" + arrayIP[3] + "&rtcpport=" + RemoteDevicePort + " HTTP/1.1\r\n");
            }

            if (!this._EDDeviceUtil.SendCgiToDevice(this.IPAddress, (int)WebPort, Encoding.ASCII.GetString(SendBytes), true))
            {
                return false;
            }
            return true;
        }

        public bool StopTunnel (int PortIndex)
        {
            // Tunnel control requests use the same 1-based port numbering as SetupTunnel.
            byte[] SendBytes = Encoding.ASCII.GetBytes ("GET /tunnel.cgi?port=" + (PortIndex + 1) + "&Stop=Stop+Tunnelling HTTP/1.1\r\n");
            if (!this._EDDeviceUtil.SendCgiToDevice (this.IPAddress, (int)WebPort, Encoding.ASCII.GetString (SendBytes), true))
            {
                   return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same 1-based numbering as StopTunnel, so index 0 is sent as port=1.
        /// </summary>
        public bool ConnectTunnel (int PortIndex)
        {
            byte[] SendBytes = Encoding.ASCII.GetBytes ("GET /tunnel.cgi?port=" + (PortIndex + 1) + "&Connect=Connect HTTP/1.1\r\n");

            if (!this._EDDeviceUtil.SendCgiToDevice (this.IPAddress, (int)WebPort, Encoding.ASCII.GetString (SendBytes), true)) 
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns only the send result. The port's TunnelMode here is not updated until the next
        /// port read.
        /// </summary>
        public bool DisconnectTunnel (int PortIndex)
        {
            byte[] SendBytes = Encoding.ASCII.GetBytes ("GET /tunnel.cgi?port=" + (PortIndex + 1) + "&Disconnect=Disconnect HTTP/1.1\r\n");
            if (!this._EDDeviceUtil.SendCgiToDevice (this.IPAddress, (int)WebPort, Encoding.ASCII.GetString (SendBytes), true)) 
            {
                return false;
            }
            return true;
        }
    }
}
