using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace EDManager
{
	/// <summary>
	/// Shows the log lines TraceLogger writes while it is open: a trace listener joins the
	/// program's listeners (app.config's switches decide what is written) from Load until the form
	/// is disposed, so lines written while it is hidden are there when it is shown again.
	/// </summary>
	public class ErrorLogForm : Form
	{
		private TextBox _txtLog;
		private LogListener _Listener;

		public ErrorLogForm()
		{
			this._txtLog = new TextBox();
			this._txtLog.Multiline = true;
			this._txtLog.ReadOnly = true;
			this._txtLog.ScrollBars = ScrollBars.Both;
			this._txtLog.WordWrap = false;
			this._txtLog.Font = new Font(FontFamily.GenericMonospace, 8.25f);
			this._txtLog.Dock = DockStyle.Fill;

			this.Text = "Error Log";
			this.ClientSize = new Size(640, 300);
			this.ShowInTaskbar = false;
			this.Controls.Add(this._txtLog);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			this._Listener = new LogListener(this);
			Trace.Listeners.Add(this._Listener);
		}

		protected override void Dispose(bool disposing)
		{
			if (this._Listener != null)
			{
				Trace.Listeners.Remove(this._Listener);
				this._Listener = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Appends on the form's thread; BeginInvoke, since the writer may hold the trace lock the
		/// form's thread waits for.
		/// </summary>
		private void _Append(string Text)
		{
			try
			{
				this.BeginInvoke((MethodInvoker)delegate
				{
					this._txtLog.AppendText(Text);
				});
			}
			catch (Exception)
			{
				// the form is closing
			}
		}

		private sealed class LogListener : TraceListener
		{
			private readonly ErrorLogForm _Form;

			public LogListener(ErrorLogForm Form)
			{
				this._Form = Form;
			}

			public override void Write(string message)
			{
				this._Form._Append(message);
			}

			public override void WriteLine(string message)
			{
				this._Form._Append(message + Environment.NewLine);
			}
		}
	}
}
