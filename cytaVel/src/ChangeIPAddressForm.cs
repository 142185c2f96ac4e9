/*
 * Carries a device's network settings through a modal dialog. The caller sets CurrentIPAddress,
 * the three static addresses and UseDHCP, then shows the form, and OnLoad copies them into the
 * controls. When OK's click passes validation, it copies the trimmed text and check state back and
 * sets DialogResult to OK, which closes the form. Cancel closes it through its own DialogResult
 * and leaves the properties unchanged.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Asks for a device's new network settings: DHCP, or a static address, mask and gateway. The
    /// static fields are off while DHCP is ticked. OK keeps the form open, with a message, while
    /// a static field is not a dotted IPv4 address.
    /// </summary>
    public class ChangeIPAddressForm : Form
    {
        private TextBox _txtCurrentIP;
        private CheckBox _chkUseDHCP;
        private TextBox _txtStaticIP;
        private TextBox _txtMask;
        private TextBox _txtGateway;
        private Label _lblMessage;
        private Button _btnOK;
        private Button _btnCancel;

        public ChangeIPAddressForm()
        {
            this.Text = "Change IP Address";
            this.ClientSize = new Size(320, 230);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            // This field is for display only: CurrentIPAddress is never written back from it.
            this._txtCurrentIP = this._AddField("Current IP Address:", 12);
            this._txtCurrentIP.ReadOnly = true;

            this._chkUseDHCP = new CheckBox();
            this._chkUseDHCP.Text = "Obtain an IP address automatically (DHCP)";
            this._chkUseDHCP.Location = new Point(12, 42);
            this._chkUseDHCP.AutoSize = true;
            this._chkUseDHCP.CheckedChanged += new EventHandler(this._chkUseDHCP_CheckedChanged);
            this.Controls.Add(this._chkUseDHCP);

            this._txtStaticIP = this._AddField("IP Address:", 72);
            this._txtMask = this._AddField("Subnet Mask:", 102);
            this._txtGateway = this._AddField("Gateway:", 132);

            this._lblMessage = new Label();
            this._lblMessage.Location = new Point(12, 162);
            this._lblMessage.Size = new Size(295, 20);
            this._lblMessage.ForeColor = Color.Red;

            this._btnOK = new Button();
            this._btnOK.Text = "OK";
            this._btnOK.Location = new Point(149, 195);
            // OK has no DialogResult of its own, so a click never closes the form by itself; the
            // handler sets DialogResult only after the fields pass.
            this._btnOK.Click += new EventHandler(this._btnOK_Click);
            this._btnCancel = new Button();
            this._btnCancel.Text = "Cancel";
            this._btnCancel.DialogResult = DialogResult.Cancel;
            this._btnCancel.Location = new Point(230, 195);

            // Enter runs OK's click, including its validation, and Esc closes the form as Cancel.
            this.AcceptButton = this._btnOK;
            this.CancelButton = this._btnCancel;
            this.Controls.AddRange(new Control[] { this._lblMessage, this._btnOK, this._btnCancel });
        }

        public string CurrentIPAddress { get; set; } = "";
        public string StaticIPAddress { get; set; } = "";
        public string MaskAddress { get; set; } = "";
        public string GatewayAddress { get; set; } = "";
        public bool UseDHCP { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this._txtCurrentIP.Text = this.CurrentIPAddress;
            this._txtStaticIP.Text = this.StaticIPAddress;
            this._txtMask.Text = this.MaskAddress;
            this._txtGateway.Text = this.GatewayAddress;
            this._chkUseDHCP.Checked = this.UseDHCP;
            // Setting Checked raises CheckedChanged only when the value changes, and the box
            // starts unchecked, so with UseDHCP false no event fires; the direct call sets the
            // fields' enabled state in every case.
            this._chkUseDHCP_CheckedChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds a caption label and a text box as one row, with the label 3 pixels lower to line up
        /// with the box; for example, Top 72 puts the label at (12, 75) and the box at (150, 72).
        /// </summary>
        private TextBox _AddField(string Caption, int Top)
        {
            Label lbl = new Label();
            lbl.Text = Caption;
            lbl.Location = new Point(12, Top + 3);
            lbl.AutoSize = true;
            TextBox txt = new TextBox();
            txt.Location = new Point(150, Top);
            txt.Width = 155;
            this.Controls.Add(lbl);
            this.Controls.Add(txt);
            return txt;
        }

        private void _chkUseDHCP_CheckedChanged(object sender, EventArgs e)
        {
            bool bStatic = !this._chkUseDHCP.Checked;
            this._txtStaticIP.Enabled = bStatic;
            this._txtMask.Enabled = bStatic;
            this._txtGateway.Enabled = bStatic;
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            // With DHCP ticked nothing is checked, so the disabled fields may hold any text.
            if (!this._chkUseDHCP.Checked)
            {
                // These parallel arrays are checked in order, so the first bad field gets the
                // message and focus; for example, a valid address with mask "255.255.0" stops at
                // the mask, and the gateway is never checked.
                TextBox[] fields = { this._txtStaticIP, this._txtMask, this._txtGateway };
                string[] names = { "IP address", "subnet mask", "gateway" };
                for (int i = 0; i < fields.Length; i++)
                {
                    if (!_IsDottedIPv4(fields[i].Text.Trim()))
                    {
                        this._lblMessage.Text = "Please enter a valid " + names[i] + " (four numbers 0-255).";
                        fields[i].Focus();
                        return;
                    }
                }
            }

            // The static values are stored even when DHCP is chosen, as whatever text the disabled
            // fields hold.
            this.UseDHCP = this._chkUseDHCP.Checked;
            this.StaticIPAddress = this._txtStaticIP.Text.Trim();
            this.MaskAddress = this._txtMask.Text.Trim();
            this.GatewayAddress = this._txtGateway.Text.Trim();
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>Four dot-separated decimal numbers from 0 to 255, e.g. "10.77.0.11".</summary>
        private static bool _IsDottedIPv4(string Address)
        {
            string[] parts = Address.Split('.');
            // "1.2.3" gives three parts and "1.2.3.4.5" five, so both are rejected.
            if (parts.Length != 4)
            {
                return false;
            }
            foreach (string part in parts)
            {
                int value;
                // NumberStyles.None admits digits only, so signs, spaces and hex fail. An empty
                // part (as in "1..2.3") fails, the three-digit limit keeps the value small, "256"
                // fails the range check, and "010" passes as 10.
                if ((part.Length == 0) || (part.Length > 3) || !int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out value) || (value > 255))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
