/*
 * A modal dialog that asks for a device's IP address and config port. The caller sets IPAddress
 * and PortNumber before showing it, and OnLoad copies them into the controls. OK checks the
 * address, asks the device for its description, and only on an answer writes IPAddress, PortNumber
 * and Description back and closes with DialogResult.OK. Cancel closes with those properties left
 * unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Step 1 of adding a device by hand: its IP address and config port. OK fetches the device's
    /// description and keeps the form open, with a message, until a device answers.
    /// </summary>
    public class ManualAddDeviceStep1Form : Form
    {
        private TextBox _txtIPAddress;
        private NumericUpDown _numPort;
        private Button _btnOK;
        private Button _btnCancel;

        public ManualAddDeviceStep1Form()
        {
            this.Text = "Add Device Manually";
            this.ClientSize = new Size(300, 110);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            Label lblIP = new Label();
            lblIP.Text = "IP Address:";
            lblIP.Location = new Point(12, 15);
            lblIP.AutoSize = true;
            this._txtIPAddress = new TextBox();
            this._txtIPAddress.Location = new Point(110, 12);
            this._txtIPAddress.Width = 175;

            Label lblPort = new Label();
            lblPort.Text = "Config Port:";
            lblPort.Location = new Point(12, 45);
            lblPort.AutoSize = true;
            this._numPort = new NumericUpDown();
            this._numPort.Location = new Point(110, 42);
            this._numPort.Minimum = 1;
            this._numPort.Maximum = 65535;
            // 9000 is also the default of PortNumber, so the field shows the same value before and
            // after OnLoad.
            this._numPort.Value = 9000;

            this._btnOK = new Button();
            this._btnOK.Text = "OK";
            this._btnOK.Location = new Point(129, 77);
            this._btnOK.Click += new EventHandler(this._btnOK_Click);
            this._btnCancel = new Button();
            this._btnCancel.Text = "Cancel";
            // The Cancel button's DialogResult closes the modal form on its own, with no handler.
            this._btnCancel.DialogResult = DialogResult.Cancel;
            this._btnCancel.Location = new Point(210, 77);

            this.AcceptButton = this._btnOK;
            this.CancelButton = this._btnCancel;
            this.Controls.AddRange(new Control[] { lblIP, this._txtIPAddress, lblPort, this._numPort, this._btnOK, this._btnCancel });
        }

        public string IPAddress { get; set; } = "";
        public int PortNumber { get; set; } = 9000;
        public DescriptionXMLContent Description { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this._txtIPAddress.Text = this.IPAddress;
            // NumericUpDown throws when Value falls outside Minimum and Maximum, so PortNumber
            // must be from 1 to 65535 when the form loads.
            this._numPort.Value = this.PortNumber;
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            string strIPAddress = this._txtIPAddress.Text.Trim();
            System.Net.IPAddress ip;
            // IPAddress.TryParse also accepts short forms such as "10.1" and IPv6 text. Counting
            // the dotted parts limits input to a four-part IPv4 address, so "192.168.1" is
            // refused.
            if ((strIPAddress.Split('.').Length != 4) || !System.Net.IPAddress.TryParse(strIPAddress, out ip))
            {
                MessageBox.Show("Please enter a valid IP address.", "Add Device Manually", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int iPort = (int)this._numPort.Value;
            // The query runs on the UI thread and blocks the form until it returns. The wait
            // cursor shows this.
            this.Cursor = Cursors.WaitCursor;
            // The port is passed by ref and may come back different. The value after the call is
            // the one logged and stored as PortNumber.
            DescriptionXMLContent descr = new EDDeviceUtil().CheckConfigPortRetrieveDescriptionXmlContent(strIPAddress, "", ref iPort, 10000);
            this.Cursor = Cursors.Default;
            if (descr == null)
            {
                TraceLogger.LogWarning("No device answered at " + strIPAddress + ":" + iPort.ToString(), "ManualAddDeviceStep1Form", "_btnOK_Click");
                MessageBox.Show("No device answered at " + strIPAddress + ".", "Add Device Manually", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            this.IPAddress = strIPAddress;
            this.PortNumber = iPort;
            this.Description = descr;
            // Setting DialogResult closes the modal form. The failure paths above return without
            // setting it, which keeps the form open for another try.
            this.DialogResult = DialogResult.OK;
        }
    }
}
