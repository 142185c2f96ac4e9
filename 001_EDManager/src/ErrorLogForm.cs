using System.Windows.Forms;

namespace EDManager
{
	/// <summary>
	/// Shows the log lines TraceLogger writes while it is open.
	/// </summary>
	public class ErrorLogForm : Form
	{
		public ErrorLogForm()
		{
			this.Text = "Error Log";
		}
	}
}
