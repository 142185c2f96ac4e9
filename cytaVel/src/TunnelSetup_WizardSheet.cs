/*
 * Links a serial port on one device with a port on another as tunnel master and slave. The caller
 * fills Devices, calls SetMasterDevice or SetSlaveDevice for this end, then shows the sheet.
 * OnLoad lists the candidate devices, picking a device fills the port list, and picking a port
 * enables OK. _OtherDevices and _OtherPorts hold the objects behind each combo box row in the same
 * order, so a SelectedIndex maps straight to them. OK writes the slave end, then the master end,
 * reloads both devices, and closes only on success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Sets up a tunnel between a serial port of one device and a port of another. SetMasterDevice
    /// or SetSlaveDevice names this end; the user picks the other end among the online devices of
    /// Devices (not this one) and one of its serial ports. OK writes both ends with
    /// EDDevice.SetupTunnel and reloads both devices; Cancel changes nothing.
    /// </summary>
    public class TunnelSetup_WizardSheet : Form
    {
        private Label _lblThisEnd;
        private Label _lblDevice;
        private Label _lblPort;
        private ComboBox _cbDevices;
        private ComboBox _cbPorts;
        private Button _btnOK;
        private Button _btnCancel;

        /// <summary>
        /// This end, its zero-based port index and its role, all set by _SetDevice; they must be
        /// set before the sheet loads, because OnLoad and the OK handler read them.
        /// </summary>
        private EDDevice _Device;
        private int _PortIndex;
        private bool _bMaster;
        /// <summary>
        /// Parallel to _cbDevices.Items: row i of the combo box shows _OtherDevices[i]. Both are
        /// cleared and refilled together in OnLoad.
        /// </summary>
        private readonly List<EDDevice> _OtherDevices = new List<EDDevice>();
        /// <summary>
        /// Parallel to _cbPorts.Items. It holds each listed port's PortIndex rather than its list
        /// position, so the mapping stays right when IO ports are skipped.
        /// </summary>
        private readonly List<int> _OtherPorts = new List<int>();

        public TunnelSetup_WizardSheet()
        {
            this.Text = "Setup Tunnelling";
            this.ClientSize = new Size(380, 150);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            this._lblThisEnd = new Label();
            this._lblThisEnd.Location = new Point(12, 10);
            this._lblThisEnd.Size = new Size(356, 32);

            this._lblDevice = new Label();
            this._lblDevice.Location = new Point(12, 53);
            this._lblDevice.AutoSize = true;
            this._cbDevices = new ComboBox();
            this._cbDevices.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cbDevices.Location = new Point(110, 50);
            this._cbDevices.Width = 258;
            this._cbDevices.SelectedIndexChanged += new EventHandler(this._cbDevices_SelectedIndexChanged);

            this._lblPort = new Label();
            this._lblPort.Location = new Point(12, 83);
            this._lblPort.AutoSize = true;
            this._cbPorts = new ComboBox();
            this._cbPorts.DropDownStyle = ComboBoxStyle.DropDownList;
            this._cbPorts.Location = new Point(110, 80);
            this._cbPorts.Width = 258;
            this._cbPorts.SelectedIndexChanged += new EventHandler(this._cbPorts_SelectedIndexChanged);

            this._btnOK = new Button();
            this._btnOK.Text = "OK";
            this._btnOK.Enabled = false;
            this._btnOK.Location = new Point(212, 117);
            this._btnOK.Click += new EventHandler(this._btnOK_Click);
            this._btnCancel = new Button();
            this._btnCancel.Text = "Cancel";
            this._btnCancel.DialogResult = DialogResult.Cancel;
            this._btnCancel.Location = new Point(293, 117);

            this.AcceptButton = this._btnOK;
            this.CancelButton = this._btnCancel;
            this.Controls.AddRange(new Control[] { this._lblThisEnd, this._lblDevice, this._cbDevices, this._lblPort, this._cbPorts, this._btnOK, this._btnCancel });
        }

        /// <summary>
        /// Candidates come only from its Values; a null dictionary leaves the device list empty.
        /// </summary>
        public Dictionary<string, EDDevice> Devices { get; set; }
        public EDDeviceList DeviceListCtrl { get; set; }

        public void SetMasterDevice(EDDevice dev, int PortIndex)
        {
            this._SetDevice(dev, PortIndex, true);
        }

        public void SetSlaveDevice(EDDevice dev, int PortIndex)
        {
            this._SetDevice(dev, PortIndex, false);
        }

        private void _SetDevice(EDDevice dev, int PortIndex, bool bMaster)
        {
            this._Device = dev;
            this._PortIndex = PortIndex;
            this._bMaster = bMaster;
            string other = bMaster ? "slave" : "master";
            // PortIndex is zero-based but shown one-based, so index 0 reads as "Port 1". The label
            // names the role this end takes and asks for the opposite one.
            this._lblThisEnd.Text = "Port " + (PortIndex + 1).ToString() + " of " + dev.DeviceName + " (" + dev.IPAddress + ") becomes the tunnel " + (bMaster ? "master" : "slave") + ". Choose the " + other + " device and its port.";
            this._lblDevice.Text = (bMaster ? "Slave" : "Master") + " device:";
            this._lblPort.Text = (bMaster ? "Slave" : "Master") + " port:";
        }

        /// <summary>
        /// The other end can be any online device of Devices but this one.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this._cbDevices.Items.Clear();
            this._OtherDevices.Clear();
            if (this.Devices != null)
            {
                foreach (EDDevice dev in this.Devices.Values)
                {
                    // Equals decides which device is this end, so that device can't be both ends;
                    // offline devices are left out.
                    if (dev.DeviceState == DeviceStateType.Online && !dev.Equals(this._Device))
                    {
                        this._OtherDevices.Add(dev);
                        this._cbDevices.Items.Add(dev.DeviceName + " (" + dev.IPAddress + ")");
                    }
                }
            }
        }

        private void _cbDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            this._cbPorts.Items.Clear();
            this._OtherPorts.Clear();
            // Changing the device drops any earlier port choice, so OK stays disabled until a port
            // of the new device is picked.
            this._btnOK.Enabled = false;
            if (this._cbDevices.SelectedIndex < 0)
            {
                return;
            }
            EDDevice dev = this._OtherDevices[this._cbDevices.SelectedIndex];
            // The list is read under a lock on itself, so code that takes the same lock can't
            // change it mid-loop.
            lock (dev.Ports)
            {
                foreach (EDPort p in dev.Ports)
                {
                    // IO ports are not offered as a tunnel end. For example, ports 0 and 2 around
                    // a skipped IO port 1 give _OtherPorts {0, 2} and the rows "Port 1" and "Port
                    // 3".
                    if (p.PortType != SerialPortType.IOPort)
                    {
                        this._OtherPorts.Add(p.PortIndex);
                        this._cbPorts.Items.Add("Port " + (p.PortIndex + 1).ToString() + " (TCP " + p.NetworkPortNumber.ToString() + ")");
                    }
                }
            }
        }

        private void _cbPorts_SelectedIndexChanged(object sender, EventArgs e)
        {
            this._btnOK.Enabled = this._cbPorts.SelectedIndex >= 0;
        }

        /// <summary>
        /// Writes the slave end first, then the master end that connects to it, and reloads both
        /// devices. On a failure the sheet stays open.
        /// </summary>
        private void _btnOK_Click(object sender, EventArgs e)
        {
            // Both SelectedIndex values are valid here because OK is enabled only after a port is
            // picked, and picking a device clears the port list.
            EDDevice other = this._OtherDevices[this._cbDevices.SelectedIndex];
            int otherPort = this._OtherPorts[this._cbPorts.SelectedIndex];
            // Maps the two ends to roles: with _bMaster true, this device and _PortIndex are the
            // master and the chosen device and port are the slave; otherwise the reverse.
            EDDevice master = this._bMaster ? this._Device : other;
            int masterPort = this._bMaster ? this._PortIndex : otherPort;
            EDDevice slave = this._bMaster ? other : this._Device;
            int slavePort = this._bMaster ? otherPort : this._PortIndex;

            this.Cursor = Cursors.WaitCursor;
            // The && short-circuits, so if the slave write fails the master is never written. The
            // final true argument is passed unchanged to both calls.
            bool bDone = slave.SetupTunnel(false, slavePort, master, masterPort, true) && master.SetupTunnel(true, masterPort, slave, slavePort, true);
            this.Cursor = Cursors.Default;
            // Both devices are reloaded whether or not the writes succeeded, so a half-finished
            // setup is also re-read.
            master.LoadDeviceInfo();
            slave.LoadDeviceInfo();

            // With master port index 0 and slave port index 2 this reads "<master IP> port 1 ->
            // <slave IP> port 3".
            string tunnel = master.IPAddress + " port " + (masterPort + 1).ToString() + " -> " + slave.IPAddress + " port " + (slavePort + 1).ToString();
            if (!bDone)
            {
                TraceLogger.LogError("Setting up the tunnel failed: " + tunnel, "TunnelSetup_WizardSheet", "_btnOK_Click");
                MessageBox.Show(this, "Setting up the tunnel failed.", "Setup Tunnelling", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returns without setting DialogResult, so the sheet stays open for another try or
                // Cancel.
                return;
            }
            TraceLogger.LogInfo("Tunnel set up: " + tunnel, "TunnelSetup_WizardSheet", "_btnOK_Click");
            this.DialogResult = DialogResult.OK;
        }
    }
}
