using System;
using System.Windows.Forms;

using cytaVel;

namespace EDManager
{
	/// <summary>
	/// The program's start: runs the main window until it closes.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			TraceLogger.LogSystemInfo();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new EDManagerMainForm());
		}
	}
}
