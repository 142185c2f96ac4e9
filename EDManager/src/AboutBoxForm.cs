/*
 * Builds a fixed-size modal about box: a two-line label showing the version read from
 * EDManagerMainForm.AssemblyVersion, and an OK button, centered on its owner.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EDManager
{
	/// <summary>
	/// Shows the product name and the program's version.
	/// </summary>
	public class AboutBoxForm : Form
	{
		private Label _lblProduct;
		private Button _btnOK;

		public AboutBoxForm()
		{
			this._lblProduct = new Label();
			this._lblProduct.AutoSize = false;
			this._lblProduct.Location = new Point(12, 12);
			this._lblProduct.Size = new Size(270, 40);
			this._lblProduct.Text = "Boost.IO Manager\r\nVersion " + EDManagerMainForm.AssemblyVersion;

			this._btnOK = new Button();
			this._btnOK.Text = "OK";
			// A button with a DialogResult closes a modal form when clicked, so it needs no Click
			// handler; AcceptButton below lets Enter do the same.
			this._btnOK.DialogResult = DialogResult.OK;
			this._btnOK.Location = new Point(207, 60);

			this.Text = "About Boost.IO Manager";
			this.ClientSize = new Size(294, 95);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.AcceptButton = this._btnOK;
			this.Controls.Add(this._lblProduct);
			this.Controls.Add(this._btnOK);
		}
	}
}
