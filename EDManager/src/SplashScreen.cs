using System.Windows.Forms;

namespace EDManager
{
	/// <summary>
	/// The start-up splash window; the main form holds one.
	/// </summary>
	public class SplashScreen : Form
	{
		public SplashScreen()
		{
			this.FormBorderStyle = FormBorderStyle.None;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ShowInTaskbar = false;
		}
	}
}
