/*
 * A modal dialog for the second step of adding a device by hand. The caller fills the public
 * properties, and OnLoad shows the address, the web and config ports and the URL, with one grid
 * row per PortList entry. OK checks every Network Port cell before it writes any of them. It then
 * stores the numbers into the same PortXMLContent objects the list holds, so the caller's list
 * sees the change. The ASCII port and the port-forwarding flag are read back into their
 * properties, and the form closes with DialogResult.OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Step 2 of adding a device by hand: shows its address and ports, lets the user change the
    /// network port numbers, and asks whether it is reached through port forwarding.
    /// </summary>
    public class ManualAddDeviceStep2Form : Form
    {
        private DataGridView _gridPorts;
        private NumericUpDown _numAsciiPort;
        private CheckBox _chkPortForwarded;
        private Label _lblDevice;

        public ManualAddDeviceStep2Form()
        {
            this.Text = "Add Device Manually";
            this.ClientSize = new Size(360, 300);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            this._lblDevice = new Label();
            this._lblDevice.Location = new Point(12, 10);
            this._lblDevice.Size = new Size(336, 45);

            this._gridPorts = new DataGridView();
            this._gridPorts.Location = new Point(12, 60);
            this._gridPorts.Size = new Size(336, 130);
            this._gridPorts.AllowUserToAddRows = false;
            // Rows cannot be added or deleted, so grid row i stays matched to PortList[i]. The OK
            // handler relies on this.
            this._gridPorts.AllowUserToDeleteRows = false;
            this._gridPorts.RowHeadersVisible = false;
            this._gridPorts.Columns.Add("Port", "Port");
            this._gridPorts.Columns.Add("NetworkPort", "Network Port");
            // Only the Network Port column can be edited. The port label column is read-only.
            this._gridPorts.Columns[0].ReadOnly = true;

            Label lblAscii = new Label();
            lblAscii.Text = "ASCII Protocol Port:";
            lblAscii.Location = new Point(12, 202);
            lblAscii.AutoSize = true;
            this._numAsciiPort = new NumericUpDown();
            this._numAsciiPort.Location = new Point(160, 200);
            // Minimum is left at its default of 0, so this field accepts 0 where the config port
            // in step 1 does not.
            this._numAsciiPort.Maximum = 65535;

            this._chkPortForwarded = new CheckBox();
            this._chkPortForwarded.Text = "Device is reached through a router (port forwarding)";
            this._chkPortForwarded.Location = new Point(12, 230);
            this._chkPortForwarded.Size = new Size(336, 24);

            Button btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Location = new Point(189, 265);
            btnOK.Click += new EventHandler(this._btnOK_Click);
            Button btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(270, 265);

            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;
            this.Controls.AddRange(new Control[] { this._lblDevice, this._gridPorts, lblAscii, this._numAsciiPort, this._chkPortForwarded, btnOK, btnCancel });
        }

        public string IPAddress { get; set; } = "";
        public int WebPortNumber { get; set; }
        public int ConfigPortNumber { get; set; }
        public string DeviceUrl { get; set; } = "";
        public List<PortXMLContent> PortList { get; set; } = new List<PortXMLContent>();
        public int AsciiProtocolPortNumber { get; set; }
        public bool RoutedPortForwaredDevice { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this._lblDevice.Text = "IP Address: " + this.IPAddress + "\r\nWeb Port: " + this.WebPortNumber.ToString() +
                "    Config Port: " + this.ConfigPortNumber.ToString() + "\r\n" + this.DeviceUrl;
            this._gridPorts.Rows.Clear();
            foreach (PortXMLContent port in this.PortList)
            {
                // PortIndex counts from zero and is shown from one, so index 0 reads "Port 1".
                // Both cells hold strings.
                this._gridPorts.Rows.Add("Port " + (port.PortIndex + 1).ToString(), port.NetworkPortNumber.ToString());
            }
            // The value is clamped because NumericUpDown throws outside 0 to 65535. Example: 70000
            // shows as 65535 and -1 shows as 0.
            this._numAsciiPort.Value = Math.Max(0, Math.Min(65535, this.AsciiProtocolPortNumber));
            this._chkPortForwarded.Checked = this.RoutedPortForwaredDevice;
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            // The numbers are parsed into a separate array first, so one bad cell leaves every
            // PortList entry unchanged.
            uint[] NetworkPorts = new uint[this.PortList.Count];
            for (int i = 0; i < this.PortList.Count; i++)
            {
                object oValue = this._gridPorts.Rows[i].Cells[1].Value;
                // A cleared cell is null. Text that is not a whole number, and negative numbers,
                // fail uint.TryParse. Of what does parse, only 1 to 65535 is kept. Example: "0"
                // and "70000" are refused, and "8080" is accepted.
                if ((oValue == null) || !uint.TryParse(oValue.ToString(), out NetworkPorts[i]) || (NetworkPorts[i] == 0) || (NetworkPorts[i] > 65535))
                {
                    MessageBox.Show("Please enter a valid network port number for port " + (i + 1).ToString() + ".", "Add Device Manually", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            for (int i = 0; i < this.PortList.Count; i++)
            {
                this.PortList[i].NetworkPortNumber = NetworkPorts[i];
            }
            this.AsciiProtocolPortNumber = (int)this._numAsciiPort.Value;
            this.RoutedPortForwaredDevice = this._chkPortForwarded.Checked;
            // Setting DialogResult closes the modal form. Returning early above keeps it open on
            // the same values.
            this.DialogResult = DialogResult.OK;
        }
    }
}
