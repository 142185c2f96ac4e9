/*
 * Collects a trimmed, non-empty device name in a modal dialog. The caller sets DeviceName before
 * showing the form, and OnLoad copies it into the text box. OK writes the trimmed text back to
 * DeviceName and closes with DialogResult.OK, while Cancel closes with DialogResult.Cancel and
 * leaves DeviceName unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Asks for a device's new name. OK keeps the form open, with a message, while the name is
    /// empty.
    /// </summary>
    public class NameChangeForm : Form
    {
        private TextBox _txtDeviceName;
        /// <summary>
        /// Stays empty until OK is pressed with a blank name, and nothing clears it again, so once
        /// shown the red message stays until the form closes.
        /// </summary>
        private Label _lblMessage;
        private Button _btnOK;
        private Button _btnCancel;

        public NameChangeForm()
        {
            this.Text = "Change Device Name";
            this.ClientSize = new Size(320, 110);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            Label lblName = new Label();
            lblName.Text = "Device Name:";
            lblName.Location = new Point(12, 15);
            lblName.AutoSize = true;
            this._txtDeviceName = new TextBox();
            this._txtDeviceName.Location = new Point(110, 12);
            this._txtDeviceName.Width = 195;

            this._lblMessage = new Label();
            this._lblMessage.Location = new Point(12, 45);
            this._lblMessage.Size = new Size(295, 20);
            this._lblMessage.ForeColor = Color.Red;

            this._btnOK = new Button();
            this._btnOK.Text = "OK";
            this._btnOK.Location = new Point(149, 77);
            // OK has no DialogResult of its own, so pressing it, or Enter through AcceptButton,
            // does not close the form; the handler decides.
            this._btnOK.Click += new EventHandler(this._btnOK_Click);
            this._btnCancel = new Button();
            this._btnCancel.Text = "Cancel";
            this._btnCancel.DialogResult = DialogResult.Cancel;
            this._btnCancel.Location = new Point(230, 77);

            this.AcceptButton = this._btnOK;
            this.CancelButton = this._btnCancel;
            this.Controls.AddRange(new Control[] { lblName, this._txtDeviceName, this._lblMessage, this._btnOK, this._btnCancel });
        }

        /// <summary>
        /// Set this before ShowDialog; it is read into the text box only in OnLoad, so a later
        /// change does not reach the text box.
        /// </summary>
        public string DeviceName { get; set; } = "";

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this._txtDeviceName.Text = this.DeviceName;
        }

        private void _btnOK_Click(object sender, EventArgs e)
        {
            // Trim makes input such as "   " count as empty, while " Pump 2 " is saved as "Pump
            // 2".
            string strName = this._txtDeviceName.Text.Trim();
            if (strName == "")
            {
                this._lblMessage.Text = "Please enter a device name.";
                this._txtDeviceName.Focus();
                return;
            }

            this.DeviceName = strName;
            // Setting DialogResult on a modal form closes it and makes ShowDialog return OK.
            this.DialogResult = DialogResult.OK;
        }
    }
}
