/*
 * A firmware upgrade wizard for several devices. Its device, file and progress panels all sit in
 * the same spot, and whichever is visible is the page state that the Next handler branches on.
 * _StartUpgrade checks a firmware file for each device on the UI thread. It then starts one
 * background thread, which upgrades the devices in list order and posts each result and progress
 * step back through BeginInvoke. The two threads share _Aborted, the running EDUpgradeUtil kept in
 * _Upgrade, and the file name and address copied from the text boxes before the thread starts.
 * Cancel and closing the window both go through _AbortUpgrade while the thread is alive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// One device chosen for a firmware upgrade.
    /// </summary>
    public class SelectedDevicePort
    {
        public EDDevice Device { get; set; }
    }

    /// <summary>
    /// Upgrades the firmware of the selected devices one after another. Pages: the devices (only
    /// when none was selected; picked from Devices), the firmware file, then each device's
    /// progress and result. A device stuck in upgrade mode is upgraded as it is; any other is put
    /// in upgrade mode first.
    /// </summary>
    public class MultiDeviceUpgradeWizardSheet : Form
    {
        /// <summary>
        /// This is only read at load, and only when SelectedDevices is empty. Its values fill the
        /// device page.
        /// </summary>
        public Dictionary<string, EDDevice> Devices { get; set; }
        public EDDeviceList DeviceListCtrl { get; set; }
        /// <summary>
        /// A caller that fills this list skips the device page. Once the thread starts, the list is
        /// only read, and its order is the order of the result rows.
        /// </summary>
        public List<SelectedDevicePort> SelectedDevices { get; set; } = new List<SelectedDevicePort>();

        private Label _lblTitle;
        private Label _lblError;
        private Panel _pnlDevices;
        private CheckedListBox _clbDevices;
        private Panel _pnlFile;
        private TextBox _txtFile;
        private Button _btnBrowse;
        private Label _lblAddress;
        private TextBox _txtAddress;
        private Panel _pnlProgress;
        private ListView _lvResults;
        private ProgressBar _pbProgress;
        private Label _lblMessage;
        private Button _btnNext;
        private Button _btnCancel;

        /// <summary>
        /// This list holds the devices in the same order as the CheckedListBox items, so a checked
        /// index maps straight back to its device.
        /// </summary>
        private List<EDDevice> _PickList = new List<EDDevice>();
        /// <summary>
        /// _FileText and _Address are copied from the text boxes on the UI thread, so the worker
        /// thread never reads a control.
        /// </summary>
        private string _FileText = "";
        private string _Address = "";
        private Thread _UpgradeThread;
        /// <summary>
        /// This holds the upgrade the worker is running, and is null when none is running.
        /// _AbortUpgrade reads it from the UI thread.
        /// </summary>
        private EDUpgradeUtil _Upgrade;
        /// <summary>
        /// Volatile so the worker loop sees the UI thread's abort without a lock.
        /// </summary>
        private volatile bool _Aborted;

        public MultiDeviceUpgradeWizardSheet()
        {
            this.Text = "Firmware Upgrade";
            this.ClientSize = new Size(520, 340);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;

            this._lblTitle = new Label { Location = new Point(12, 12), Size = new Size(496, 20), Font = new Font(this.Font, FontStyle.Bold) };
            this._lblError = new Label { Location = new Point(12, 266), Size = new Size(496, 30), ForeColor = Color.Red };

            this._pnlDevices = new Panel { Location = new Point(12, 40), Size = new Size(496, 220) };
            this._clbDevices = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            this._pnlDevices.Controls.Add(this._clbDevices);

            this._pnlFile = new Panel { Location = new Point(12, 40), Size = new Size(496, 220) };
            this._txtFile = new TextBox { Location = new Point(0, 44), Size = new Size(400, 20) };
            this._btnBrowse = new Button { Location = new Point(408, 42), Size = new Size(88, 24), Text = "Browse..." };
            this._btnBrowse.Click += new EventHandler(this._btnBrowse_Click);
            this._lblAddress = new Label { Location = new Point(0, 84), Size = new Size(496, 32), Text = "Devices in upgrade mode have no address. Address to give them for the upgrade:" };
            this._txtAddress = new TextBox { Location = new Point(0, 118), Size = new Size(160, 20) };
            this._pnlFile.Controls.AddRange(new Control[] {
                new Label { Location = new Point(0, 0), Size = new Size(496, 40), Text = "Firmware file (.efw, or a .fw archive holding each model's firmware). Leave it empty to use the firmware update found for each device." },
                this._txtFile, this._btnBrowse, this._lblAddress, this._txtAddress });

            this._pnlProgress = new Panel { Location = new Point(12, 40), Size = new Size(496, 220) };
            this._lvResults = new ListView { Location = new Point(0, 0), Size = new Size(496, 140), View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            this._lvResults.Columns.Add("Device", 220);
            this._lvResults.Columns.Add("Result", 270);
            this._pbProgress = new ProgressBar { Location = new Point(0, 150), Size = new Size(496, 20), Minimum = 0, Maximum = 100 };
            this._lblMessage = new Label { Location = new Point(0, 178), Size = new Size(496, 40) };
            this._pnlProgress.Controls.AddRange(new Control[] { this._lvResults, this._pbProgress, this._lblMessage });

            this._btnNext = new Button { Location = new Point(340, 304), Size = new Size(80, 26), Text = "Next >" };
            this._btnNext.Click += new EventHandler(this._btnNext_Click);
            this._btnCancel = new Button { Location = new Point(428, 304), Size = new Size(80, 26), Text = "Cancel" };
            this._btnCancel.Click += new EventHandler(this._btnCancel_Click);

            this.Controls.AddRange(new Control[] { this._lblTitle, this._lblError, this._pnlDevices, this._pnlFile, this._pnlProgress, this._btnNext, this._btnCancel });
            this.AcceptButton = this._btnNext;
        }

        /// <summary>
        /// Starts on the device page when no device was selected, else on the file page.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A preselected device list goes straight to the file page, and _PickList stays empty.
            if (this.SelectedDevices.Count != 0)
            {
                this._ShowFilePage();
                return;
            }
            this._lblTitle.Text = "Select the devices to upgrade";
            this._pnlFile.Visible = false;
            this._pnlProgress.Visible = false;
            // With no Devices, the pick list is empty, and Next only shows the selection error.
            if (this.Devices != null)
            {
                foreach (EDDevice dev in this.Devices.Values)
                {
                    this._PickList.Add(dev);
                    this._clbDevices.Items.Add(_DeviceText(dev));
                }
            }
        }

        /// <summary>
        /// While an upgrade runs, closing aborts it instead; the window closes once it has ended.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (this._IsUpgrading())
            {
                this._AbortUpgrade();
                // Cancelling the close keeps the window while the thread winds down. Once the
                // thread has ended, _IsUpgrading is false and the next close goes through.
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        private static string _DeviceText(EDDevice dev)
        {
            // A device stuck in upgrade mode may report no name, so its MAC address is shown
            // instead.
            if (dev.DeviceState == DeviceStateType.StuckInUpgrade && dev.DeviceName == "")
            {
                return dev.MacAddress + " (in upgrade mode)";
            }
            return dev.DeviceName + " (" + dev.ModelNumber + ", " + dev.IPAddress + ")";
        }

        private bool _IsUpgrading()
        {
            return (this._UpgradeThread != null) && this._UpgradeThread.IsAlive;
        }

        private void _ShowFilePage()
        {
            this._lblTitle.Text = "Choose the firmware file";
            this._lblError.Text = "";
            this._pnlDevices.Visible = false;
            this._pnlProgress.Visible = false;
            this._pnlFile.Visible = true;
            bool bNeedsAddress = false;
            foreach (SelectedDevicePort sel in this.SelectedDevices)
            {
                // One device without an IP address is enough to show the address field.
                bNeedsAddress |= (sel.Device.IPAddress == "");
            }
            this._lblAddress.Visible = bNeedsAddress;
            this._txtAddress.Visible = bNeedsAddress;
            this._btnNext.Text = "Upgrade";
        }

        private void _btnNext_Click(object sender, EventArgs e)
        {
            if (this._pnlDevices.Visible)
            {
                // Checked indices are positions in _PickList, which matches the item order.
                foreach (int index in this._clbDevices.CheckedIndices)
                {
                    this.SelectedDevices.Add(new SelectedDevicePort { Device = this._PickList[index] });
                }
                // With nothing checked, the page stays, and the next click checks the boxes again.
                if (this.SelectedDevices.Count == 0)
                {
                    this._lblError.Text = "Select the devices to upgrade.";
                    return;
                }
                this._ShowFilePage();
            }
            else if (this._pnlFile.Visible)
            {
                this._StartUpgrade();
            }
        }

        private void _btnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Firmware files (*.efw;*.fw)|*.efw;*.fw|All files (*.*)|*.*";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    this._txtFile.Text = dlg.FileName;
                }
            }
        }

        private void _btnCancel_Click(object sender, EventArgs e)
        {
            if (this._IsUpgrading())
            {
                this._AbortUpgrade();
                return;
            }
            this.Close();
        }

        /// <summary>
        /// The devices left wait no more; the running native upgrade ends with "User aborted".
        /// </summary>
        private void _AbortUpgrade()
        {
            // The flag is set first, so the worker stops before its next device. Cancel is
            // disabled until the worker re-enables it as Close. _Upgrade is copied to a local
            // because the worker can set it to null between the check and the call.
            this._Aborted = true;
            this._btnCancel.Enabled = false;
            EDUpgradeUtil upgrade = this._Upgrade;
            if (upgrade != null)
            {
                upgrade.AbortUpdate();
            }
        }

        /// <summary>
        /// Checks the firmware file for every device before any is touched; a refusal stays on
        /// the file page with its reason.
        /// </summary>
        private void _StartUpgrade()
        {
            this._FileText = this._txtFile.Text.Trim();
            this._Address = this._txtAddress.Text.Trim();
            IPAddress parsed;
            foreach (SelectedDevicePort sel in this.SelectedDevices)
            {
                string FileName;
                string error = this._GetFirmwareFile(sel.Device, out FileName);
                // The address is only needed for a device without its own IP. It must be a
                // four-part IPv4 address, because TryParse alone accepts short forms. A file error
                // found for the same device is reported first.
                if ((error == null) && (sel.Device.IPAddress == "") && !(IPAddress.TryParse(this._Address, out parsed) && (this._Address.Split('.').Length == 4)))
                {
                    error = "Enter the address to give the devices in upgrade mode.";
                }
                // The first device that fails stops the check, and no device has been touched yet.
                if (error != null)
                {
                    this._lblError.Text = error;
                    return;
                }
            }

            this._lblTitle.Text = "Upgrading firmware";
            this._lblError.Text = "";
            this._pnlFile.Visible = false;
            this._pnlProgress.Visible = true;
            this._btnNext.Enabled = false;
            this._btnCancel.Text = "Abort";
            // One row per device, in SelectedDevices order, so the worker's index i updates row i.
            foreach (SelectedDevicePort sel in this.SelectedDevices)
            {
                this._lvResults.Items.Add(new ListViewItem(new string[] { _DeviceText(sel.Device), "Waiting" }));
            }
            this._UpgradeThread = new Thread(this._UpgradeThreadFunction);
            this._UpgradeThread.Name = "MultiDeviceUpgradeWizardSheet Upgrade Thread";
            // A background thread does not keep the process running once the main window has
            // closed.
            this._UpgradeThread.IsBackground = true;
            this._UpgradeThread.Start();
        }

        /// <summary>
        /// The file for one device: the chosen file, else the update the update check found for
        /// it (downloaded when it is not a local file); a .fw archive gives the device's entry.
        /// Returns the reason when there is none or it does not match the device's model and
        /// firmware type, else null.
        /// </summary>
        private string _GetFirmwareFile(EDDevice dev, out string FileName)
        {
            FileName = this._FileText;
            // An empty file box uses each device's own update, so devices of different models can
            // be upgraded in one run.
            if ((FileName == "") && dev.FirmwareUpdateAvailable)
            {
                FileName = dev.FirmwareUpdateFile;
                // An update path that exists locally is used as it is. Otherwise the latest update
                // info is fetched and asked for this device's file. When no info comes back,
                // FileName stays the update path and goes through the checks below.
                edUpdateInfo info = File.Exists(FileName) ? null : new EDDeviceUtil().GetLastestUpdateInfo();
                if ((info != null) && !info.GetFirmwareFile(dev, out FileName))
                {
                    return "Cannot download the firmware update for " + _DeviceText(dev) + ".";
                }
            }
            // This happens when no file was chosen and the device has no update available.
            if (FileName == "")
            {
                return "Choose a firmware file.";
            }
            // The extension is compared in lower case, so ".FW" is an archive as well. The
            // archive's path is then replaced by the path of this device's entry.
            if ((Path.GetExtension(FileName).ToLower() == ".fw") && !EDDeviceUtil.GetFirmwareFileFromFW(FileName, dev, out FileName))
            {
                return "The archive holds no " + dev.ModelNumber + dev.FirmwareType + " firmware for " + _DeviceText(dev) + ".";
            }
            // The file must match the model number followed by the firmware type, the same text
            // that the error messages show.
            if (!EDUpgradeUtil.IsCorrectFirmwareFile(FileName, dev.ModelNumber + dev.FirmwareType))
            {
                return "The firmware file does not match " + _DeviceText(dev) + ": it takes " + dev.ModelNumber + dev.FirmwareType + " firmware.";
            }
            return null;
        }

        private void _UpgradeThreadFunction()
        {
            // Abort is checked between devices. Devices not reached keep the "Waiting" result.
            for (int i = 0; (i < this.SelectedDevices.Count) && !this._Aborted; i++)
            {
                EDDevice dev = this.SelectedDevices[i].Device;
                this._ShowResult(i, "Upgrading...");
                string result = this._UpgradeDevice(dev);
                TraceLogger.LogInfo(dev.MacAddress + ": " + result, "MultiDeviceUpgradeWizardSheet", "_UpgradeThreadFunction");
                this._ShowResult(i, result);
            }
            // On the UI thread, Cancel becomes Close and is enabled again, because an abort
            // disabled it.
            this.BeginInvoke((MethodInvoker)delegate
            {
                this._lblMessage.Text = "";
                this._btnCancel.Text = "Close";
                this._btnCancel.Enabled = true;
            });
        }

        /// <summary>
        /// Runs on the upgrade thread and returns the result text. The device is marked Upgrading
        /// meanwhile; after a successful upgrade it restarts with the new firmware, and its info
        /// is read again once it answers.
        /// </summary>
        private string _UpgradeDevice(EDDevice dev)
        {
            // The status is set on the shared EDDevice object, and the finally block puts it back
            // to Idle on every return path.
            dev.DeviceStatus = DeviceStatusType.Upgrading;
            try
            {
                // A device already stuck in upgrade mode is not asked to enter it again.
                if (dev.DeviceState != DeviceStateType.StuckInUpgrade)
                {
                    this._ShowMessage("Putting the device in upgrade mode ...", 0);
                    EDDeviceUtil.CgiReturnCode code = dev.SetUpgradeModeReturnCode(false);
                    // Error: the device restarted into upgrade mode before it answered.
                    if ((code != EDDeviceUtil.CgiReturnCode.Success) && (code != EDDeviceUtil.CgiReturnCode.Error))
                    {
                        return "Cannot put the device in upgrade mode (" + code.ToString() + ")";
                    }
                }

                string FileName;
                // The file is resolved again on the worker thread, per device, with the same rules
                // that _StartUpgrade checked.
                string error = this._GetFirmwareFile(dev, out FileName);
                if (error != null)
                {
                    return error;
                }
                byte[] MAC;
                EDDeviceUtil.ConvertMacStringotByteArray(dev.MacAddress, out MAC);
                // A device with no IP address uses the address typed on the file page.
                string address = (dev.IPAddress != "") ? dev.IPAddress : this._Address;

                EDUpgradeUtil upgrade = new EDUpgradeUtil();
                upgrade.OnUpgradeProgress += (Info, ulPercent) => this._ShowMessage(null, ulPercent);
                upgrade.OnMessage += (strMsg) => this._ShowMessage(strMsg, -1);
                // _Upgrade is published before checking the flag. An abort that came before this
                // point found no upgrade to stop, and is caught here instead.
                this._Upgrade = upgrade;
                if (this._Aborted)
                {
                    return "User aborted";
                }
                // A device stuck in upgrade mode has no mask: it gets the mask of the local
                // network that holds the address it is given.
                string mask = dev.NetworkMask;
                if ((mask == "") || (mask == "0.0.0.0"))
                {
                    mask = this._GetLocalNetworkMask(address);
                    if (mask == null)
                    {
                        return "No local network holds " + address;
                    }
                }
                // The address and mask are passed as numbers made from their dotted text.
                bool bOK = upgrade.Upgrade(ref MAC, (uint)EDDeviceUtil.ConvertIPAddressStringToLong(address), (uint)EDDeviceUtil.ConvertIPAddressStringToLong(mask), FileName);
                // Cleared so a later abort does not reach an upgrade that has finished.
                this._Upgrade = null;
                // Only devices that ran normal firmware before are waited for. A device that was
                // stuck in upgrade mode is not.
                if (bOK && (dev.DeviceState != DeviceStateType.StuckInUpgrade))
                {
                    this._ShowMessage("Waiting for the device to restart ...", -1);
                    // The device's online state is polled once a second for up to 60 seconds. Its
                    // info is then loaded whether or not it answered.
                    DateTime end = DateTime.Now.AddSeconds(60);
                    while (!dev.CheckDeviceOnline(true) && (DateTime.Now < end))
                    {
                        Thread.Sleep(1000);
                    }
                    dev.LoadDeviceInfoSync();
                }
                // The text shown is the upgrade's ErrorMessage, or "Upgrade failed" when that is
                // null.
                return upgrade.ErrorMessage ?? "Upgrade failed";
            }
            finally
            {
                dev.DeviceStatus = DeviceStatusType.Idle;
            }
        }

        private void _ShowResult(int Index, string Result)
        {
            // BeginInvoke posts the update to the UI thread without waiting, so the worker never
            // blocks on the window.
            this.BeginInvoke((MethodInvoker)delegate
            {
                this._lvResults.Items[Index].SubItems[1].Text = Result;
            });
        }

        /// <summary>
        /// From any thread: a null message keeps the text, a negative percent keeps the bar.
        /// </summary>
        private void _ShowMessage(string Message, long Percent)
        {
            this.BeginInvoke((MethodInvoker)delegate
            {
                if (Message != null)
                {
                    this._lblMessage.Text = Message;
                }
                if (Percent >= 0)
                {
                    // The bar's Maximum is 100, so a larger percent is capped there.
                    this._pbProgress.Value = (int)Math.Min(Percent, 100);
                }
            });
        }

        /// <summary>
        /// The mask of the local network card whose network holds the address, or null.
        /// </summary>
        private string _GetLocalNetworkMask(string Address)
        {
            long lAddress = EDDeviceUtil.ConvertIPAddressStringToLong(Address);
            foreach (xDeviceToolsLib.NetworkCard card in xDeviceToolsLib.NetworkUtil.GetIPEnabledNetworkCards())
            {
                long lMask = EDDeviceUtil.ConvertIPAddressStringToLong(card.NetworkMask);
                if ((lMask != 0) && ((EDDeviceUtil.ConvertIPAddressStringToLong(card.IP4Address) & lMask) == (lAddress & lMask)))
                {
                    return card.NetworkMask;
                }
            }
            return null;
        }
    }
}
