/*
 * A Windows Forms user control that keeps a dictionary of EDDevice objects keyed by upper-case MAC
 * address and shows it as a grouped ListView whose columns depend on the view mode. Devices come
 * from three sources. UDP discovery starts one thread per find, builds the device and passes it to
 * AddDeviceManually. A background scan reads installed driver nodes from the registry. Two
 * monitors report devices stuck in upgrade or reporting asserts. Device events and monitor
 * callbacks arrive on other threads, and their handlers Invoke onto the UI thread, where
 * _UpdateDeviceState picks each row's group and status text. Rows are found again by MAC, by IP
 * plus model, or by IP plus web port for port-forwarded devices, so the subitem order used when
 * rows are built must match every lookup. A context menu is rebuilt each time it opens, with
 * per-port COM and tunnelling entries for the selected device.
 */
namespace cytaVel
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using System.Net;
    using System.Reflection;
    using System.IO;
    using System.Threading;
    using xDeviceToolsLib;
    using System.Text;
    using System.Linq;

    /// <summary>
    /// Each row has five subitems in every view. Outside Tile they are name, status, model, IP and
    /// MAC. In Tile they are name, model, IP, status and MAC, so the MAC is at index 4 in both
    /// layouts and Tile has no column for it. An upgrade-mode row instead puts the MAC at index 0,
    /// the upgrade text at index 1 and empty strings after them.
    /// </summary>
    public class EDDeviceList : UserControl
    {
        /// <summary>
        /// The device last matched to the selected row in lvDevices_SelectedIndexChanged, and null
        /// when nothing is selected. The tunnel, COM-number, refresh and rename actions act on this
        /// field rather than reading the selection again.
        /// </summary>
        private EDDevice _CurrentDevice;
        /// <summary>
        /// Every device the control knows, keyed by the trimmed, upper-cased MAC string. The
        /// stuck-in-upgrade path looks keys up with MacAddress.ToUpper(), and dev_OnRemoveFromList
        /// removes by the MAC as stored on the device.
        /// </summary>
        private Dictionary<string, EDDevice> _Devices = new Dictionary<string, EDDevice>();
        /// <summary>
        /// Registered against a window handle in RegisterMonitoring. Its node-change event runs
        /// _DevNotification_OnDeviceNodeChange.
        /// </summary>
        private DeviceNotification _DevNotification = new DeviceNotification();
        /// <summary>
        /// Set by DetectInstalledDevices. CancelAllOperations waits 200 ms on this thread and on
        /// the rescan thread below before aborting them.
        /// </summary>
        private Thread _DetectInstalledDevicesThread;
        private Thread _RescanDeviceDriverForDeviceThread;
        /// <summary>
        /// Created in the constructor. Its found, finished and remove events are the discovery path
        /// into this list.
        /// </summary>
        private EDUdpDeviceFinder _EDUdpDeviceFinder;
        /// <summary>
        /// The stored layout. ChangeView compares against it to skip a switch to the same mode.
        /// </summary>
        private ViewModeType _ViewMode = ViewModeType.ViewModeTiles;

        /// <summary>
        /// Lower-cased hardware ids from the driver INF, with their prefix rewritten.
        /// AddDeviceManually drops any device whose lower-cased model number is not in this list.
        /// </summary>
        List<string> KnownModelList = new List<string>();
        /// <summary>
        /// Both monitors are started in RegisterMonitoring and stopped in CancelAllOperations. The
        /// stuck-in-upgrade monitor is also stopped and restarted by SuspendAllOperations and
        /// ResumeAllOperations.
        /// </summary>
        private MonitorStuckInUpgrade _StuckInUpgradeMonitor = new MonitorStuckInUpgrade();
        private AssertMessageMonitor _AssertMessageMonitor = new AssertMessageMonitor();

        private ListViewColumnSorter lstviewColumnSorter;
        DhcpService _DhcpService = new DhcpService();

        /// <summary>
        /// One tooltip is shared by the assert popup and the row click popup. CancelAllOperations
        /// and a move of the list hide it.
        /// </summary>
        ToolTip _tooptip = new ToolTip();

        private IContainer components;
        private GradiantPanel gradiantPanel1;
        private EDListViewCtrl lvDevices;
        private ColumnHeader colIP;
        private ColumnHeader colMacAddress;
        private ColumnHeader colStatus;
        private ColumnHeader colModel;
        private ColumnHeader colName;
        private ImageList ilDevices;
        private ContextMenuStrip cmenuDevice;
        private ToolStripMenuItem installDriverToolStripMenuItem;
        private ToolStripMenuItem removeDriverToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem locateDeviceToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem rebootDeviceToolStripMenuItem;
        private ImageList ilState;
        private ImageList imageList1;
        private ToolStripMenuItem changeDeviceNameToolStripMenuItem;
        private ToolStripMenuItem changeDeviceIPStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem enableDeviceToolStripMenuItem;
        private ImageList imageDriverStatus;
        private ToolStripMenuItem deviceDetailsToolStripMenuItem;
        private ToolStripMenuItem refreshToolStripMenuItem;
        private ToolStripMenuItem upgradeToolstripMenuItem;

        /// <summary>
        /// Raised with the matched device on selection and after row refreshes. It is raised with
        /// null when the selection is cleared or the view changes, so handlers must accept null.
        /// </summary>
        public event OnDeviceSelectHandler OnDeviceSelect;
        public event OnStatusMessageHandler OnStatusMessage;
        /// <summary>
        /// Raised after each row population, state update or dictionary addition. One device change
        /// can raise it several times.
        /// </summary>
        public event OnDeviceListChangedHandler OnDeviceListChanged;
        public event OnFinishFindDeviceHandler OnFinishFindDevice;

        /// <summary>
        /// Set by CheckForUpdate or from outside, and readable only inside the class. While it is
        /// null, devices merged by AddDeviceManually keep their firmware-update flags unchanged.
        /// </summary>
        public edUpdateInfo UpdateInfo { private get; set; }

        /// <summary>
        /// Sets up the sorter and the four groups, hooks up UDP discovery, then reads the driver
        /// INF to fill KnownModelList. A failure while setting up discovery is logged and
        /// swallowed, so the INF read still runs.
        /// </summary>
        public EDDeviceList()
        {
            this.InitializeComponent();
            this.lstviewColumnSorter = new ListViewColumnSorter();
            this.lvDevices.ListViewItemSorter = this.lstviewColumnSorter;
            // The first string is the group key that _UpdateDeviceState and the row builders look
            // up; the second is the header the user sees.
            this.lvDevices.Groups.Add(new ListViewGroup("InstalledOnline", "Online - Virtual COM Port Installed"));
            this.lvDevices.Groups.Add(new ListViewGroup("NotInstalledOnline", "Online - Virtual COM Port Not Installed"));
            this.lvDevices.Groups.Add(new ListViewGroup("InstalledOffline", "Offline"));
            this.lvDevices.Groups.Add(new ListViewGroup("StuckInUpgrade", "Devices requiring Firmware Upgrade"));


            try
            {
                this._EDUdpDeviceFinder = new EDUdpDeviceFinder();
                // Found, finished and remove events from the finder come in through these three
                // handlers.
                this._EDUdpDeviceFinder.OnDeviceFound += new EDUdpDeviceFinder.OnDeviceFoundHandler(this.EDUdpDeviceFinder_OnDeviceFound);
                this._EDUdpDeviceFinder.OnFinished += new EDUdpDeviceFinder.OnFinishedHandler(this.EDUdpDeviceFinder_OnFinished);
                this._EDUdpDeviceFinder.OnDeviceRemove += new EDUdpDeviceFinder.OnDeviceRemoveHandler(_EDUdpDeviceFinder_OnDeviceRemove);
                TraceLogger.LogInfo("EDUdpDeviceFinder initialised successfully.", "EDDeviceList", "EDDeviceList");

                OperatingSystem os = Environment.OSVersion;

                // On NT 5.0 only the stored mode becomes Icon. lvDevices.View keeps the value set
                // in InitializeComponent until ChangeView runs with a different mode.
                if ((os.Platform == PlatformID.Win32NT) && (os.Version.Major == 5) && (os.Version.Minor == 0))
                    this._ViewMode = ViewModeType.ViewModeIcon;
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "EDDeviceList");
                TraceLogger.LogError(ex, "EDDeviceList", "EDDeviceList");
            }

            DeviceUtils du = new DeviceUtils();
            string strModulePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Hardware ids come from Driver\BbIBus.inf next to the executing assembly.
            // _DetectInstalledDevicesThreadFunction reads the same file.
            List<string> DriverHardwareIds = du.GetHwIdFromInfFile(strModulePath + @"\Driver\BbIBus.inf");

            foreach (string id in DriverHardwareIds)
            {
                // An id such as ROOT\ED204 becomes ed-204 after lower-casing and the prefix swap.
                // That form is compared with lower-cased model numbers.
                string hwId = id.ToLower();
                hwId = hwId.Replace(@"root\ed", "ed-");
                hwId = hwId.Replace(@"root\bb", "bb-");
                KnownModelList.Add(hwId);

                TraceLogger.LogInfo("Known Device Model : " + hwId);
            }
        }

        /// <summary>
        /// Reloads info for the first device whose UniqueDeviceName matches the removed name. A
        /// load error on that device is swallowed, and the loop then moves on to the next device.
        /// </summary>
        private void _EDUdpDeviceFinder_OnDeviceRemove(string UniqueDeviceName)
        {
            foreach (EDDevice dev in this._Devices.Values)
            {
                try
                {
                    if (dev.UniqueDeviceName == UniqueDeviceName)
                    {
                        dev.LoadDeviceInfo();
                        break;
                    }
                }
                catch (Exception)
                {
                    //eat it
                }
            }
        }

        /// <summary>
        /// Stops discovery, the monitors, the two worker threads and every device's operations. The
        /// thread and per-device steps swallow their own failures so the later steps still run. The
        /// method returns true whenever it reaches the end.
        /// </summary>
        public bool CancelAllOperations()
        {
            TraceLogger.LogInfo("Unloading....", "EDDeviceList", "CancelAllOperations");
            this._EDUdpDeviceFinder.StopFindingDevice();
            _tooptip.Hide(this);
            if (this._AssertMessageMonitor != null)
                this._AssertMessageMonitor.Stop();
            if (this._StuckInUpgradeMonitor != null)
                this._StuckInUpgradeMonitor.Stop();

            try
            {
                if ((this._DetectInstalledDevicesThread != null) && (this._DetectInstalledDevicesThread.IsAlive))
                {
                    // The thread gets 200 ms to finish on its own before it is aborted.
                    this._DetectInstalledDevicesThread.Join(200);
                    this._DetectInstalledDevicesThread.Abort();
                }
            }
            catch (Exception)
            {
                // eat it
            }
            try
            {
                if ((this._RescanDeviceDriverForDeviceThread != null) && (this._RescanDeviceDriverForDeviceThread.IsAlive))
                {
                    this._RescanDeviceDriverForDeviceThread.Join(200);
                    this._RescanDeviceDriverForDeviceThread.Abort();
                }
            }
            catch (Exception)
            {
                // eat it
            }

            // Each device's cancel runs in its own try, so one failing device does not stop the
            // rest.
            foreach (EDDevice dev in this._Devices.Values)
            {
                try
                {
                    dev.CancelAllOperations();
                }
                catch (Exception)
                {
                    // eat it
                }
            }

            TraceLogger.LogInfo("Unloading....Done", "EDDeviceList", "CancelAllOperations");
            return true;
        }


        /// <summary>
        /// Returns the live dictionary. The wizards are given it this way and see the same entries
        /// as this control.
        /// </summary>
        public Dictionary<string, EDDevice> Devices
        {
            get
            {
                return this._Devices;
            }
        }

        /// <summary>
        /// Asks the UDP finder directly; no state of this control is checked.
        /// </summary>
        public bool IsFindDevicePossible()
        {
            return this._EDUdpDeviceFinder.IsFindDevicePossible();
        }

        /// <summary>
        /// Only devices in the Online state are counted. Assert, Offline and StuckInUpgrade devices
        /// are not.
        /// </summary>
        public int GetNumberOfOnlineDevices()
        {
            int count = 0;
            foreach (EDDevice dev in this._Devices.Values)
            {
                if (dev.DeviceState == DeviceStateType.Online)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Setting the property goes through ChangeView, which rebuilds every row.
        /// </summary>
        public ViewModeType ViewMode
        {
            get
            {
                return this._ViewMode;
            }
            set
            {
                ChangeView(value);
            }
        }

        /// <summary>
        /// True for List, Details and SmallIcon. EDDevice.GetDeviceIcon gets this flag each time a
        /// row image is made or replaced.
        /// </summary>
        public bool IsSmallIcon()
        {
            if ((this.lvDevices.View == View.List) || (this.lvDevices.View == View.Details) || (this.lvDevices.View == View.SmallIcon))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Switches layout by clearing the selection, clearing the image list, rebuilding the
        /// columns for the new view and re-adding a row for each device. Rows are rebuilt from
        /// scratch because the subitem order differs between Tile and the other views.
        /// </summary>
        public void ChangeView(ViewModeType newView)
        {
            if (this._ViewMode == newView)
                return;

            // Listeners get OnDeviceSelect(null) first, because the rows about to be cleared
            // include the selected one.
            this.Dev_OnSelectDevice(null);
            this._ViewMode = newView;
            // Images are cleared here and again after the switch. Each rebuilt row adds a fresh
            // image, so image indices start again from 0.
            this.ilDevices.Images.Clear();
            // Locks on the control itself around the rebuild. ChangeView is the only method in
            // this class that takes this lock.
            lock (this)
            {
                switch (newView)
                {
                    case ViewModeType.ViewModeList:
                        this.lvDevices.View = View.List;
                        // List and Details use 32-pixel images; Icon and Tiles use 48.
                        this.ilDevices.ImageSize = new Size(32, 32);
                        this.lvDevices.LabelWrap = true;
                        break;
                    case ViewModeType.ViewModeDetails:
                        this.lvDevices.View = View.Details;
                        this.ilDevices.ImageSize = new Size(32, 32);
                        this.lvDevices.LabelWrap = true;
                        break;
                    case ViewModeType.ViewModeIcon:
                        this.lvDevices.View = View.LargeIcon;
                        this.ilDevices.ImageSize = new Size(48, 48);
                        this.lvDevices.LabelWrap = true;
                        break;
                    case ViewModeType.ViewModeTiles:
                        this.lvDevices.View = View.Tile;
                        this.ilDevices.ImageSize = new Size(48, 48);
                        this.lvDevices.LabelWrap = false;
                        OperatingSystem os = Environment.OSVersion;
                        // On NT 5.0 a request for Tiles falls back to large icons with label
                        // wrapping, while _ViewMode still records Tiles.
                        if ((os.Platform == PlatformID.Win32NT) && (os.Version.Major == 5) && (os.Version.Minor == 0))
                        {
                            this.lvDevices.View = View.LargeIcon;
                            this.ilDevices.ImageSize = new Size(48, 48);
                            this.lvDevices.LabelWrap = true;
                        }
                        break;
                }
                this.lvDevices.Visible = true;
                this.lvDevices.Items.Clear();
                this.lvDevices.Columns.Clear();
                this.ilDevices.Images.Clear();
                // Columns follow the subitem order of the rows in both layouts. The keys Name, IP
                // and MAC are what the ArrangeBy methods look up, and Tile has no MAC column.
                if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                {
                    // The first column is 200 pixels wide in both layouts.
                    this.lvDevices.Columns.Add("Name", "DeviceName", 0xc8);
                    this.lvDevices.Columns.Add("Status", "Status", 80);
                    this.lvDevices.Columns.Add("Model", "Model", 80);
                    this.lvDevices.Columns.Add("IP", "IP Address", 100);
                    this.lvDevices.Columns.Add("MAC", "MAC Address", 120);
                }
                else
                {
                    this.lvDevices.Columns.Add("Name", "DeviceName", 0xc8);
                    this.lvDevices.Columns.Add("Model", "Model", 80);
                    this.lvDevices.Columns.Add("IP", "IP Address", 100);
                    this.lvDevices.Columns.Add("Status", "Status", 80);
                }
                // bExist is false here. Each device therefore gets a new row, unless a row tagged
                // with its MAC already exists, and also a fresh driver detection.
                foreach (EDDevice dev in this._Devices.Values)
                    this._PopulateDeviceInListview(dev, false);
            }
        }

        /// <summary>
        /// Starts UDP discovery. Completion arrives later through EDUdpDeviceFinder_OnFinished.
        /// Errors are logged as warnings, and the method returns true in every case.
        /// </summary>
        public bool FindDevice()
        {
            TrayNotification.Info("Start finding device.");

            try
            {
                if (this.OnStatusMessage != null)
                    this.OnStatusMessage("Searching Ethernet to IO Devices.....");

                this._EDUdpDeviceFinder.FindDevices();

                if (this.OnStatusMessage != null)
                    this.OnStatusMessage("Searching Ethernet to IO Devices.....");

                // The taskbar bar is filled and set to the intermediate state.
                // EDUdpDeviceFinder_OnFinished sets it back to NoProgress.
                Win7TaskBar.SetProgressBarValue(100, 100);
                Win7TaskBar.SetProgressBarState(Win7TaskBar.ProgressBarState.Intermediate);
            }
            catch (Exception ex)
            {
                TraceLogger.LogWarning("Exception throw.", "EDDeviceList", "FindDevice");
                TraceLogger.LogWarning(ex.Message, "EDDeviceList", "FindDevice");
            }

            return true;
        }

        /// <summary>
        /// Stops discovery. A failure is logged as a warning and not passed on.
        /// </summary>
        public void CancelFindDevice()
        {
            try
            {
                this._EDUdpDeviceFinder.StopFindingDevice();
            }
            catch (Exception ex)
            {
                TraceLogger.LogWarning("Exception throw.", "EDDeviceList", "CancelFindDevice");
                TraceLogger.LogWarning(ex.Message, "EDDeviceList", "CancelFindDevice");
            }
        }

        /// <summary>
        /// Starts the installed-device scan on a background thread and returns at once. Rows appear
        /// as the thread Invokes them in. Calling it again replaces the field, so
        /// CancelAllOperations can only stop the latest scan thread.
        /// </summary>
        public bool DetectInstalledDevices()
        {
            this._DetectInstalledDevicesThread = new Thread(new ParameterizedThreadStart(this._DetectInstalledDevicesThreadFunction));
            this._DetectInstalledDevicesThread.Name = "_DetectInstalledDevicesThread";
            this._DetectInstalledDevicesThread.IsBackground = true;
            this._DetectInstalledDevicesThread.Start();

            return true;
        }

        /// <summary>
        /// Merges a device into the list. Unknown models are dropped. A device that _IsSameDevice
        /// matches to an existing entry updates that entry; any other device is added with a new
        /// row. It is called from worker threads by the UDP path, so all row work sits in three
        /// delegates run through Invoke. The delegates capture the newDevice variable itself, so
        /// once it is reassigned to the existing entry they act on that entry.
        /// </summary>
        public void AddDeviceManually(EDDevice newDevice, bool ShowMessageBox)
        {
            // The dictionary entry and hooks come first, then the row, and only then the Online
            // state. The row is built while the device still has its incoming state, so a
            // stuck-in-upgrade device gets the upgrade-mode layout.
            MethodInvoker CreateNewDevice = delegate
            {
                _AddNewDeviceInDevicesList(newDevice);
                _PopulateDeviceInListview(newDevice, false);

                newDevice.DeviceState = DeviceStateType.Online;
                // The row is found by its MAC, in the first column of an upgrade-mode row and
                // in the last of any other; if none has it, idx stays 0 and the first row is
                // selected.
                int idx = 0;
                foreach (ListViewItem item in lvDevices.Items)
                {
                    if ((String.Compare(item.SubItems[0].Text, newDevice.MacAddress, true) == 0) || (String.Compare(item.SubItems[4].Text, newDevice.MacAddress, true) == 0))
                    {
                        idx = item.Index;
                        break;
                    }
                }
                lvDevices.Focus();
                // The row is selected only for the manual-add path, where ShowMessageBox is true.
                // Discovery adds only focus the list.
                if (ShowMessageBox == true)
                    lvDevices.Items[idx].Selected = true;

                // The firmware check runs only after CheckForUpdate has fetched update info.
                if (UpdateInfo != null)
                {
                    string FirmwareUpdateFile;
                    newDevice.FirmwareUpdateAvailable = UpdateInfo.IsFirmwareUpdateAvailable(newDevice, out FirmwareUpdateFile);
                    newDevice.FirmwareUpdateFile = FirmwareUpdateFile;
                }
            };
            // Refreshes the row of an existing entry in place. Any failure is swallowed.
            MethodInvoker PopulateDevice = delegate
            {
                try
                {
                    _PopulateDeviceInListview(newDevice, true);

                    if (UpdateInfo != null)
                    {
                        string FirmwareUpdateFile;
                        newDevice.FirmwareUpdateAvailable = UpdateInfo.IsFirmwareUpdateAvailable(newDevice, out FirmwareUpdateFile);
                        newDevice.FirmwareUpdateFile = FirmwareUpdateFile;
                    }
                }
                catch (Exception)
                {
                    // eat it
                }
            };
            // The same MAC-based row selection as CreateNewDevice, used after an existing entry
            // was matched.
            MethodInvoker ShowMessage = delegate
            {
                int idx = 0;
                foreach (ListViewItem item in lvDevices.Items)
                {
                    if ((String.Compare(item.SubItems[0].Text, newDevice.MacAddress, true) == 0) || (String.Compare(item.SubItems[4].Text, newDevice.MacAddress, true) == 0))
                    {
                        idx = item.Index;
                        break;
                    }
                }
                lvDevices.Focus();
                if (ShowMessageBox == true)
                    lvDevices.Items[idx].Selected = true;
            };

            try
            {
                // The match is exact after lower-casing. For example, model number ED-204 passes
                // only if KnownModelList holds ed-204.
                if (KnownModelList.Contains(newDevice.ModelNumber.ToLower()) == false)
                {
                    TraceLogger.LogInfo(newDevice.DeviceUrl + " is not known device.", "EDDeviceList", "AddDeviceManually");
                    return;
                }

                // A copy is walked, since _IsSameDevice may drop an entry from _Devices.
                foreach (EDDevice d in new List<EDDevice>(_Devices.Values))
                {
                    if (_IsSameDevice(d, newDevice))
                    {
                        // An explicit add of a device that is already Online only reports it and
                        // selects its row; no fields are copied.
                        if (ShowMessageBox && d.DeviceState == DeviceStateType.Online)
                        {
                            MessageBox.Show(this, "Device Already Exists. (IP:" + newDevice.IPAddress + ")", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            newDevice = d;
                        }
                        else
                        {
                            // Otherwise the incoming name, IP, MAC and model overwrite the stored
                            // ones.
                            d.DeviceName = newDevice.DeviceName;
                            d.IPAddress = newDevice.IPAddress;
                            d.MacAddress = newDevice.MacAddress;
                            d.ModelNumber = newDevice.ModelNumber;

                            // Worked case: if LastSeen was 20 s ago, the entry reloads its info,
                            // re-detects its driver and refreshes its row. If it was 5 s ago, the
                            // entry is only marked Online and the method returns without touching
                            // the row or the selection.
                            if (DateTime.Now.Subtract(d.LastSeen).TotalSeconds >= 15)
                            {
                                d.DeviceState = DeviceStateType.Online;
                                newDevice = d;
                                d.LoadDeviceInfo();
                                d.DetectDeviceDriver();
                                this.Invoke(PopulateDevice);
                            }
                            else
                            {
                                d.DeviceState = DeviceStateType.Online;
                                newDevice = d;
                                return;
                            }
                        }
                        // Reached after the message box or after a refresh, so the matched row
                        // gets focus and, for manual adds, is selected.
                        this.Invoke(ShowMessage);
                        return;
                    }
                }
                // No entry matched, so the device is added as new.
                this.Invoke(CreateNewDevice);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDDeviceList", "AddDeviceManually");
            }
        }

        /// <summary>
        /// Sorts ascending on the column keyed Name through the shared sorter.
        /// </summary>
        public void ArrangeByDeviceName()
        {
            this.lstviewColumnSorter.SortColumn = this.lvDevices.Columns["Name"].Index;
            this.lstviewColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
            this.lvDevices.Sort();
        }

        /// <summary>
        /// Sorts ascending on the column keyed IP. The sorter compares the text of that column.
        /// </summary>
        public void ArrangeByIpAddress()
        {
            this.lstviewColumnSorter.SortColumn = this.lvDevices.Columns["IP"].Index;
            this.lstviewColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
            this.lvDevices.Sort();
        }

        /// <summary>
        /// Sorts ascending on the column keyed MAC. Only the non-Tile layouts have a column with
        /// that key.
        /// </summary>
        public void ArrangeByMacAddress()
        {
            this.lstviewColumnSorter.SortColumn = this.lvDevices.Columns["MAC"].Index;
            this.lstviewColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
            this.lvDevices.Sort();
        }

        /// <summary>
        /// Marks the device with the reported MAC as crashed, shows the message beside its row and
        /// appends a line to assert.dat next to the executable. An unknown MAC is only written to
        /// the file. The whole handler runs on the UI thread through Invoke, and all errors are
        /// swallowed.
        /// </summary>
        private void _AssertMessageMonitor_OnAssertMessage(string IPAddress, string MacAddress, string Message)
        {
            MethodInvoker HandleAssertMessage = delegate
            {
                try
                {

                    EDDevice foundDev = null;
                    bool bExist = false;
                    foreach (EDDevice dev in this._Devices.Values)
                    {
                        // The MAC comparison here is exact and case-sensitive, unlike most lookups
                        // in this class.
                        if (dev.MacAddress == MacAddress)
                        {
                            foundDev = dev;
                            bExist = true;
                            break;
                        }
                    }

                    if (bExist == false)
                    {
                        string strModulePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        // Each line holds the time, IP, MAC and message joined by ##-##, appended
                        // in ASCII. For an unknown device the IP and MAC are the ones the monitor
                        // reported.
                        TextWriter tw = new StreamWriter(strModulePath + @"\assert.dat", true, System.Text.Encoding.ASCII);
                        tw.WriteLine(DateTime.Now.ToString() + "##-##" + IPAddress + "##-##" + MacAddress + "##-##" + Message);
                        tw.Close();
                        return;
                    }


                    // The state becomes Assert before the row update. _UpdateDeviceState has no
                    // Assert branch, so the row keeps its group and its status text is set to
                    // empty.
                    foundDev.DeviceState = DeviceStateType.Assert;
                    foundDev.AssertMessage = Message;
                    this._UpdateDeviceState(foundDev, foundDev.DeviceState, foundDev.DriverState);

                    ListViewItem lvItem = this._GetListViewItem(foundDev);

                    _tooptip.IsBalloon = false;
                    _tooptip.UseFading = true;
                    _tooptip.AutoPopDelay = 1000;
                    _tooptip.ShowAlways = false;
                    _tooptip.UseAnimation = true;
                    _tooptip.ToolTipTitle = "Device Crash - MAC Address:" + foundDev.MacAddress;
                    // The popup is placed at the row's position for 3000 ms. If the device has no
                    // row, the exception is swallowed and no log line is written.
                    _tooptip.Show(Message, this, lvItem.Position, 3000);

                    string strModulePath2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    TextWriter tw2 = new StreamWriter(strModulePath2 + @"\assert.dat", true, System.Text.Encoding.ASCII);
                    tw2.WriteLine(DateTime.Now.ToString() + "##-##" + foundDev.IPAddress + "##-##" + foundDev.MacAddress + "##-##" + Message);
                    tw2.Close();
                }
                catch (Exception)
                {

                }

            };

            this.Invoke(HandleAssertMessage);
        }

        /// <summary>
        /// Handles a report of a device stuck in upgrade. It creates or reuses the entry, sets its
        /// model and firmware type and puts it in the StuckInUpgrade state. Only a device new to
        /// both the dictionary and the list also gets a row here.
        /// </summary>
        private void _StuckInUpgradeMonitor_OnDeviceFound(string MacAddress, string DeviceModel, string DeviceType)
        {
            MethodInvoker HandleStuckDevice = delegate
            {
                bool bFound = false;
                EDDevice dev = null;
                try
                {
                    // Keys are upper-case MACs, so the reported MAC is upper-cased for both
                    // checks.
                    if (this._Devices.ContainsKey(MacAddress.ToUpper()) == true)
                    {
                        bFound = true;

                        if (this._Devices.TryGetValue(MacAddress.ToUpper(), out dev) == true)
                        {
                            // A report for a device that is in the middle of an upgrade is
                            // ignored.
                            if (dev.DeviceStatus == DeviceStatusType.Upgrading)
                                return;
                        }
                    }

                    if (bFound == false)
                    {
                        // A new device gets only the removal hook here. The full set of hooks
                        // comes from _AddNewDeviceInDevicesList below.
                        dev = new EDDevice();
                        dev.OnRemoveFromList += new EDDevice.OnRemoveFromListHandler(dev_OnRemoveFromList);
                    }

                    dev.SetDeviceStuckInUpgrade(MacAddress.ToUpper());
                    // An empty model leaves Model and ModelNumber as they were.
                    if (DeviceModel != "")
                    {
                        dev.Model = DeviceModel;
                        dev.ModelNumber = DeviceModel;
                    }
                    // T and R3 map to firmware type T; R2 and every other value map to S. The
                    // letter is appended to the model in the status text: model ED-204 with R3
                    // shows 'Please upgrade firmware for ED-204T'.
                    if ((DeviceType == "T") || (DeviceType == "R3"))
                        dev.FirmwareType = "T";
                    else if (DeviceType == "R2")
                        dev.FirmwareType = "S";
                    else
                        dev.FirmwareType = "S";

                    // A row that already carries this MAC also counts as found, so no second
                    // dictionary entry or row is added.
                    ListViewItem lvItem = this._GetListViewItem(dev);
                    if (lvItem != null)
                        bFound = true;

                    if (!bFound)
                        this._AddNewDeviceInDevicesList(dev);

                    dev.DeviceState = DeviceStateType.StuckInUpgrade;

                    // For a device already known, only its fields and state are set in this
                    // method; no row update is made here.
                    if (!bFound)
                    {
                        this._PopulateDeviceInListview(dev, bFound);
                        this._UpdateDeviceState(dev, dev.DeviceState, dev.DriverState);
                    }
                }
                catch (Exception)
                {
                    //eat it
                }
            };
            // Invoke throws when the control has no window handle; that failure is swallowed.
            try
            {
                this.Invoke(HandleStuckDevice);
            }
            catch (Exception)
            {
                //eat it
            }
        }

        /// <summary>
        /// Drops the device's row and dictionary entry unless it is upgrading. The dictionary key
        /// used is the MAC as stored on the device.
        /// </summary>
        void dev_OnRemoveFromList(EDDevice dev)
        {
            MethodInvoker HandleDeviceRemove = delegate
            {
                if (dev.DeviceStatus != DeviceStatusType.Upgrading)
                {
                    ListViewItem lvItem = this._GetListViewItem(dev);
                    lvDevices.Items.Remove(lvItem);
                    _Devices.Remove(dev.MacAddress);
                }
            };
            this.Invoke(HandleDeviceRemove);
        }

        /// <summary>
        /// Handles a device found by UDP. A new thread per find contacts the device, builds an
        /// EDDevice and merges it through AddDeviceManually without message boxes, so several adds
        /// can run at the same time.
        /// </summary>
        private void EDUdpDeviceFinder_OnDeviceFound(IPAddress newIP, string DocUrl, string strUniqueName)
        {
            try
            {
                Thread t = new Thread(new ThreadStart(delegate
                {
                    try
                    {
                        // Only the port of the description URL is used. The address comes from the
                        // sender.
                        Uri docUri = new Uri(DocUrl);

                        AddDeviceManually odm = new AddDeviceManually();



                        // A device outside the local segment gets a route added before it is
                        // contacted.
                        if (EDDeviceUtil.IsSameNetworkSegment(newIP.ToString()) == false)
                        {
                            TraceLogger.LogVerbose(newIP.ToString() + " to add new route", "EDPanel", "EDUdpDeviceFinder_OnDeviceFound");
                            EDDeviceUtil du = new EDDeviceUtil();
                            du.AddRoute(newIP.ToString());
                        }
                        // AddDevice returns null when no device was built. The thread then logs
                        // and ends.
                        EDDevice newDevice = odm.AddDevice(newIP.ToString(), docUri.Port);

                        if (newDevice == null)
                        {
                            TraceLogger.LogVerbose("Out - (possibly user cancelled)", "EDPanel", "EDUdpDeviceFinder_OnDeviceFound");
                            return;
                        }
                        newDevice.DeviceState = DeviceStateType.Online;
                        // With ShowMessageBox false, a known device is updated without a dialog
                        // and nothing is selected.
                        this.AddDeviceManually(newDevice, false);
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.LogError(ex, "EDDeviceList", "EDUdpDeviceFinder_OnDeviceFound");
                    }
                }));
                t.Name = "UdpDeviceFinder AddNewDevice Thread";
                t.Start();
            }
            catch (Exception ex)
            {

                TraceLogger.LogError(ex, "EDDeviceList", "EDFinder_OnDeviceFound");
            }
        }

        /// <summary>
        /// Runs on the UI thread. It reports Idle, raises OnFinishFindDevice and clears the taskbar
        /// progress set by FindDevice.
        /// </summary>
        private void EDUdpDeviceFinder_OnFinished()
        {
            MethodInvoker FinishFind = delegate
            {
                TraceLogger.LogInfo("Finished finding device.", "EDDeviceList", "EDUdpDeviceFinder_OnFinished");

                if (this.OnStatusMessage != null)
                    this.OnStatusMessage("Idle");

                if (this.OnFinishFindDevice != null)
                    this.OnFinishFindDevice();

                Win7TaskBar.SetProgressBarState(Win7TaskBar.ProgressBarState.NoProgress);
            };
            this.Invoke(FinishFind);
        }

        /// <summary>
        /// Thread body that takes a unique device name. On the UI thread, a matching device in the
        /// middle of an upgrade goes Offline. Any other match is checked and goes Offline only if
        /// the check fails; the first failed check ends the scan.
        /// </summary>
        private void _DeviceRemoveThreadFunction(object o)
        {
            string UniqueDeviceName = o as string;
            if (UniqueDeviceName == null)
                return;

            TraceLogger.LogInfo("UPnP detect remove: " + UniqueDeviceName, "EDDeviceList", "EDFinder_OnDeviceRemove");

            MethodInvoker CheckDeviceRemove = delegate
                {
                    foreach (EDDevice dev in this._Devices.Values)
                    {
                        if (dev.UniqueDeviceName == UniqueDeviceName)
                        {
                            if (dev.DeviceStatus == DeviceStatusType.Upgrading)
                            {
                                dev.DeviceState = DeviceStateType.Offline;
                            }
                            else
                            {
                                if (dev.CheckDeviceOnline(true) == false)
                                {
                                    dev.DeviceState = DeviceStateType.Offline;
                                    return;
                                }
                            }
                        }
                    }
                };
            this.Invoke(CheckDeviceRemove);
        }

        /// <summary>
        /// Reports Idle, sends the online count to the tray, starts an online check per device and
        /// raises OnFinishFindDevice, all on the UI thread.
        /// </summary>
        private void EDFinder_OnFinishedFind()
        {
            MethodInvoker FinishFind = delegate
                {
                    if (this.OnStatusMessage != null)
                        this.OnStatusMessage("Idle");

                    // The count is taken before this round's online checks start, so it uses the
                    // states from before them.
                    TrayNotification.Info(this.GetNumberOfOnlineDevices().ToString() + " online devices found.");

                    this._CheckAllDeviceOnline();

                    if (this.OnFinishFindDevice != null)
                        this.OnFinishFindDevice();
                };
            this.Invoke(FinishFind);
        }

        /// <summary>
        /// Rewrites rows that still show the old MAC, then runs a full populate for the device.
        /// </summary>
        private void Dev_OnDeviceMacAddressChange(EDDevice dev, string OldMacAddress)
        {
            MethodInvoker ChangeMacAddressValue = delegate
                {
                    foreach (ListViewItem item in this.lvDevices.Items)
                    {
                        // Rows of a stuck device are matched on subitem 0 and other rows on
                        // subitem 4, which is the MAC in both layouts. The subitem indices for
                        // model and IP then follow the view.
                        if (dev.DeviceState != DeviceStateType.StuckInUpgrade)
                        {
                            if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                            {
                                if (String.Compare(OldMacAddress, item.SubItems[4].Text, true) == 0)
                                {
                                    item.SubItems[4].Text = dev.MacAddress;
                                    item.SubItems[0].Text = dev.DeviceName;
                                    item.SubItems[2].Text = dev.ModelNumber;
                                    item.SubItems[3].Text = dev.IPAddress;
                                }
                            }
                            else
                            {
                                if (String.Compare(OldMacAddress, item.SubItems[4].Text, true) == 0)
                                {
                                    item.SubItems[4].Text = dev.MacAddress;
                                    item.SubItems[0].Text = dev.DeviceName;
                                    item.SubItems[1].Text = dev.ModelNumber;
                                    item.SubItems[2].Text = dev.IPAddress;
                                    item.SubItems[4].Text = dev.MacAddress;
                                }
                            }
                        }
                        else
                        {
                            if (String.Compare(OldMacAddress, item.SubItems[0].Text, true) == 0)
                            {
                                item.SubItems[0].Text = dev.MacAddress;
                            }
                        }
                    }
                    // The populate runs with bExist true. It rewrites the row from the device
                    // again and raises OnDeviceListChanged.
                    this._PopulateDeviceInListview(dev, true);
                };

            try
            {
                this.Invoke(ChangeMacAddressValue);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "Dev_OnDeviceMacAddressChange");
                TraceLogger.LogError(ex, "EDDeviceList", "Dev_OnDeviceMacAddressChange");
            }

        }

        /// <summary>
        /// Only marshals the state change to _UpdateDeviceState on the UI thread. Invoke failures
        /// are logged.
        /// </summary>
        private void d_OnDeviceStateChange(EDDevice dev, DeviceStateType State, DeviceDrverStateType DriverState)
        {
            MethodInvoker UpdateDeviceState = delegate
            {
                this._UpdateDeviceState(dev, State, DriverState);
            };

            try
            {
                this.Invoke(UpdateDeviceState);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "d_OnDeviceStateChange");
                TraceLogger.LogError(ex, "EDDeviceList", "d_OnDeviceStateChange");
            }
        }

        /// <summary>
        /// Sets the status text only; the group is left unchanged here.
        /// </summary>
        private void d_OnDeviceDriverRemoveStarted(EDDevice dev)
        {
            _UpdateListViewStatusColumn(dev, "Removing driver...");
        }

        private void d_OnDeviceDriverRemoveFinished(EDDevice dev)
        {
            _UpdateListViewStatusColumn(dev, "Reloading info...");
            TrayNotification.Info("Driver for '" + dev.DeviceName + "' removed.");
        }

        private void d_OnDeviceDriverInstall(EDDevice dev)
        {
            _UpdateListViewStatusColumn(dev, "Installing driver...");
        }

        /// <summary>
        /// Reads the state from the device rather than from the event arguments. On success the
        /// tray lists each port as a line such as 'Port1: COM5 (…)' with the port type's enum name
        /// in the brackets.
        /// </summary>
        private void d_OnDeviceDriverInstallFinished(EDDevice dev, bool Success)
        {
            MethodInvoker InstallFinishedDevice = delegate
            {
                this._UpdateDeviceState(dev, dev.DeviceState, dev.DriverState);

                if (Success == true)
                {
                    string strPortList;
                    strPortList = "Successfully installed driver for '" + dev.DeviceName + "'.\r\n\r\n";
                    // Labels count from 1 while Ports is indexed from 0: label Port2 reads
                    // Ports[1].
                    for (int pCnt = 1; pCnt <= dev.Ports.Count; pCnt++)
                    {
                        strPortList += "  Port" + pCnt.ToString() + ": " + dev.Ports[pCnt - 1].PortName + " (" + dev.Ports[pCnt - 1].PortType.ToString() + ")\r\n";
                    }
                    TrayNotification.Info(strPortList);
                }
                else
                {
                    TrayNotification.Error("Error installing driver for '" + dev.DeviceName + "'.");
                }

            };

            try
            {
                this.Invoke(InstallFinishedDevice);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "d_OnDeviceDriverInstallFinished");
                TraceLogger.LogError(ex, "EDDeviceList", "d_OnDeviceDriverInstallFinished");
            }
        }

        private void d_OnDeviceDriverDetectStarted(EDDevice dev)
        {
            _UpdateListViewStatusColumn(dev, "Scanning for driver...");
        }

        /// <summary>
        /// Refreshes the row from the device's current state on the UI thread.
        /// </summary>
        private void d_OnDeviceDriverDetectFinished(EDDevice dev, bool Found, bool DriverProblem)
        {
            MethodInvoker DetectDeviceFinish = delegate
                {
                    this._UpdateDeviceState(dev, dev.DeviceState, dev.DriverState);
                    // Raising the selection again for the current device lets listeners show the
                    // new driver state.
                    if ((this._CurrentDevice == dev) && (this.OnDeviceSelect != null))
                        this.OnDeviceSelect(dev);
                };

            try
            {
                this.Invoke(DetectDeviceFinish);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "d_OnDeviceDriverDetectFinished");
                TraceLogger.LogError(ex, "EDDeviceList", "d_OnDeviceDriverDetectFinished");
            }
        }

        /// <summary>
        /// Skipped at design time. Registration moves to a background thread that sleeps one second
        /// and then Invokes back, so Load returns before registration runs.
        /// </summary>
        private void EDDeviceList_Load(object sender, EventArgs e)
        {
            if (!this.DesignMode)
            {
                Thread RegMonitor = new Thread(RegisterMonitoring);
                RegMonitor.IsBackground = true;
                RegMonitor.Start();
            }

        }
        private void RegisterMonitoring()
        {
            MethodInvoker RegisterDevNotification = delegate
            {
                // Notifications are registered on the parent form's handle when there is one,
                // otherwise on this control's own handle.
                if (this.ParentForm != null)
                    this._DevNotification.Register(this.ParentForm.Handle);
                else
                    this._DevNotification.Register(this.Handle);
                this._DevNotification.OnDeviceNodeChange += new DeviceNotification.OnDeviceNodeChangeHandler(this._DevNotification_OnDeviceNodeChange);

                // Each monitor starts in its own try, so one failing does not stop the other.
                try
                {
                    this._StuckInUpgradeMonitor.OnDeviceFound += new MonitorStuckInUpgrade.OnDeviceFoundHandler(_StuckInUpgradeMonitor_OnDeviceFound);
                    this._StuckInUpgradeMonitor.Start();
                }
                catch (Exception)
                {
                    // eats it
                }

                try
                {
                    this._AssertMessageMonitor.OnAssertMessage += new AssertMessageMonitor.OnAssertMessageHandler(_AssertMessageMonitor_OnAssertMessage);
                    this._AssertMessageMonitor.Start();
                }
                catch (Exception)
                {
                    // eat it
                }

            };
            try
            {
                System.Threading.Thread.Sleep(1000);
                this.Invoke(RegisterDevNotification);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "RegisterMonitoring");
                TraceLogger.LogError(ex, "EDDeviceList", "RegisterMonitoring");
            }

        }

        /// <summary>
        /// Replaces the row's image with a freshly made icon on the UI thread. A device without a
        /// row is skipped.
        /// </summary>
        private void Dev_OnDeviceDriverIconChanged(EDDevice dev)
        {
            MethodInvoker InvalDriverIconChanged =
                delegate
                {
                    ListViewItem lvItem = _GetListViewItem(dev);
                    if (lvItem == null)
                        return;
                    // The lock on ilDevices is the same one used by the other image-list edits in
                    // this class.
                    lock (this.ilDevices)
                    {
                        try
                        {
                            // The index is cleared and restored so the row applies its image again
                            // after the bitmap at that slot was replaced.
                            int imgIdx = lvItem.ImageIndex;
                            this.ilDevices.Images[lvItem.ImageIndex] = dev.GetDeviceIcon(IsSmallIcon());
                            lvItem.ImageIndex = -1;
                            lvItem.ImageIndex = imgIdx;
                        }
                        catch (Exception)
                        {
                            // eat it
                        }
                    }
                };

            try
            {
                this.Invoke(InvalDriverIconChanged);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "Dev_OnDeviceDriverIconChanged");
                TraceLogger.LogError(ex, "EDDeviceList", "Dev_OnDeviceDriverIconChanged");
            }
        }

        /// <summary>
        /// Null tells listeners the selection is cleared. A non-null device is passed on only if it
        /// is one of the dictionary's values, compared by reference.
        /// </summary>
        private void Dev_OnSelectDevice(EDDevice DevItem)
        {
            if (DevItem == null)
            {
                if (this.OnDeviceSelect != null)
                    this.OnDeviceSelect(null);
                return;
            }

            foreach (EDDevice dev in this._Devices.Values)
            {
                if (dev == DevItem)
                {
                    if (this.OnDeviceSelect == null)
                        break;
                    this.OnDeviceSelect(dev);
                    return;
                }
            }

          
        }
        /// <summary>
        /// Maps the selected row back to a device and stores it in _CurrentDevice. Dictionary
        /// entries are tried in order and the first match wins. An empty selection clears the field
        /// and raises OnDeviceSelect(null). Exceptions are swallowed.
        /// </summary>
        private void lvDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (lvDevices.SelectedItems.Count >= 1)
                {
                    ListViewItem lvi = lvDevices.SelectedItems[0];

                    foreach (EDDevice dev in this._Devices.Values)
                    {
                        // A stuck device matches if its MAC is in subitem 0, where upgrade-mode
                        // rows keep it, or in subitem 4.
                        if (dev.DeviceState == DeviceStateType.StuckInUpgrade)
                        {
                            if ((String.Compare(dev.MacAddress, lvi.SubItems[0].Text, true) == 0) || (String.Compare(dev.MacAddress, lvi.SubItems[4].Text, true) == 0))
                            {
                                this._CurrentDevice = dev;
                                if (this.OnDeviceSelect == null)
                                    break;
                                this.OnDeviceSelect(dev);
                                break;
                            }
                        }
                        else if (dev.RoutedPortForwaredDevice)
                        {
                            // Port-forwarded devices can share an address, so they are matched
                            // through the row's Tag by IP and web port together.
                            EDDevice taggedDevice = (EDDevice)lvi.Tag;
                            if (taggedDevice == null)
                                continue;
                            if ((taggedDevice.IPAddress == dev.IPAddress) && (taggedDevice.WebPort == dev.WebPort))
                            {
                                this._CurrentDevice = dev;
                                if (this.OnDeviceSelect == null)
                                    break;
                                this.OnDeviceSelect(dev);
                                break;
                            }
                        }
                        else
                        {
                            // Other devices match on subitem 4, the MAC in both layouts.
                            if (String.Compare(dev.MacAddress, lvi.SubItems[4].Text, true) == 0)
                            {
                                this._CurrentDevice = dev;
                                if (this.OnDeviceSelect == null)
                                    break;
                                this.OnDeviceSelect(dev);
                                break;
                            }
                            else if (String.Compare(dev.IPAddress, ((EDDevice)lvi.Tag).IPAddress, true) == 0)
                            {
                                // A row whose MAC differs but whose tagged device has this IP is
                                // taken as this device. It is checked and its driver re-detected
                                // before it is selected.
                                dev.CheckDeviceOnline(true);
                                dev.DetectDeviceDriver();

                                this._CurrentDevice = dev;
                                if (this.OnDeviceSelect == null)
                                    break;
                                this.OnDeviceSelect(dev);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Nothing selected: the current device and listeners are both cleared.
                    this._CurrentDevice = null;
                    if (this.OnDeviceSelect != null)
                        this.OnDeviceSelect(null);
                }
            }
            catch (Exception)
            {
                // eat it
            }
        }

        /// <summary>
        /// Renames every device whose MAC equals the edited row's subitem 4. The row text itself is
        /// not changed here. Invoke failures are logged.
        /// </summary>
        private void lvDevices_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            MethodInvoker RenameDevice = delegate
                {
                    ListViewItem lvi = this.lvDevices.Items[e.Item];

                    foreach (EDDevice dev in this._Devices.Values)
                    {
                        if (String.Compare(dev.MacAddress, lvi.SubItems[4].Text, true) == 0)
                        {
                            dev.Rename(e.Label);
                        }
                    }
                };

            try
            {
                this.Invoke(RenameDevice);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDDeviceList", "EDUdpDeviceFinder_OnDeviceFound");
            }

        }

        private void lvDevices_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Determine if the clicked column is already the column that is 
            // being sorted.
            if (e.Column == this.lstviewColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (this.lstviewColumnSorter.Order == System.Windows.Forms.SortOrder.Ascending)
                {
                    this.lstviewColumnSorter.Order = System.Windows.Forms.SortOrder.Descending;
                }
                else
                {
                    this.lstviewColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                this.lstviewColumnSorter.SortColumn = e.Column;
                this.lstviewColumnSorter.Order = System.Windows.Forms.SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            this.lvDevices.Sort();
        }

        /// <summary>
        /// If any device has its driver installing, the whole notification is ignored.
        /// </summary>
        private void _DevNotification_OnDeviceNodeChange()
        {
            foreach (EDDevice dev in this._Devices.Values)
            {
                if (dev.DriverState == DeviceDrverStateType.Installing)
                {
                    return;
                }
            }

            // Devices with no driver are skipped. Each of the rest re-detects its driver and
            // refreshes its row image, and a failure on one device does not stop the others.
            foreach (EDDevice dev in this._Devices.Values)
            {
                if (dev.DriverState != DeviceDrverStateType.NotInstall)
                {
                    try
                    {
                        TraceLogger.LogInfo(dev.IPAddress + ": " + dev.DriverState.ToString(), "EDDeviceList", "_DevNotification_OnDeviceNodeChange");
                        dev.DetectDeviceDriver();
                        this.Dev_OnDeviceDriverIconChanged(dev);
                    }
                    catch (Exception)
                    {
                        //eat it
                    }
                }
            }
        }

        /// <summary>
        /// Adds a row for a device or refreshes its existing row. bExist is the caller's guess; it
        /// is set to true when a row tagged with the same MAC already exists, so no second row is
        /// built for it. New rows start in NotInstalledOnline with 'Please wait...' and start a
        /// driver detection. Existing rows get name, model, IP and MAC rewritten but keep their
        /// status text.
        /// </summary>
        private void _PopulateDeviceInListview(EDDevice Dev, bool bExist)
        {
            foreach (ListViewItem item in this.lvDevices.Items)
            {
                // Removes the upgrade-mode row keyed by this MAC once the device has a name, when
                // the MAC starts with the prefix tested here. The normal row is then built or
                // found below.
                if ((item.SubItems[0].Text.ToUpper().StartsWith("00:0A:4F:")) && (String.Compare(item.SubItems[0].Text, Dev.MacAddress, true) == 0) && (Dev.DeviceName != ""))
                    item.Remove();
            }

            bool bExistInDevListView = false;
            foreach (ListViewItem item in this.lvDevices.Items)
                if (((EDDevice)item.Tag).MacAddress.ToLower() == Dev.MacAddress.ToLower())
                {
                    bExistInDevListView = true;
                    break;
                }
            // Worked case: a call with false while a row tagged with this MAC exists becomes true
            // and takes the update path. A call with true and no such row stays true, tries the
            // MAC and IP lookups, and returns if neither finds a row.
            if (bExist != bExistInDevListView)
            {
                if (bExistInDevListView)
                    bExist = true;
            }

            if (!bExist)
            {
                ListViewItem item;
                // Normal rows get the five subitems in view order. Upgrade-mode rows get the MAC
                // first, the upgrade text second and empty strings after, the same in both
                // layouts.
                if (Dev.DeviceState != DeviceStateType.StuckInUpgrade)
                {
                    if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                        item = new ListViewItem(new string[] { Dev.DeviceName, "Please wait...", Dev.ModelNumber, Dev.IPAddress, Dev.MacAddress });
                    else
                        item = new ListViewItem(new string[] { Dev.DeviceName, Dev.ModelNumber, Dev.IPAddress, "Please wait...", Dev.MacAddress });
                }
                else
                {
                    if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                        item = new ListViewItem(new string[] { Dev.MacAddress, "Device is in upgrade mode", "", "", "" });
                    else
                        item = new ListViewItem(new string[] { Dev.MacAddress, "Device is in upgrade mode", "", "", "" });
                }

                this.lvDevices.Items.Add(item);
                // Every new row starts in this group. _UpdateDeviceState moves it once the state
                // and driver are known.
                item.Group = this.lvDevices.Groups["NotInstalledOnline"];
                lock (this.ilDevices)
                {
                    // The icon is added with white as its mask color, and the returned slot
                    // becomes the row's ImageIndex.
                    item.ImageIndex = this.ilDevices.Images.Add(Dev.GetDeviceIcon(IsSmallIcon()), Color.White);
                }
                item.Tag = Dev;
            }
            else
            {
                ListViewItem item = this._GetListViewItem(Dev);
                if (item == null)
                {
                    item = this._GetListViewItemByIPAddress(Dev);
                    if (item == null)
                        return;
                }

                if (Dev.DeviceState != DeviceStateType.StuckInUpgrade)
                {
                    if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                    {
                        item.SubItems[0].Text = Dev.DeviceName;
                        item.SubItems[2].Text = Dev.ModelNumber;

                        item.SubItems[3].Text = Dev.IPAddress;

                        item.SubItems[4].Text = Dev.MacAddress;


                        // If the selected row is this device, matched by MAC or IP subitem,
                        // listeners are told again so they show the new values.
                        if (this.lvDevices.SelectedItems.Count != 0)
                        {
                            ListViewItem lvi = this.lvDevices.SelectedItems[0];

                            if (((String.Compare(lvi.SubItems[4].Text, item.SubItems[4].Text, true) == 0) || (String.Compare(lvi.SubItems[3].Text, item.SubItems[3].Text, true) == 0)))
                                if (this.OnDeviceSelect != null)
                                    this.OnDeviceSelect(Dev);
                        }
                    }
                    else
                    {
                        item.SubItems[0].Text = Dev.DeviceName;
                        item.SubItems[1].Text = Dev.ModelNumber;
                        item.SubItems[2].Text = Dev.IPAddress;
                        item.SubItems[4].Text = Dev.MacAddress;

                        if (this.lvDevices.SelectedItems.Count != 0)
                        {
                            ListViewItem lvi = this.lvDevices.SelectedItems[0];

                            if (((String.Compare(lvi.SubItems[4].Text, item.SubItems[4].Text, true) == 0) || (String.Compare(lvi.SubItems[2].Text, item.SubItems[2].Text, true) == 0)))
                                if (this.OnDeviceSelect != null)
                                    this.OnDeviceSelect(Dev);
                        }
                    }
                    // Cleared only after the row text was rewritten. Upgrade-mode devices keep the
                    // flag as it was.
                    Dev.IsChanged = false;
                }
            }

            // Driver detection runs only for new rows. Its started and finished events then set
            // the row's status and group.
            if (!bExist)
                Dev.DetectDeviceDriver();

            if (this.OnDeviceListChanged != null)
                this.OnDeviceListChanged();
        }

        /// <summary>
        /// Starts one background thread per device to check whether it is online. Results come back
        /// through the device's own events.
        /// </summary>
        private void _CheckAllDeviceOnline()
        {
            foreach (EDDevice dev in this._Devices.Values)
            {
                Thread CheckNewDevice = new Thread(new ParameterizedThreadStart(_CheckDeviceOnlineSyncFunction));
                CheckNewDevice.Name = "EDDeviceList CheckDeviceOnline Thread";
                CheckNewDevice.IsBackground = true;
                CheckNewDevice.Start(dev);
            }
        }
        /// <summary>
        /// Thread body for _CheckAllDeviceOnline. An argument that is not an EDDevice ends the
        /// thread.
        /// </summary>
        private void _CheckDeviceOnlineSyncFunction(object o)
        {
            EDDevice dev = o as EDDevice;
            if (dev == null)
                return;
            dev.CheckDeviceOnlineAsync();
        }
        /// <summary>
        /// Moves a device's row into the group for its state and sets the status text. The row is
        /// found by MAC or, failing that, by IP and model; a device with no row is ignored.
        /// OnDeviceListChanged is raised whenever a row was found.
        /// </summary>
        private void _UpdateDeviceState(EDDevice dev, DeviceStateType State, DeviceDrverStateType DriverState)
        {
            string strMessage = "";

            ListViewItem lvItem = this._GetListViewItem(dev);
            if (lvItem == null)
            {
                lvItem = this._GetListViewItemByIPAddress(dev);
                if (lvItem == null)
                    return;
            }

            // Subitem 0 holds the MAC only on upgrade-mode rows, or when the name equals the MAC.
            // Such a row is refreshed first through _PopulateDeviceInListview.
            if (String.Compare(dev.MacAddress, lvItem.SubItems[0].Text, true) == 0)
                this._PopulateDeviceInListview(dev, true);

            // While a driver installs, group and status are left unchanged, so the 'Installing
            // driver...' text from d_OnDeviceDriverInstall stays.
            if (dev.DriverState == DeviceDrverStateType.Installing)
                return;

            // Group and status change only when the found row holds this MAC in subitem 4 or 0. A
            // row found through the IP fallback with a different MAC is left as it is.
            if ((String.Compare(dev.MacAddress, lvItem.SubItems[4].Text, true) == 0) || (String.Compare(dev.MacAddress, lvItem.SubItems[0].Text, true) == 0))
            {
                // Upgrading is tested first. An upgrading device therefore shows 'Firmware
                // Upgrading...' in the Offline group whatever its state, unless it is stuck in
                // upgrade.
                if (dev.DeviceStatus == DeviceStatusType.Upgrading && dev.DeviceState != DeviceStateType.StuckInUpgrade)
                {
                    lvItem.Group = this.lvDevices.Groups["InstalledOffline"];
                    strMessage = "Firmware Upgrading...";
                }
                else if (dev.DeviceState == DeviceStateType.Offline)
                {

                    lvItem.Group = this.lvDevices.Groups["InstalledOffline"];
                    strMessage = "Offline";
                }
                else if (dev.DeviceState == DeviceStateType.Online)
                {
                    // Install is tested as a bit mask. The status is 'Please wait..' until the
                    // device URL is known, then 'Ready'. The disabled text replaces these only
                    // when DriverState is InstallButDisabled and that value has all the Install
                    // bits.
                    if ((DriverState & DeviceDrverStateType.Install) == DeviceDrverStateType.Install)
                    {
                        lvItem.Group = this.lvDevices.Groups["InstalledOnline"];
                        if (dev.DeviceUrl == "")
                            strMessage = "Please wait..";
                        else
                            strMessage = "Ready";
                        if (DriverState == DeviceDrverStateType.InstallButDisabled)
                        {
                            strMessage = "Device is disabled";
                        }

                    }
                    else
                    {
                        lvItem.Group = this.lvDevices.Groups["NotInstalledOnline"];
                        strMessage = "Virtual COM Port Not Installed";
                    }
                }
                else if (dev.DeviceState == DeviceStateType.StuckInUpgrade)
                {
                    lvItem.Group = this.lvDevices.Groups["StuckInUpgrade"];
                    // The firmware type letter is appended to the model: ED-204 with type S gives
                    // 'Please upgrade firmware for ED-204S'.
                    if (dev.ModelNumber != "")
                        strMessage = "Please upgrade firmware for " + dev.ModelNumber + dev.FirmwareType;
                    else
                        strMessage = "Please upgrade firmware.";
                }
                // The image and status are refreshed together. The status is written only when
                // subitem 4 holds the MAC, so an upgrade-mode row, whose subitem 4 is empty, keeps
                // 'Device is in upgrade mode'.
                Dev_OnDeviceDriverIconChanged(dev);
                this._UpdateListViewStatusColumn(dev, strMessage);
            }

            if (this.OnDeviceListChanged != null)
                this.OnDeviceListChanged();
        }
        /// <summary>
        /// Worker-thread scan of present device nodes whose hardware ids appear in the driver INF.
        /// Each node's registry parameters become an EDDevice with its ports. A node missing a MAC
        /// half or its address, or with no IP or an unnamed port, is removed through DeviceUtils.
        /// Devices that are kept get their hooks, a row in the Offline group if they have none, a
        /// route, a driver state from the node status, and an online check. The device info set is
        /// destroyed at the end.
        /// </summary>
        private void _DetectInstalledDevicesThreadFunction(object o)
        {
            UIntPtr hDeviceInfoSet;
            bool bNetProblem = false;

            string strModulePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            DeviceUtils du = new DeviceUtils();
            // Present nodes of every device class. Each hardware id from the INF is then searched
            // within this set.
            hDeviceInfoSet = du.CreateDeviceInfoSet(Win32API.DIGCF.DIGCF_ALLCLASSES | Win32API.DIGCF.DIGCF_PRESENT);
            List<string> DriverHardwareIds = du.GetHwIdFromInfFile(strModulePath + @"\Driver\BbIBus.inf");

            foreach (string id in DriverHardwareIds)
            {
                List<Win32API.DEVINFO_DATA> DevInfoDataList = du.FindDeviceByHardwareID(hDeviceInfoSet, id);

                Win32API.DEVINFO_DATA DevInfoData;
                foreach (Win32API.DEVINFO_DATA currentDevInfoData in DevInfoDataList)
                {
                    object DevRegPara;

                    string strMACAddr = "";
                    // Model and firmware keep these defaults when the registry has no value for
                    // them.
                    string strDevModel = "N/A (Offline)";
                    string strUniqueName = "";
                    string strFWVer = "N/A (Offline)";

                    UInt32 ConfigPort = 0;
                    UInt32 WebPort = 0;
                    EDDevice Dev;

                    DevInfoData = currentDevInfoData;
                    bNetProblem = false;
                    DeviceRegistryInfo DevInfReg = new DeviceRegistryInfo(hDeviceInfoSet, currentDevInfoData);

                    DevRegPara = DevInfReg.m_GetDeviceParameter("MACAddress1", "UI1");// MAC1 is Upper 24 bits
                    if (DevRegPara == null)
                    {
                        // A node without its MAC value is removed and not turned into a device.
                        du.RemoveDevice(hDeviceInfoSet, ref DevInfoData);
                    }
                    else
                    {
                        object DevRegPara2 = DevInfReg.m_GetDeviceParameter("MACAddress2", "UI1");// MAC2 is Lower 24 bits
                        if (DevRegPara2 == null)
                        {
                            du.RemoveDevice(hDeviceInfoSet, ref DevInfoData);
                        }
                        else
                        {
                            // Each half is masked to 24 bits and split into three bytes.
                            // MACAddress1 0x00A1B2 and MACAddress2 0xC3D4E5 format as
                            // 00:A1:B2:C3:D4:E5.
                            UInt32 upperMAC = (Convert.ToUInt32(DevRegPara) & 0xFFFFFF);
                            UInt32 lowerMAC = (Convert.ToUInt32(DevRegPara2) & 0xFFFFFF);
                            strMACAddr = string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", (upperMAC >> 16) & 0xFF, (upperMAC >> 8) & 0xFF, (upperMAC) & 0xFF, (lowerMAC >> 16) & 0xFF, (lowerMAC >> 8) & 0xFF, (lowerMAC) & 0xFF);

                            DevRegPara = DevInfReg.m_GetDeviceParameter("AddressToConnect", "UI1");
                            if (DevRegPara == null)
                            {
                                du.RemoveDevice(hDeviceInfoSet, ref DevInfoData);
                            }
                            else
                            {
                                UInt32 IPAddress2 = Convert.ToUInt32(DevRegPara);

                                // The address is one 32-bit value with the most significant byte
                                // first: 0x0A000105 gives 10.0.1.5.
                                string strIPAddr = string.Format("{0}.{1}.{2}.{3}", ((int)IPAddress2 >> 24) & 0xFF, ((int)IPAddress2 >> 16) & 0xFF, ((int)IPAddress2 >> 8) & 0xFF, ((int)IPAddress2) & 0xFF);

                                // Both ports default to 0 when the value is missing.
                                DevRegPara = DevInfReg.m_GetDeviceParameter("ServerConfigPort", "UI1");
                                if (DevRegPara != null)
                                    ConfigPort = (UInt32)DevRegPara;
                                DevRegPara = DevInfReg.m_GetDeviceParameter("ServerWebPort", "UI1");
                                if (DevRegPara != null)
                                    WebPort = (UInt32)DevRegPara;

                                DevRegPara = DevInfReg.m_GetDeviceParameter("FirmwareVer", "UI1");
                                if (DevRegPara != null)
                                    strFWVer = (string)DevRegPara;
                                DevRegPara = DevInfReg.m_GetDeviceParameter("Model", "UI1");
                                if (DevRegPara != null)
                                    strDevModel = (string)DevRegPara;
                                // The variant is appended to the model: ED-204 with variant E
                                // gives ED-204E. If Model is missing, the variant is appended to
                                // 'N/A (Offline)'.
                                DevRegPara = DevInfReg.m_GetDeviceParameter("ModelVariant", "UI1");
                                if (DevRegPara != null)
                                    strDevModel += (string)DevRegPara;

                                DevRegPara = DevInfReg.m_GetDeviceParameter("ServerName", "UI1");
                                if (DevRegPara != null)
                                    strUniqueName = (string)DevRegPara;

                                bool RoutedPortForwaredDevice = false;
                                DevRegPara = DevInfReg.m_GetDeviceParameter("RoutedPortForwaredDevice", "UI1");
                                // Any nonzero value marks the device as port-forwarded.
                                if (DevRegPara != null)
                                    RoutedPortForwaredDevice = ((UInt32)DevRegPara == 0 ? false : true);

                                DeviceUtils du2 = new DeviceUtils();
                                Dev = new EDDevice();
                                Dev.RoutedPortForwaredDevice = RoutedPortForwaredDevice;
                                Dev.DeviceName = strUniqueName;

                                Dev.Model = strDevModel;
                                Dev.ModelNumber = strDevModel;

                                Dev.FirmwareVersion = strFWVer;

                                Dev.MacAddress = strMACAddr;
                                Dev.IPAddress = strIPAddr;

                                // Models containing any of these four substrings, ignoring case,
                                // get the edc resource; all others get ed.
                                if (strDevModel.ToLower().Contains("ed-204") || strDevModel.ToLower().Contains("ed-004") ||
                                    strDevModel.ToLower().Contains("ed-008") || strDevModel.ToLower().Contains("ed-038"))
                                    Dev.DeviceIcon = cytaVel.Properties.Resources.edc;
                                else
                                    Dev.DeviceIcon = cytaVel.Properties.Resources.ed;

                                Dev.HardwareID = id;
                                Dev.ConfigPort = ConfigPort;
                                Dev.WebPort = WebPort;
                                // A fixed prefix followed by the MAC's twelve hex digits in lower
                                // case. This is the form the remove handlers compare with
                                // UniqueDeviceName.
                                Dev.UniqueDeviceName = "uuid:00000000-0000-0000-0000-" + strMACAddr.Replace(":", "").ToLower();


                                // Stored under the upper-cased MAC, which the formatting above
                                // already produces.
                                if (this._Devices.ContainsKey(Dev.MacAddress) == false)
                                    this._Devices.Add(Dev.MacAddress.Trim().ToUpper(), Dev);
                                else
                                    this._Devices[Dev.MacAddress] = Dev;

                                UInt32 noOfChildDevices = du.GetNoOfChildDevices(hDeviceInfoSet, ref DevInfoData);
                                Dev.NoOfPorts = (int)noOfChildDevices;

                                if ((Dev.IPAddress == "") || (Dev.IPAddress == "0.0.0.0"))
                                    bNetProblem = true;

                                // One EDPort per child node. A child whose device info cannot be
                                // read is skipped without marking a problem.
                                for (uint j = 0; j < noOfChildDevices; j++)
                                {
                                    Win32API.DEVINFO_DATA newData = new Win32API.DEVINFO_DATA(true);
                                    newData.cbSize = (uint)Marshal.SizeOf(typeof(Win32API.DEVINFO_DATA));

                                    string ChildHardwareID = du.GetChildHardwareID(hDeviceInfoSet, ref DevInfoData, j);
                                    if (du.GetDeviceInfoDataFromDevInstId(hDeviceInfoSet, ref ChildHardwareID, ref newData) == true)
                                    {
                                        UInt32 NetworkPortNumber = 0;
                                        UInt32 NetworkProtocol = 0;
                                        UInt32 SerialType = 0;
                                        UInt32 PortType = 0;
                                        string strPortName;

                                        EDPort Port = new EDPort();
                                        Port.OnPortStatusChanged += new EDPort.OnPortStatusChangedHandler(Dev.Port_OnPortStatusChanged);

                                        DeviceRegistryInfo portReg = new DeviceRegistryInfo(hDeviceInfoSet, newData);
                                        DeviceRegistryInfo busReg = new DeviceRegistryInfo(hDeviceInfoSet, DevInfoData);

                                        // An empty port name marks the node for removal and stops
                                        // reading any further ports.
                                        strPortName = (String)portReg.m_GetDeviceParameter("PortName", "");
                                        if (strPortName == "")
                                        {
                                            bNetProblem = true;
                                            break;
                                        }

                                        Port.HardwareID = DevInfReg.HardwareIDs[0];
                                        Port.DeviceInstanceID = ChildHardwareID;
                                        Port.DeviceInstanceIDNumber = newData.DevInst;
                                        Port.PortName = strPortName;
                                        Port.PortIndex = (int)j;

                                        // Per-port values are stored on the bus node under 'UI'
                                        // plus the one-based port number: port index 0 reads
                                        // 'UI1'.
                                        DevRegPara = busReg.m_GetDeviceParameter("PortNumber", "UI" + (j + 1).ToString());
                                        if (DevRegPara != null)
                                            NetworkPortNumber = (uint)DevRegPara;
                                        Port.NetworkPortNumber = NetworkPortNumber;

                                        DevRegPara = busReg.m_GetDeviceParameter("ProtocolType", "UI" + (j + 1).ToString());
                                        if (DevRegPara != null)
                                            NetworkProtocol = (uint)DevRegPara;
                                        Port.NetworkProtocol = NetworkProtocolType.TELNET_RFC2217_SERVER;

                                        DevRegPara = busReg.m_GetDeviceParameter("SerialType", "UI" + (j + 1).ToString());
                                        if (DevRegPara != null)
                                            SerialType = (uint)DevRegPara;
                                        Port.PortType = ((SerialPortType)(int)SerialType);

                                        DevRegPara = busReg.m_GetDeviceParameter("PortType", "UI" + (j + 1).ToString());
                                        if (DevRegPara != null)
                                            PortType = (uint)DevRegPara;
                                        // PortType is a bit mask with one bit per port set for
                                        // RS422485. Example: 0x05 makes ports 0 and 2 RS422485 and
                                        // port 1 RS232. The value 0xF0 instead makes every port
                                        // IOPort.
                                        if (PortType != 0xF0)
                                        {
                                            if ((PortType & (uint)(1 << (int)j)) != 0)
                                                Port.PortMode = SerialPortType.RS422485;
                                            else
                                                Port.PortMode = SerialPortType.RS232;
                                        }
                                        else
                                        {
                                            Port.PortMode = SerialPortType.IOPort;
                                        }
                                        Dev.Ports.Add(Port);
                                    }
                                }

                                // A node marked during this pass is removed. Otherwise the device
                                // is hooked up and shown.
                                if (bNetProblem == true)
                                    du.RemoveDevice(hDeviceInfoSet, ref DevInfoData);
                                else
                                {
                                    // The same ten hooks that _AddNewDeviceInDevicesList adds;
                                    // this path does not call that method.
                                    Dev.OnDeviceDriverDetectStarted += new EDDevice.OnDeviceDriverDetectStartedHandler(d_OnDeviceDriverDetectStarted);
                                    Dev.OnDeviceDriverDetectFinished += new EDDevice.OnDeviceDriverDetectFinishedHandler(d_OnDeviceDriverDetectFinished);
                                    Dev.OnDeviceDriverInstall += new EDDevice.OnDeviceDriverInstallHandler(d_OnDeviceDriverInstall);
                                    Dev.OnDeviceDriverInstallFinished += new EDDevice.OnDeviceDriverInstallFinishedHandler(d_OnDeviceDriverInstallFinished);
                                    Dev.OnDeviceDriverRemoveStarted += new EDDevice.OnDeviceDriverRemoveStartedHandler(d_OnDeviceDriverRemoveStarted);
                                    Dev.OnDeviceDriverRemoveFinished += new EDDevice.OnDeviceDriverRemoveFinishedHandler(d_OnDeviceDriverRemoveFinished);
                                    Dev.OnDeviceStateChange += new EDDevice.OnDeviceStateChangeHandler(d_OnDeviceStateChange);
                                    Dev.OnDeviceDriverIconChanged += new EDDevice.OnDeviceDriverIconChangedHandler(Dev_OnDeviceDriverIconChanged);
                                    Dev.OnDeviceMacAddressChange += new EDDevice.OnDeviceMacAddressChangeHandler(Dev_OnDeviceMacAddressChange);
                                    Dev.OnDevicePortStatusChanged += new EDDevice.OnDevicePortStatusChangedHandler(Dev_OnDevicePortStatusChanged);


                                    // A row is built only if none exists. It starts in the Offline
                                    // group with 'Please wait...', and its Tag is set before the
                                    // image is added.
                                    MethodInvoker mi = delegate
                                        {
                                            ListViewItem lvItem = _GetListViewItem(Dev);
                                            if (lvItem == null)
                                            {
                                                if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                                                    lvItem = new ListViewItem(new string[] { Dev.DeviceName, "Please wait...", Dev.ModelNumber, Dev.IPAddress, Dev.MacAddress });
                                                else
                                                    lvItem = new ListViewItem(new string[] { Dev.DeviceName, Dev.ModelNumber, Dev.IPAddress, "Please wait...", Dev.MacAddress });
                                                this.lvDevices.Items.Add(lvItem);
                                                lvItem.Group = this.lvDevices.Groups["InstalledOffline"];
                                                lvItem.Tag = Dev;
                                                lock (this.ilDevices)
                                                {
                                                    if (lvItem.ImageIndex != -1)
                                                        this.ilDevices.Images.RemoveAt(lvItem.ImageIndex);
                                                    lvItem.ImageIndex = this.ilDevices.Images.Add(Dev.GetDeviceIcon(IsSmallIcon()), Color.White);
                                                }
                                            }
                                        };
                                    try
                                    {

                                       // An Invoke failure is swallowed, and the device is still
                                       // routed and checked below.
                                       this.Invoke(mi);
                                    }
                                    catch (Exception)
                                    {
                                        //eat it
                                    }
                                    Dev.ManualAdded = true;
                                    EDDeviceUtil edDevUtil = new EDDeviceUtil();
                                    edDevUtil.AddRoute(Dev.IPAddress);
                                    // Unless the device is stuck in upgrade, the node status
                                    // chooses Install or InstallButDisabled before the online
                                    // check and the driver detection.
                                    if (Dev.DeviceState != DeviceStateType.StuckInUpgrade)
                                    {
                                        if (du2.GetDeviceNodeStatus(DevInfoData) == DeviceUtils.DeviceDriverStatusType.DEVICE_DISABLED)
                                            Dev.SetState(Dev.DeviceState, DeviceDrverStateType.InstallButDisabled);
                                        else
                                            Dev.SetState(Dev.DeviceState, DeviceDrverStateType.Install);
                                        Dev.CheckDeviceOnline(false);
                                        Dev.DetectDeviceDriver();
                                    }

                                    // Runs for every kept device, after the driver state and
                                    // online check.
                                    Dev.CleanUpPhantomDriver();
                                }
                            }
                        }
                    }
                }
            }
            // The info set created at the start is released after all hardware ids are processed.
            Win32API.SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
        }

        /// <summary>
        /// Replaces the row's bitmap on the UI thread when a port's status changes. It does not
        /// clear and restore ImageIndex as Dev_OnDeviceDriverIconChanged does.
        /// </summary>
        void Dev_OnDevicePortStatusChanged(EDDevice dev, int PortIndex)
        {
            MethodInvoker InvalDriverIconChanged =
    delegate
    {
        ListViewItem lvItem = _GetListViewItem(dev);
        if (lvItem == null)
            return;
        lock (this.ilDevices)
        {
            this.ilDevices.Images[lvItem.ImageIndex] = dev.GetDeviceIcon(IsSmallIcon());
        }
    };

            try
            {
                this.Invoke(InvalDriverIconChanged);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "Dev_OnDeviceDriverIconChanged");
                TraceLogger.LogError(ex, "EDDeviceList", "Dev_OnDeviceDriverIconChanged");
            }
        }

        /// <summary>
        /// Finds the row for a device. Port-forwarded devices are matched by the tagged device's IP
        /// and web port, stuck devices by a case-insensitive MAC in subitem 0, and other devices by
        /// an exact, case-sensitive MAC in subitem 4 or 0. Returns the first match in list order,
        /// or null.
        /// </summary>
        private ListViewItem _GetListViewItem(EDDevice dev)
        {
            foreach (ListViewItem item in this.lvDevices.Items)
            {
                if (dev.DeviceState != DeviceStateType.StuckInUpgrade)
                {
                    if (dev.RoutedPortForwaredDevice)
                    {
                        EDDevice taggedDevice = (EDDevice)item.Tag;
                        if (taggedDevice == null)
                            continue;

                        if ((taggedDevice.IPAddress == dev.IPAddress) && (taggedDevice.WebPort == dev.WebPort))
                        {
                            return item;
                        }
                    }
                    else
                    {
                        if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                        {
                            if (dev.MacAddress == item.SubItems[4].Text)
                                return item;
                            if (dev.MacAddress == item.SubItems[0].Text)
                                return item;
                        }
                        else
                        {
                            if (dev.MacAddress == item.SubItems[4].Text)
                                return item;
                            if (dev.MacAddress == item.SubItems[0].Text)
                                return item;
                        }
                    }
                }
                else
                {
                    if (String.Compare(dev.MacAddress, item.SubItems[0].Text, true) == 0)
                        return item;
                }
            }
            return null;
        }
        /// <summary>
        /// Fallback lookup by exact IP and model text: subitems 3 and 2 outside Tile, 2 and 1 in
        /// Tile. Upgrade-mode rows have empty IP and model, so they match only a device whose IP
        /// and model are empty. Port-forwarded devices are matched as in _GetListViewItem.
        /// </summary>
        private ListViewItem _GetListViewItemByIPAddress(EDDevice dev)
        {
            foreach (ListViewItem item in this.lvDevices.Items)
            {
                if (dev.RoutedPortForwaredDevice)
                {
                    EDDevice taggedDevice = (EDDevice)item.Tag;
                    if (taggedDevice == null)
                        continue;

                    if ((taggedDevice.IPAddress == dev.IPAddress) && (taggedDevice.WebPort == dev.WebPort))
                    {
                        return item;
                    }
                }
                else
                {
                    if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                    {
                        if ((dev.IPAddress == item.SubItems[3].Text) && (dev.ModelNumber == item.SubItems[2].Text))
                        {
                            return item;
                        }
                    }
                    else
                    {
                        if (dev.IPAddress == item.SubItems[2].Text && dev.ModelNumber == item.SubItems[1].Text)
                        {
                            return item;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Stores the device under its upper-cased MAC and hooks every device event to this
        /// control's handlers.
        /// </summary>
        private void _AddNewDeviceInDevicesList(EDDevice Dev)
        {
            if (this._Devices.ContainsKey(Dev.MacAddress) == false)
                this._Devices.Add(Dev.MacAddress.Trim().ToUpper(), Dev);
            else
                this._Devices[Dev.MacAddress] = Dev;

            Dev.OnDeviceDriverDetectStarted += new EDDevice.OnDeviceDriverDetectStartedHandler(d_OnDeviceDriverDetectStarted);
            Dev.OnDeviceDriverDetectFinished += new EDDevice.OnDeviceDriverDetectFinishedHandler(d_OnDeviceDriverDetectFinished);
            Dev.OnDeviceDriverInstall += new EDDevice.OnDeviceDriverInstallHandler(d_OnDeviceDriverInstall);
            Dev.OnDeviceDriverInstallFinished += new EDDevice.OnDeviceDriverInstallFinishedHandler(d_OnDeviceDriverInstallFinished);
            Dev.OnDeviceDriverRemoveStarted += new EDDevice.OnDeviceDriverRemoveStartedHandler(d_OnDeviceDriverRemoveStarted);
            Dev.OnDeviceDriverRemoveFinished += new EDDevice.OnDeviceDriverRemoveFinishedHandler(d_OnDeviceDriverRemoveFinished);
            Dev.OnDeviceStateChange += new EDDevice.OnDeviceStateChangeHandler(d_OnDeviceStateChange);
            Dev.OnDeviceDriverIconChanged += new EDDevice.OnDeviceDriverIconChangedHandler(Dev_OnDeviceDriverIconChanged);
            Dev.OnDeviceMacAddressChange += new EDDevice.OnDeviceMacAddressChangeHandler(Dev_OnDeviceMacAddressChange);
            Dev.OnDevicePortStatusChanged += new EDDevice.OnDevicePortStatusChangedHandler(Dev_OnDevicePortStatusChanged);
            // The driver state starts as NotInstall. The driver detection started when the
            // device's row is built reports the real state later.
            Dev.SetState(Dev.DeviceState, DeviceDrverStateType.NotInstall);

            if (this.OnDeviceListChanged != null)
                this.OnDeviceListChanged();
        }
        /// <summary>
        /// Writes Message into the status subitem (index 1 outside Tile, 3 in Tile), copies name,
        /// model, IP and MAC back into the row, and replaces its image. It Invokes itself, so
        /// device threads can call it. When the caller is already on the UI thread, Invoke runs the
        /// delegate directly.
        /// </summary>
        private void _UpdateListViewStatusColumn(EDDevice dev, string Message)
        {
            MethodInvoker UpdateStatusColumn = delegate
            {

                ListViewItem lvItem = this._GetListViewItem(dev);

                
                if (lvItem == null)
                {
                    lvItem = this._GetListViewItemByIPAddress(dev);
                    if (lvItem == null)
                        return;
                }

                // Only a row with this MAC in subitem 4 is touched. An upgrade-mode row, which
                // keeps its MAC in subitem 0, is not written here.
                if (String.Compare(dev.MacAddress, lvItem.SubItems[4].Text, true) == 0)
                {
                    if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                        lvItem.SubItems[1].Text = Message;
                    else
                        lvItem.SubItems[3].Text = Message;


                    if (this.lvDevices.View != System.Windows.Forms.View.Tile)
                    {
                        lvItem.SubItems[0].Text = dev.DeviceName;
                        lvItem.SubItems[2].Text = dev.ModelNumber;
                        lvItem.SubItems[3].Text = dev.IPAddress;
                        lvItem.SubItems[4].Text = dev.MacAddress;
                    }
                    else
                    {
                        lvItem.SubItems[0].Text = dev.DeviceName;
                        lvItem.SubItems[1].Text = dev.ModelNumber;
                        lvItem.SubItems[2].Text = dev.IPAddress;
                        lvItem.SubItems[4].Text = dev.MacAddress;
                    }

                    int imgIdx = lvItem.ImageIndex;

                    this.ilDevices.Images[lvItem.ImageIndex] = dev.GetDeviceIcon(IsSmallIcon());

                    lvItem.ImageIndex = -1;
                    lvItem.ImageIndex = imgIdx;
                }
            };
            try
            {
                this.Invoke(UpdateStatusColumn);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDDeviceList", "_UpdateListViewStatusColumn");
            }
        }

        /// <summary>
        /// Decides whether an incoming device is an existing entry. Port-forwarded pairs must match
        /// on IP, web port, port count and every port's network port number. Other devices must
        /// match on MAC and model. A match also starts a driver detection on the existing entry. A
        /// different device found at the same IP has its old row and entry removed, which is why
        /// the caller walks a copy of the dictionary.
        /// </summary>
        private bool _IsSameDevice(EDDevice ExistingDevice, EDDevice NewDevice)
        {
            bool same = false;

            if (ExistingDevice.RoutedPortForwaredDevice && NewDevice.RoutedPortForwaredDevice)
            {
                if ((ExistingDevice.IPAddress == NewDevice.IPAddress) && (ExistingDevice.WebPort == NewDevice.WebPort) && (ExistingDevice.NoOfPorts == NewDevice.NoOfPorts))
                {
                    same = true;
                    for (int idx = 0; idx < ExistingDevice.NoOfPorts; idx++)
                    {
                        if (ExistingDevice.Ports[idx].NetworkPortNumber != NewDevice.Ports[idx].NetworkPortNumber)
                            same = false;
                    }
                }

                if (same == true)
                    ExistingDevice.DetectDeviceDriver();
            }
            else
            {
                // Worked case: existing 00:A1:B2:C3:D4:E5 with model ED-204E and incoming
                // 00a1b2c3d4e5 with model ED-204 are the same. Colons are dropped, case is
                // ignored, and the stored model only has to contain the incoming one.
                same = (((string.Compare(ExistingDevice.MacAddress.Replace(":", "").ToLower(), NewDevice.MacAddress.Replace(":", "").ToLower(), true) == 0))
                    && (ExistingDevice.ModelNumber.ToLower().Contains(NewDevice.ModelNumber.ToLower())));
                // A different device at the same IP: the old row and entry are removed and the
                // incoming device reloads its info. The result stays false, so the caller adds the
                // device as new.
                if ((same == false) && (string.Compare(ExistingDevice.IPAddress, NewDevice.IPAddress, true) == 0))
                {
                    ListViewItem existingItem = this._GetListViewItem(ExistingDevice);
                    if (existingItem != null)
                    {
                        this.lvDevices.Items.Remove(existingItem);
                        this._Devices.Remove(ExistingDevice.MacAddress.Trim().ToUpper());
                    }
                    NewDevice.LoadDeviceInfo();
                }
            }

            if ((same == true))
                ExistingDevice.DetectDeviceDriver();

            return same;
        }

        /// <summary>
        /// The monitor is stopped before the devices are suspended. ResumeAllOperations resumes the
        /// devices first and then restarts the monitor.
        /// </summary>
        public void SuspendAllOperations()
        {
            _StuckInUpgradeMonitor.Stop();
            foreach (EDDevice dev in this._Devices.Values)
            {
                dev.SuspendAllOperations();
            }
        }

        public void ResumeAllOperations()
        {
            foreach (EDDevice dev in this._Devices.Values)
            {
                dev.ResumeAllOperations();
            }
            _StuckInUpgradeMonitor.Start();
        }

        private void lvDevices_MouseHover(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shows the stored crash message for a clicked device in the Assert state. For other
        /// devices the tooltip is configured but not shown.
        /// </summary>
        private void lvDevices_Click(object sender, EventArgs e)
        {
            if (this.lvDevices.SelectedItems.Count >= 1)
            {
                ListViewItem lvi = this.lvDevices.SelectedItems[0];
                if (lvi.Tag == null)
                    return;

                EDDevice dev = (EDDevice)lvi.Tag;

                this._tooptip.IsBalloon = false;
                this._tooptip.UseFading = true;
                this._tooptip.AutoPopDelay = 1000;
                this._tooptip.ShowAlways = true;
                this._tooptip.UseAnimation = true;

                if (dev.DeviceState == DeviceStateType.Assert)
                {
                    this._tooptip.ToolTipTitle = "Device Crash - MAC Address:" + dev.MacAddress;
                    this._tooptip.Show(dev.AssertMessage, this, lvi.Position, 3000);
                }
            }

        }

        /// <summary>
        /// Hides the shared tooltip when the list moves, so it does not stay at an old position.
        /// </summary>
        private void lvDevices_LocationChanged(object sender, EventArgs e)
        {
            _tooptip.Hide(this);
        }

        /// <summary>
        /// Sets up the context menu for the current selection and adds per-port submenus for an
        /// Online device.
        /// </summary>
        private void cmenuDevice_Opening(object sender, CancelEventArgs e)
        {
            // The opening is cancelled up front so every early return keeps the menu closed. Only
            // the end of the method clears the flag.
            e.Cancel = true;

            if (this.lvDevices.SelectedItems.Count == 0)
            {
                return;
            }
            else if (this.lvDevices.SelectedItems.Count == 1)
            {
                ListViewItem lvi = this.lvDevices.SelectedItems[0];
                EDDevice dev = lvi.Tag as EDDevice;
                if (dev == null)
                    return;

                // Device info is reloaded before any item state is read from the device.
                dev.LoadDeviceInfo();

                // For an upgrade-mode device only Upgrade is enabled. The driver items keep their
                // visibility rules, but Install is disabled.
                if (dev.DeviceState != DeviceStateType.StuckInUpgrade)
                {
                    this.locateDeviceToolStripMenuItem.Enabled = !(dev.DeviceState == DeviceStateType.Offline);
                    this.installDriverToolStripMenuItem.Visible = (dev.DriverState == DeviceDrverStateType.NotInstall);
                    this.installDriverToolStripMenuItem.Enabled = true;
                    this.removeDriverToolStripMenuItem.Visible = !(dev.DriverState == DeviceDrverStateType.NotInstall);
                    this.enableDeviceToolStripMenuItem.Visible = (dev.DriverState == DeviceDrverStateType.InstallButDisabled);
                    this.removeDriverToolStripMenuItem.Enabled = !(dev.DriverState == DeviceDrverStateType.Installing);
                    this.changeDeviceIPStripMenuItem.Enabled = !(dev.DeviceState == DeviceStateType.Offline);
                    this.changeDeviceNameToolStripMenuItem.Enabled = !(dev.DeviceState == DeviceStateType.Offline);
                    this.rebootDeviceToolStripMenuItem.Enabled = !(dev.DeviceState == DeviceStateType.Offline);
                    this.upgradeToolstripMenuItem.Enabled = !(dev.DeviceState == DeviceStateType.Offline);
                }
                else
                {
                    this.locateDeviceToolStripMenuItem.Enabled = false;
                    this.installDriverToolStripMenuItem.Visible = (dev.DriverState == DeviceDrverStateType.NotInstall);
                    this.installDriverToolStripMenuItem.Enabled = false;
                    this.removeDriverToolStripMenuItem.Visible = !(dev.DriverState == DeviceDrverStateType.NotInstall);
                    this.enableDeviceToolStripMenuItem.Visible = (dev.DriverState == DeviceDrverStateType.InstallButDisabled);
                    this.removeDriverToolStripMenuItem.Enabled = !(dev.DriverState == DeviceDrverStateType.Installing);
                    this.changeDeviceIPStripMenuItem.Enabled = false;
                    this.changeDeviceNameToolStripMenuItem.Enabled = false;
                    this.rebootDeviceToolStripMenuItem.Enabled = false;
                    this.upgradeToolstripMenuItem.Enabled = true;
                }

                // Removes the port entries added at the last opening. They are the only items with
                // a Tag.
                RemoveMenuItems(this.cmenuDevice.Items);
                // Index 4 is the slot of 'Remove Virtual COM Port' in the designer order, so port
                // entries appear after 'Enable Virtual COM Port'.
                int insertionPos = 4;
                if (dev.DeviceState == DeviceStateType.Online)
                {
                    foreach (EDPort port in dev.Ports)
                    {
                        // Labels count from 1, so index 0 shows 'Port 1'. The Tag marks the entry
                        // for removal at the next opening.
                        System.Windows.Forms.ToolStripMenuItem tsmiPort = new ToolStripMenuItem("Port " + (port.PortIndex + 1).ToString());
                        tsmiPort.Tag = port.PortIndex;

                        if (dev.DeviceState == DeviceStateType.Online)
                        {
                            switch (port.TunnelMode)
                            {
                                case TunnellingMode.TunnellingModeOff:
                                    break;
                                case TunnellingMode.TunnellingModeOn:
                                case TunnellingMode.TunnellingModeOnDisconnected:
                                    tsmiPort.Text += " (Tunnel Master Mode)";
                                    break;
                                case TunnellingMode.TunnellingModeSlaveOff:
                                case TunnellingMode.TunnellingModeSlaveOn:
                                    tsmiPort.Text += " (Tunnel Slave Mode)";
                                    break;
                            }
                        }

                        // COM renumbering is offered only when DriverState is exactly Install, not
                        // InstallButDisabled.
                        if (dev.DriverState == DeviceDrverStateType.Install)
                        {
                            ToolStripMenuItem tsmiChangeCOMPort = new ToolStripMenuItem("Change COM Number");

                            ToolStripComboBox tsComboBox = new ToolStripComboBox();
                            tsComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                            tsComboBox.Tag = port.PortIndex;

                            PortUtil pUtil = new PortUtil();
                            pUtil.OpenComDB();
                            // The entry containing the current port name is preselected before the
                            // change handler is attached, so that preselection does not trigger a
                            // change.
                            tsComboBox.Items.AddRange(pUtil.GetPortList(port.PortName).ToArray());
                            foreach (object tsciItem in tsComboBox.Items)
                            {
                                string tsciPortName = tsciItem as string;
                                if (tsciPortName != null && tsciPortName.Contains(port.PortName))
                                {
                                    tsComboBox.SelectedItem = tsciItem;
                                    break;
                                }
                            }
                            pUtil.CloseComDB();
                            tsComboBox.SelectedIndexChanged += new EventHandler(this.miCOMPorts_SelectedIndexChanged);
                            tsmiChangeCOMPort.DropDownItems.Add(tsComboBox);
                            tsmiPort.DropDownItems.Add(tsmiChangeCOMPort);
                            ToolStripSeparator tssPerference = new ToolStripSeparator();
                            tsmiPort.DropDownItems.Add(tssPerference);
                        }

                        AddTunnellingMenuItem(dev, port, ref tsmiPort);

                        this.cmenuDevice.Items.Insert(insertionPos++, tsmiPort);
                    }
                }
            }
            else
            {
                // With more than one row selected, each device reloads its info and the per-device
                // actions are set without per-port entries.
                foreach (ListViewItem lvi in this.lvDevices.SelectedItems)
                {
                    EDDevice dev = lvi.Tag as EDDevice;
                    if (dev != null)
                        dev.LoadDeviceInfo();
                }

                this.locateDeviceToolStripMenuItem.Enabled = true;

                this.installDriverToolStripMenuItem.Visible = true;
                this.removeDriverToolStripMenuItem.Visible = true;
                this.enableDeviceToolStripMenuItem.Visible = false;
                this.removeDriverToolStripMenuItem.Enabled = true;

                this.changeDeviceIPStripMenuItem.Enabled = false;
                this.changeDeviceNameToolStripMenuItem.Enabled = false;
                this.rebootDeviceToolStripMenuItem.Enabled = false;
                RemoveMenuItems(this.cmenuDevice.Items);
            }

            e.Cancel = false;
        }

        /// <summary>
        /// Adds tunnel actions by mode. Off offers master and slave setup. On offers connect or
        /// disconnect, by the port's current state, plus stop. OnDisconnected offers connect plus
        /// stop. The slave modes offer only stop. Each item carries the port index as its Tag and
        /// is enabled only while the device is Online.
        /// </summary>
        public void AddTunnellingMenuItem(EDDevice dev, EDPort p, ref ToolStripMenuItem mi)
        {
            switch (p.TunnelMode)
            {
                case TunnellingMode.TunnellingModeOff:
                    {
                        ToolStripMenuItem tsmiSetupTunnellingAsMaster, tsmiSetupTunnellingAsSlave;
                        tsmiSetupTunnellingAsMaster = new ToolStripMenuItem();
                        tsmiSetupTunnellingAsMaster.Text = "Setup Tunnelling As Master";
                        tsmiSetupTunnellingAsMaster.Click += new EventHandler(this.miTunnelSetupAsMaster_Click);
                        tsmiSetupTunnellingAsMaster.Tag = p.PortIndex;

                        tsmiSetupTunnellingAsSlave = new ToolStripMenuItem();
                        tsmiSetupTunnellingAsSlave.Text = "Setup Tunnelling As Slave";
                        tsmiSetupTunnellingAsSlave.Click += new EventHandler(this.miTunnelSetupAsSlave_Click);
                        tsmiSetupTunnellingAsSlave.Tag = p.PortIndex;

                        tsmiSetupTunnellingAsMaster.Enabled = dev.DeviceState == DeviceStateType.Online;
                        tsmiSetupTunnellingAsSlave.Enabled = dev.DeviceState == DeviceStateType.Online;

                        mi.DropDownItems.Add(tsmiSetupTunnellingAsMaster);
                        mi.DropDownItems.Add(tsmiSetupTunnellingAsSlave);
                        break;
                    }
                case TunnellingMode.TunnellingModeOn:
                    {
                        ToolStripMenuItem tsmiTunnelModeOn, tsmiStopTunnel;
                        tsmiTunnelModeOn = new ToolStripMenuItem();
                        if (p.PortState == true)
                            tsmiTunnelModeOn.Text = "Disconnect (Master Mode)";
                        else
                            tsmiTunnelModeOn.Text = "Connect (Master Mode)";
                        tsmiTunnelModeOn.Click += new EventHandler(this.miTunnelModeOn_Click);
                        tsmiTunnelModeOn.Tag = p.PortIndex;

                        tsmiStopTunnel = new ToolStripMenuItem();
                        tsmiStopTunnel.Text = "Stop Tunnelling";
                        tsmiStopTunnel.Click += new EventHandler(this.miTunnelStop_Click);
                        tsmiStopTunnel.Tag = p.PortIndex;

                        tsmiTunnelModeOn.Enabled = dev.DeviceState == DeviceStateType.Online;
                        tsmiStopTunnel.Enabled = dev.DeviceState == DeviceStateType.Online;

                        mi.DropDownItems.Add(tsmiTunnelModeOn);
                        mi.DropDownItems.Add(tsmiStopTunnel);
                        break;
                    }
                case TunnellingMode.TunnellingModeOnDisconnected:
                    {
                        ToolStripMenuItem tsmiTunnelModeOn, tsmiStopTunnel;
                        tsmiTunnelModeOn = new ToolStripMenuItem();
                        tsmiTunnelModeOn.Text = "Connect (Master Mode)";
                        tsmiTunnelModeOn.Click += new EventHandler(this.miTunnelConnect_Click);
                        tsmiTunnelModeOn.Tag = p.PortIndex;

                        tsmiStopTunnel = new ToolStripMenuItem();
                        tsmiStopTunnel.Text = "Stop Tunnelling";
                        tsmiStopTunnel.Click += new EventHandler(this.miTunnelStop_Click);
                        tsmiStopTunnel.Tag = p.PortIndex;

                        tsmiTunnelModeOn.Enabled = dev.DeviceState == DeviceStateType.Online;
                        tsmiStopTunnel.Enabled = dev.DeviceState == DeviceStateType.Online;

                        mi.DropDownItems.Add(tsmiTunnelModeOn);
                        mi.DropDownItems.Add(tsmiStopTunnel);
                        break;
                    }
                case TunnellingMode.TunnellingModeSlaveOff:
                    {
                        ToolStripMenuItem tsmiStopTunnel;
                        tsmiStopTunnel = new ToolStripMenuItem();
                        tsmiStopTunnel.Text = "Stop Tunnelling";
                        tsmiStopTunnel.Click += new EventHandler(this.miTunnelStop_Click);
                        tsmiStopTunnel.Tag = p.PortIndex;
                        tsmiStopTunnel.Enabled = dev.DeviceState == DeviceStateType.Online;

                        mi.DropDownItems.Add(tsmiStopTunnel);
                        break;
                    }
                case TunnellingMode.TunnellingModeSlaveOn:
                    {
                        ToolStripMenuItem tsmiStopTunnel;
                        tsmiStopTunnel = new ToolStripMenuItem();
                        tsmiStopTunnel.Text = "Stop Tunnelling";
                        tsmiStopTunnel.Click += new EventHandler(this.miTunnelStop_Click);
                        tsmiStopTunnel.Tag = p.PortIndex;
                        tsmiStopTunnel.Enabled = dev.DeviceState == DeviceStateType.Online;

                        mi.DropDownItems.Add(tsmiStopTunnel);
                        break;
                    }

            }
        }


        /// <summary>
        /// Connects the tunnel on the port index in the item's Tag for _CurrentDevice, then reloads
        /// that device's info.
        /// </summary>
        void miTunnelConnect_Click(object sender, EventArgs e)
        {
            MethodInvoker ConnectTunnelOnPort = delegate
            {
                ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
                if (tsmi == null)
                    return;
                if (tsmi.Tag == null)
                    return;
                int portIndex = (int)tsmi.Tag;
                _CurrentDevice.ConnectTunnel(portIndex);
                _CurrentDevice.LoadDeviceInfo();



            };
            try
            {
                this.Invoke(ConnectTunnelOnPort);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "miTunnelModeOn_Click");
                TraceLogger.LogError(ex, "EDDeviceList", "miTunnelModeOn_Click");
            }

        }

        void miTunnelStop_Click(object sender, EventArgs e)
        {
            MethodInvoker StopTunnelOnPort = delegate
            {
                ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
                if (tsmi == null)
                    return;
                if (tsmi.Tag == null)
                    return;
                int portIndex = (int)tsmi.Tag;
                _CurrentDevice.StopTunnel(portIndex);

                _CurrentDevice.LoadDeviceInfo();
            };
            try
            {
                this.Invoke(StopTunnelOnPort);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "miTunnelModeOn_Click");
                TraceLogger.LogError(ex, "EDDeviceList", "miTunnelModeOn_Click");
            }
        }


        void miTunnelModeOn_Click(object sender, EventArgs e)
        {
            MethodInvoker ToggleTunnelOnPort = delegate
            {
                ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
                if (tsmi == null)
                    return;
                if (tsmi.Tag == null)
                    return;
                int portIndex = (int)tsmi.Tag;
                // Toggles by the port's current state: a connected port is disconnected and any
                // other port is connected.
                if (_CurrentDevice.Ports[portIndex].PortState == true)
                    _CurrentDevice.DisconnectTunnel(portIndex);
                else
                    _CurrentDevice.ConnectTunnel(portIndex);

                _CurrentDevice.LoadDeviceInfo();
            };
            try
            {
                this.Invoke(ToggleTunnelOnPort);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "miTunnelModeOn_Click");
                TraceLogger.LogError(ex, "EDDeviceList", "miTunnelModeOn_Click");
            }
        }

        /// <summary>
        /// Both setup handlers open the tunnel wizard for _CurrentDevice and the tagged port,
        /// sharing this control's device dictionary.
        /// </summary>
        void miTunnelSetupAsSlave_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
            if (tsmi == null)
                return;
            if (tsmi.Tag == null)
                return;
            int portIndex = (int)tsmi.Tag;

            TunnelSetup_WizardSheet wiz = new TunnelSetup_WizardSheet();
            wiz.Devices = this.Devices;
            wiz.DeviceListCtrl = this;
            wiz.SetSlaveDevice(_CurrentDevice, portIndex);
            wiz.ShowDialog();
        }


        void miTunnelSetupAsMaster_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
            if (tsmi == null)
                return;
            if (tsmi.Tag == null)
                return;
            int portIndex = (int)tsmi.Tag;

            TunnelSetup_WizardSheet wiz = new TunnelSetup_WizardSheet();
            wiz.Devices = this.Devices;
            wiz.DeviceListCtrl = this;
            wiz.SetMasterDevice(_CurrentDevice, portIndex);
            wiz.ShowDialog();
        }


        /// <summary>
        /// The change runs on a new thread that immediately Invokes back. The menu is closed with
        /// its submenus and the list focused first; the confirmation box only appears once this
        /// handler has returned. The thread is a foreground thread.
        /// </summary>
        private void miCOMPorts_SelectedIndexChanged(object sender, EventArgs e)
        {
            Thread changeComNumberThread = new Thread(new ParameterizedThreadStart(_ChangeComNumberThreadFunction));
            changeComNumberThread.Name = "EDDeviceList::_ChangeComNumberThread";
            changeComNumberThread.Priority = ThreadPriority.Normal;
            changeComNumberThread.Start(sender);
            this.lvDevices.Select();
            this.cmenuDevice.Close();
        }
        public void _ChangeComNumberThreadFunction(object sender)
        {
            MethodInvoker ChangeComNumber = delegate
            {
                ToolStripComboBox tsComboBox = sender as ToolStripComboBox;
                if (tsComboBox == null)
                    return;
                if (tsComboBox.Tag == null)
                    return;

                int portIndex = (int)tsComboBox.Tag;
                string oldCOM = _CurrentDevice.Ports[portIndex].PortName;
                // Entries can carry an ' (in use)' suffix, which is removed: 'COM7 (in use)'
                // becomes 'COM7'.
                string newCOM = tsComboBox.Text.Replace(" (in use)", "");

                // Every exit unhooks the handler from this combo box, so a later selection in the
                // same box does nothing.
                if (oldCOM == newCOM)
                {
                    tsComboBox.SelectedIndexChanged -= this.miCOMPorts_SelectedIndexChanged;
                    return;
                }

                if (MessageBox.Show("Are you sure that you want to change " + oldCOM + " to " + newCOM + "?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.No)
                {
                    tsComboBox.SelectedIndexChanged -= this.miCOMPorts_SelectedIndexChanged;
                    return;
                }

                // The parent form is passed along to the port's COM-number change.
                this._CurrentDevice.Ports[portIndex].ChangeComNumber(this.ParentForm, newCOM);

                tsComboBox.SelectedIndexChanged -= this.miCOMPorts_SelectedIndexChanged;
            };
            try
            {
                this.Invoke(ChangeComNumber);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError("Exception throw.", "EDDeviceList", "_ChangeComNumberThreadFunction");
                TraceLogger.LogError(ex, "EDDeviceList", "_ChangeComNumberThreadFunction");
            }
        }

        /// <summary>
        /// Removes every item with a non-null Tag at any depth; the designer items have no Tag and
        /// stay. idx advances only when nothing was removed, because a removal shifts the next item
        /// into the same slot. Recursion enters only plain ToolStripMenuItem dropdowns.
        /// </summary>
        public void RemoveMenuItems(ToolStripItemCollection tsic)
        {
            int idx = 0;
            while (idx < tsic.Count)
            {
                ToolStripItem tsi = tsic[idx];
                if (tsi.Tag != null)
                {
                    tsic.Remove(tsi);
                }
                else
                {
                    if (tsi.GetType() == typeof(ToolStripMenuItem))
                        RemoveMenuItems(((ToolStripMenuItem)tsi).DropDownItems);
                    idx++;
                }
            }
        }

        /// <summary>
        /// Locates each selected device that is Online.
        /// </summary>
        private void locateDeviceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in this.lvDevices.SelectedItems)
            {
                EDDevice dev = lvi.Tag as EDDevice;
                if ((dev != null) && (dev.DeviceState == DeviceStateType.Online))
                {
                    dev.Locate();
                }
            }
        }

        /// <summary>
        /// Enables only the selected devices whose driver is installed but disabled.
        /// </summary>
        private void enableDeviceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in this.lvDevices.SelectedItems)
            {
                EDDevice dev = lvi.Tag as EDDevice;
                if ((dev != null) && (dev.DriverState == DeviceDrverStateType.InstallButDisabled))
                {
                    dev.EnableDeviceDriver();
                }
            }
        }

        /// <summary>
        /// Removes the driver of each selected device that has one in any state other than
        /// NotInstall.
        /// </summary>
        private void removeDriverToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in this.lvDevices.SelectedItems)
            {
                EDDevice dev = lvi.Tag as EDDevice;
                if ((dev != null) && (dev.DriverState != DeviceDrverStateType.NotInstall))
                {
                    dev.RemoveDeviceDriver();
                }
            }
        }

        /// <summary>
        /// Installs the driver only for the selected devices that have none.
        /// </summary>
        private void installDriverToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in this.lvDevices.SelectedItems)
            {
                EDDevice dev = lvi.Tag as EDDevice;
                if ((dev != null) && (dev.DriverState == DeviceDrverStateType.NotInstall))
                {
                    dev.InstallDeviceDriver();
                }
            }
        }

        /// <summary>
        /// Acts only when exactly one row is selected and it is tagged with a device.
        /// </summary>
        private void changeDeviceNameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.lvDevices.SelectedItems.Count == 1)
            {
                ListViewItem lvi = this.lvDevices.SelectedItems[0];
                EDDevice dev = lvi.Tag as EDDevice;
                if (dev != null)
                {
                    ChangeDeviceName(dev);
                }
            }
        }

        private void changeDeviceIPStripMenuItem_Click(object sender, EventArgs e)
        {
            if (this.lvDevices.SelectedItems.Count == 1)
            {
                ListViewItem lvi = this.lvDevices.SelectedItems[0];
                EDDevice dev = lvi.Tag as EDDevice;
                if (dev != null)
                {
                    ChangeDeviceIPAddress(dev);
                }
            }
        }

        /// <summary>
        /// Offers a reboot for each selected Online device, one confirmation per device.
        /// </summary>
        private void rebootDeviceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in this.lvDevices.SelectedItems)
            {
                EDDevice dev = lvi.Tag as EDDevice;
                if ((dev != null) && (dev.DeviceState == DeviceStateType.Online))
                {
                    RebootDevice(dev);
                }
            }
        }

        /// <summary>
        /// The dialog is prefilled with _CurrentDevice's name. Cancel leaves the name as it is; any
        /// other result renames dev.
        /// </summary>
        public void ChangeDeviceName(EDDevice dev)
        {
            NameChangeForm nameChangeForm = new NameChangeForm();
            nameChangeForm.DeviceName = this._CurrentDevice.DeviceName;
            if (nameChangeForm.ShowDialog() == DialogResult.Cancel)
                return;
            dev.Rename(nameChangeForm.DeviceName);
        }

        /// <summary>
        /// Checks run in order: the port-forwarding warning, then connected ports, then a general
        /// confirmation, then the address dialog prefilled from the device. An error from ChangeIP
        /// is logged and not shown.
        /// </summary>
        public void ChangeDeviceIPAddress(EDDevice dev)
        {
            ChangeIPAddressForm newIPForm = new ChangeIPAddressForm();
            if ((dev.RoutedPortForwaredDevice) && (MessageBox.Show("This device is port forwarded across differenct network.\r\nIf you change IP address of this device, you might not be able\r\nto access this device from this PC anymore.\r\nDo you really want to change device network IP address?", "Confirm IP Address Change", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No))
                return;

            // Any connected port stops the change before the address dialog opens.
            if (dev.IsAnyPortConnected() == true)
            {
                MessageBox.Show("One of the ports is connected. Please disconnect and try again!", "Error IP Address Change", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (MessageBox.Show("Do you really want to change device network IP address?", "Confirm IP Address Change", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                return;
            newIPForm.CurrentIPAddress = dev.IPAddress;
            newIPForm.StaticIPAddress = dev.StaticIPAddress;
            newIPForm.MaskAddress = dev.NetworkMask;
            newIPForm.GatewayAddress = dev.GatewayAddress;
            newIPForm.UseDHCP = dev.IsDHCP;
            if (newIPForm.ShowDialog() == DialogResult.Cancel)
                return;

            try
            {
                dev.ChangeIP(newIPForm.UseDHCP, newIPForm.StaticIPAddress, newIPForm.MaskAddress, newIPForm.GatewayAddress);
            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDDeviceList", "ChangeDeviceIPAddress");

            }
        }

        /// <summary>
        /// The confirmation comes before the connected-port check, so a user may confirm and then
        /// still be refused.
        /// </summary>
        public void RebootDevice(EDDevice dev)
        {
            if (MessageBox.Show("Do you really want to restart/reboot the device?", "Confirm restart/reboot", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                return;

            if (dev.IsAnyPortConnected() == true)
            {
                MessageBox.Show("One of the ports is connected. Please disconnect and try again!", "Error restart/reboot device", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            dev.Reboot();
            TrayNotification.Info("'" + dev.DeviceName + "' is rebooting.");
        }

        private void deviceDetailsToolStripMenuItem_Click( object sender, EventArgs e )
        {
            
        }

        private void lvDevices_DoubleClick( object sender, EventArgs e )
        {
            if( lvDevices.SelectedItems.Count == 0 )
                return;
        }

        /// <summary>
        /// Reloads info for _CurrentDevice, the device matched at the last selection.
        /// </summary>
        private void refreshToolStripMenuItem_Click( object sender, EventArgs e )
        {
            _CurrentDevice.LoadDeviceInfo();
        }

        private void upgradeToolstripMenuItem_Click( object sender, EventArgs e )
        {
            ShowUpgradeWizard();
        }

        /// <summary>
        /// Reads the update information from UpdateUrl, marks each device's firmware update and
        /// offers a newer program version.
        /// </summary>
        public void CheckForUpdate()
        {
            // The fetched info may be null. The rest of the method treats null as update checking
            // being off: each device's flag becomes false and its file an empty string.
            this.UpdateInfo = new EDDeviceUtil().GetLastestUpdateInfo();
            int iNoOfUpdates = 0;
            foreach (EDDevice dev in this._Devices.Values)
            {
                string FirmwareUpdateFile = "";
                // The && stops at a null UpdateInfo, so FirmwareUpdateFile keeps its empty
                // starting value.
                dev.FirmwareUpdateAvailable = (this.UpdateInfo != null) && this.UpdateInfo.IsFirmwareUpdateAvailable(dev, out FirmwareUpdateFile);
                dev.FirmwareUpdateFile = FirmwareUpdateFile;
                if (dev.FirmwareUpdateAvailable)
                    iNoOfUpdates++;
            }
            // Example: three devices with two flagged report '2 device firmware update(s)
            // available.'
            if (this.OnStatusMessage != null)
                this.OnStatusMessage(this.UpdateInfo == null ? "Update check is off." : iNoOfUpdates.ToString() + " device firmware update(s) available.");

            string SetupUrl;
            // A program update is offered only with update info present, the IsCheckBoostIOUpdate
            // setting on and a newer setup available. A No answer, a failed download or a failed
            // start ends the method.
            if ((this.UpdateInfo != null) && EDDeviceUtil.IsCheckBoostIOUpdate() && this.UpdateInfo.IsBoostIOUpdateAvailable(out SetupUrl))
            {
                if (MessageBox.Show("A newer version of this program is available.\r\nDo you want to download and install it?", "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                    return;
                string SetupFile;
                if (!this.UpdateInfo.GetBoostIOSetupFile(out SetupFile))
                {
                    MessageBox.Show("Error downloading the update.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                try
                {
                    System.Diagnostics.Process.Start(SetupFile);
                }
                catch (Exception ex)
                {
                    TraceLogger.LogError(ex, "EDDeviceList", "CheckForUpdate");
                    MessageBox.Show("Error starting the update setup.", "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Opens the manual-add form. A returned device is merged with message boxes on; null means
        /// nothing is added.
        /// </summary>
        public void AddDeviceManually()
        {
            EDDevice dev = new cytaVel.AddDeviceManually().AddDeviceForm();
            if (dev != null)
                this.AddDeviceManually(dev, true);
        }

        public void ManualUpgrade()
        {
            this.ShowUpgradeWizard();
        }

        /// <summary>
        /// Opens the tunnel wizard with the current device as master on port index 0. Nothing
        /// happens without a current device.
        /// </summary>
        public void SetupDeviceTunnel()
        {
            if (this._CurrentDevice == null)
                return;
            TunnelSetup_WizardSheet wiz = new TunnelSetup_WizardSheet();
            wiz.Devices = this.Devices;
            wiz.DeviceListCtrl = this;
            wiz.SetMasterDevice(this._CurrentDevice, 0);
            wiz.ShowDialog();
        }

        /// <summary>
        /// Passes every selected row's tagged device to the upgrade wizard, which is shown modally
        /// over the parent form.
        /// </summary>
        public void ShowUpgradeWizard()
        {
            MultiDeviceUpgradeWizardSheet wiz = new MultiDeviceUpgradeWizardSheet();
            wiz.DeviceListCtrl = this;
            wiz.Devices = this.Devices;
            foreach( ListViewItem lvi in lvDevices.SelectedItems )
            {
                SelectedDevicePort each_dev = new SelectedDevicePort();
                each_dev.Device = ( EDDevice )lvi.Tag;
                wiz.SelectedDevices.Add( each_dev );
            }
            wiz.ShowDialog( this.ParentForm );
        }

        /// <summary>
        /// Disposes the designer components, including the image lists and the context menu.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-built layout. The order of the context menu items fixes the index 4 used in
        /// cmenuDevice_Opening. The list starts in Tile view with single selection and ascending
        /// sorting, uses ilDevices for both large and small images, and uses ilState for state
        /// images.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(EDDeviceList));
            this.ilDevices = new ImageList(this.components);
            this.cmenuDevice = new ContextMenuStrip(this.components);
            this.deviceDetailsToolStripMenuItem = new ToolStripMenuItem();
            this.locateDeviceToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.enableDeviceToolStripMenuItem = new ToolStripMenuItem();
            this.removeDriverToolStripMenuItem = new ToolStripMenuItem();
            this.installDriverToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.refreshToolStripMenuItem = new ToolStripMenuItem();
            this.changeDeviceNameToolStripMenuItem = new ToolStripMenuItem();
            this.changeDeviceIPStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.rebootDeviceToolStripMenuItem = new ToolStripMenuItem();
            this.upgradeToolstripMenuItem = new ToolStripMenuItem();
            this.ilState = new ImageList(this.components);
            this.imageList1 = new ImageList(this.components);
            this.imageDriverStatus = new ImageList(this.components);
            this.gradiantPanel1 = new GradiantPanel(this.components);
            this.lvDevices = new EDListViewCtrl();
            this.colName = new ColumnHeader();
            this.colStatus = new ColumnHeader();
            this.colModel = new ColumnHeader();
            this.colIP = new ColumnHeader();
            this.colMacAddress = new ColumnHeader();
            this.cmenuDevice.SuspendLayout();
            this.gradiantPanel1.SuspendLayout();
            base.SuspendLayout();
            this.ilDevices.ColorDepth = ColorDepth.Depth32Bit;
            this.ilDevices.ImageSize = new Size(0x10, 0x10);
            this.ilDevices.TransparentColor = Color.White;
            this.cmenuDevice.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.cmenuDevice.Items.AddRange(new ToolStripItem[] { 
            this.deviceDetailsToolStripMenuItem, 
            this.locateDeviceToolStripMenuItem, this.toolStripSeparator1, this.enableDeviceToolStripMenuItem, this.removeDriverToolStripMenuItem, 
            this.installDriverToolStripMenuItem, this.toolStripSeparator3, this.refreshToolStripMenuItem, this.changeDeviceNameToolStripMenuItem, this.changeDeviceIPStripMenuItem, 
            this.toolStripSeparator2, this.rebootDeviceToolStripMenuItem, this.upgradeToolstripMenuItem});
            this.cmenuDevice.Name = "contextMenu";
            this.cmenuDevice.Size = new Size(180, 0xf2);
            this.cmenuDevice.Opening += new CancelEventHandler(this.cmenuDevice_Opening);
            this.deviceDetailsToolStripMenuItem.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.deviceDetailsToolStripMenuItem.Image = (Image) resources.GetObject("deviceDetailsToolStripMenuItem.Image");
            this.deviceDetailsToolStripMenuItem.Name = "deviceDetailsToolStripMenuItem";
            this.deviceDetailsToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.deviceDetailsToolStripMenuItem.Text = "Device Details";
            this.deviceDetailsToolStripMenuItem.Visible = false;
            this.deviceDetailsToolStripMenuItem.Click += new EventHandler(this.deviceDetailsToolStripMenuItem_Click);
            this.locateDeviceToolStripMenuItem.Image = (Image) resources.GetObject("locateDeviceToolStripMenuItem.Image");
            this.locateDeviceToolStripMenuItem.Name = "locateDeviceToolStripMenuItem";
            this.locateDeviceToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.locateDeviceToolStripMenuItem.Text = "Locate Device";
            this.locateDeviceToolStripMenuItem.Click += new EventHandler(this.locateDeviceToolStripMenuItem_Click);
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(0xb0, 6);
            this.enableDeviceToolStripMenuItem.Image = (Image) resources.GetObject("enableDeviceToolStripMenuItem.Image");
            this.enableDeviceToolStripMenuItem.Name = "enableDeviceToolStripMenuItem";
            this.enableDeviceToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.enableDeviceToolStripMenuItem.Text = "Enable Virtual COM Port";
            this.enableDeviceToolStripMenuItem.Click += new EventHandler(this.enableDeviceToolStripMenuItem_Click);
            this.removeDriverToolStripMenuItem.Image = (Image) resources.GetObject("removeDriverToolStripMenuItem.Image");
            this.removeDriverToolStripMenuItem.Name = "removeDriverToolStripMenuItem";
            this.removeDriverToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.removeDriverToolStripMenuItem.Text = "Remove Virtual COM Port";
            this.removeDriverToolStripMenuItem.Click += new EventHandler(this.removeDriverToolStripMenuItem_Click);
            this.installDriverToolStripMenuItem.Image = (Image) resources.GetObject("installDriverToolStripMenuItem.Image");
            this.installDriverToolStripMenuItem.Name = "installDriverToolStripMenuItem";
            this.installDriverToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.installDriverToolStripMenuItem.Text = "Install Virtual COM Port";
            this.installDriverToolStripMenuItem.Click += new EventHandler(this.installDriverToolStripMenuItem_Click);
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(0xb0, 6);
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.refreshToolStripMenuItem.Text = "Refresh";
            this.refreshToolStripMenuItem.Click += new EventHandler(this.refreshToolStripMenuItem_Click);
            this.changeDeviceNameToolStripMenuItem.Image = (Image) resources.GetObject("changeDeviceNameToolStripMenuItem.Image");
            this.changeDeviceNameToolStripMenuItem.Name = "changeDeviceNameToolStripMenuItem";
            this.changeDeviceNameToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.changeDeviceNameToolStripMenuItem.Text = "Change Device Name";
            this.changeDeviceNameToolStripMenuItem.Click += new EventHandler(this.changeDeviceNameToolStripMenuItem_Click);
            this.changeDeviceIPStripMenuItem.Image = (Image) resources.GetObject("changeDeviceIPStripMenuItem.Image");
            this.changeDeviceIPStripMenuItem.Name = "changeDeviceIPStripMenuItem";
            this.changeDeviceIPStripMenuItem.Size = new Size(0xb3, 0x16);
            this.changeDeviceIPStripMenuItem.Text = "Change IP Address";
            this.changeDeviceIPStripMenuItem.Click += new EventHandler(this.changeDeviceIPStripMenuItem_Click);
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(0xb0, 6);
            this.rebootDeviceToolStripMenuItem.Image = (Image) resources.GetObject("rebootDeviceToolStripMenuItem.Image");
            this.rebootDeviceToolStripMenuItem.Name = "rebootDeviceToolStripMenuItem";
            this.rebootDeviceToolStripMenuItem.Size = new Size(0xb3, 0x16);
            this.rebootDeviceToolStripMenuItem.Text = "Reboot Device";
            this.rebootDeviceToolStripMenuItem.Click += new EventHandler(this.rebootDeviceToolStripMenuItem_Click);
            this.upgradeToolstripMenuItem.Name = "upgradeToolstripMenuItem";
            this.upgradeToolstripMenuItem.Size = new Size(0xb3, 0x16);
            this.upgradeToolstripMenuItem.Text = "Upgrade";
            this.upgradeToolstripMenuItem.Click += new EventHandler(this.upgradeToolstripMenuItem_Click);
            this.ilState.ImageStream = (ImageListStreamer) resources.GetObject("ilState.ImageStream");
            this.ilState.TransparentColor = Color.Transparent;
            this.ilState.Images.SetKeyName(0, "BlueON.jpg");
            this.ilState.Images.SetKeyName(1, "Green.jpg");
            this.ilState.Images.SetKeyName(2, "YellowON.jpg");
            this.ilState.Images.SetKeyName(3, "RedON.jpg");
            this.imageList1.ColorDepth = ColorDepth.Depth8Bit;
            this.imageList1.ImageSize = new Size(0x10, 0x10);
            this.imageList1.TransparentColor = Color.Transparent;
            this.imageDriverStatus.ImageStream = (ImageListStreamer) resources.GetObject("imageDriverStatus.ImageStream");
            this.imageDriverStatus.TransparentColor = Color.Transparent;
            this.imageDriverStatus.Images.SetKeyName(0, "DriverEnabled.ico");
            this.imageDriverStatus.Images.SetKeyName(1, "DriverDisabled.ico");
            this.imageDriverStatus.Images.SetKeyName(2, "DriverConflict.ico");
            this.imageDriverStatus.Images.SetKeyName(3, "wait.ico");
            this.gradiantPanel1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.gradiantPanel1.BorderColor = Color.DarkGray;
            this.gradiantPanel1.BorderWidth = 2;
            this.gradiantPanel1.Controls.Add(this.lvDevices);
            this.gradiantPanel1.Dock = DockStyle.Fill;
            this.gradiantPanel1.GradiantMode = LinearGradientMode.Vertical;
            this.gradiantPanel1.GradientEndColor = Color.White;
            this.gradiantPanel1.GradientStartColor = Color.White;
            this.gradiantPanel1.Image = null;
            this.gradiantPanel1.ImageLocation = new Point(4, 4);
            this.gradiantPanel1.ImageSize = new Size(0x10, 0x10);
            this.gradiantPanel1.Location = new Point(0, 0);
            this.gradiantPanel1.Name = "gradiantPanel1";
            this.gradiantPanel1.RoundCornerRadius = 30;
            this.gradiantPanel1.ShadowColor = Color.White;
            this.gradiantPanel1.Size = new Size(0x1d8, 0x159);
            this.gradiantPanel1.TabIndex = 1;
            this.lvDevices.Alignment = ListViewAlignment.Default;
            this.lvDevices.AllowColumnReorder = true;
            this.lvDevices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lvDevices.BorderStyle = BorderStyle.None;
            this.lvDevices.Columns.AddRange(new ColumnHeader[] { this.colName, this.colStatus, this.colModel, this.colIP, this.colMacAddress });
            this.lvDevices.ContextMenuStrip = this.cmenuDevice;
            this.lvDevices.Font = new Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lvDevices.FullRowSelect = true;
            this.lvDevices.HideSelection = false;
            this.lvDevices.LabelWrap = false;
            this.lvDevices.LargeImageList = this.ilDevices;
            this.lvDevices.Location = new Point(9, 8);
            this.lvDevices.MultiSelect = false;
            this.lvDevices.Name = "lvDevices";
            this.lvDevices.Size = new Size(0x1c1, 0x142);
            this.lvDevices.SmallImageList = this.ilDevices;
            this.lvDevices.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.lvDevices.StateImageList = this.ilState;
            this.lvDevices.TabIndex = 0;
            this.lvDevices.TileSize = new Size(250, 0x4b);
            this.lvDevices.UseCompatibleStateImageBehavior = false;
            this.lvDevices.View = System.Windows.Forms.View.Tile;
            this.lvDevices.AfterLabelEdit += new LabelEditEventHandler(this.lvDevices_AfterLabelEdit);
            this.lvDevices.ColumnClick += new ColumnClickEventHandler(this.lvDevices_ColumnClick);
            this.lvDevices.SelectedIndexChanged += new EventHandler(this.lvDevices_SelectedIndexChanged);
            this.lvDevices.LocationChanged += new EventHandler(this.lvDevices_LocationChanged);
            this.lvDevices.Click += new EventHandler(this.lvDevices_Click);
            this.lvDevices.DoubleClick += new EventHandler(this.lvDevices_DoubleClick);
            this.lvDevices.MouseHover += new EventHandler(this.lvDevices_MouseHover);
            this.colName.Text = "DeviceName";
            this.colName.Width = 0xd3;
            this.colStatus.Text = "Status";
            this.colStatus.Width = 100;
            this.colModel.Text = "Model";
            this.colModel.Width = 80;
            this.colIP.Text = "IP Address";
            this.colIP.Width = 100;
            this.colMacAddress.Text = "MAC Address";
            this.colMacAddress.Width = 120;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.AutoScroll = true;
            base.AutoSize = true;
            this.BackColor = Color.Transparent;
            base.Controls.Add(this.gradiantPanel1);
            base.Margin = new Padding(0);
            base.Name = "EDDeviceList";
            base.Size = new Size(0x1d8, 0x159);
            base.Load += new EventHandler(this.EDDeviceList_Load);
            this.cmenuDevice.ResumeLayout(false);
            this.gradiantPanel1.ResumeLayout(false);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Signatures for the four public events raised by this control.
        /// </summary>
        public delegate void OnDeviceListChangedHandler();

        public delegate void OnDeviceSelectHandler(EDDevice Device);

        public delegate void OnFinishFindDeviceHandler();

        public delegate void OnStatusMessageHandler(string Message);
    }
}
