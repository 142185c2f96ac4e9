/*
 * Drives the main window: on load it puts the assembly version in the title, recolors the menu,
 * status strip and device list, appends an About entry to the window's system menu, subscribes to
 * the device list's status and list-changed events, and starts detection of installed devices.
 * Most menu handlers forward to the EDDeviceList control (find, add, upgrade, arrange, view mode,
 * update checks). The firmware-update menu items are shown or hidden from the
 * "EnableFirmwareUpdateFeature" app setting, and their checked states and the local update file
 * path are read from and written back to the executable's config file through getAppSetting and
 * setAppSetting. Closing the form cancels device search and pending operations on the list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.Reflection;

using cytaVel;
using xDeviceToolsLib;


namespace EDManager
{
	public partial class EDManagerMainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Command id of the About entry that _SetupSystemMenu appends to the system menu; WndProc
		/// matches WParam against this same value, so both uses must stay equal.
		/// </summary>
		private const int WM_ABOUTBOX = 4660;
		/// <summary>
		/// Flag values passed to AppendMenu in _SetupSystemMenu, one for the separator entry and
		/// one for the text entry.
		/// </summary>
		private const int MF_SEPARATOR = 2560;
		private const int MF_STRING = 0;

		/// <summary>
		/// Created on the first "View Error Log" click and set back to null when that window
		/// closes, so the next click builds a new one.
		/// </summary>
		private ErrorLogForm _ErrorLogForm;
		private IContainer components;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.MenuStrip menuStripMain;
		private System.Windows.Forms.ToolStripMenuItem menuFile;
		private System.Windows.Forms.StatusStrip statusStripBottom;
		private System.Windows.Forms.ToolStripMenuItem menuHelpMenu;
		private GradiantPanel mainPanel;
		private ToolStripMenuItem menuView;
		private ToolStripMenuItem viewAllDevicesToolStripMenuItem;
		private ToolStripMenuItem allToolStripMenuItem;
		private ToolStripMenuItem deviceWithRS232PortsToolStripMenuItem;
		private ToolStripMenuItem deviceWithRS422485PortsToolStripMenuItem;
		private ToolStripMenuItem onlyDevicesAssocatedToLocalPCToolStripMenuItem;
		private ToolStripMenuItem devicesNotAssociatedWithLocalSystemToolStripMenuItem;
		private ToolStripMenuItem menuTilesView;
		private ToolStripMenuItem menuTools;
		private ToolStripMenuItem menuManualAdd;
		private ToolStripSeparator toolStripSeparator1;
		private EDDeviceList EDDevicePanel;
		private ToolStripSeparator toolStripSeparator2;
		private ToolStripMenuItem menuIconsView;
		private ToolStripMenuItem menuDetailsView;
		private ToolStripStatusLabel tsMessage;
		private HelpProvider helpProvider1;
		private ToolStripMenuItem manualUpgradeToolStripMenuItem;
		private ToolStripStatusLabel tsStatusDeviceCount;
		private ToolStripSeparator toolStripSeparator3;
		private ToolStripMenuItem arrangeIconByToolStripMenuItem;
		private ToolStripMenuItem menuArrangeByDeviceName;
		private ToolStripMenuItem menuArrangeByIpAddress;
		private ToolStripMenuItem menuArrangeByMacAddress;
		private ToolStripSeparator toolStripSeparator4;
		private ToolStripMenuItem tsbtnViewErrorLog;
		private ToolStripMenuItem menuTunnelSetup;
		private ToolStripMenuItem menuHelp;
		private ToolStripSeparator toolStripSeparator5;
		private ToolStripMenuItem menuAbout;
		private ToolStripMenuItem menuFindDevices;
		private ToolStripSeparator toolStripSeparator6;
		private ToolStripMenuItem menuExit;
		private ToolStripMenuItem menuCheckForUpdate;
		private ToolStripMenuItem menuCheckDeviceFrimwareUpdate;
		private ToolStripMenuItem menuCheckBoostIOUpdate;
		private ToolStripSeparator toolStripSeparator7;
		private ToolStripMenuItem menuSetRemoveLocalFrimwareUpdate;
        private SplashScreen sp = new SplashScreen();
		// Constructor
		public EDManagerMainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();
			// Only Windows NT version 5.0 hides the Tiles item; 5.1 or 6.x keep it visible.
			OperatingSystem os =  System.Environment.OSVersion;
			// On Win2k, disable the Tiles option in the View menu
			if ((os.Platform == PlatformID.Win32NT) && (os.Version.Major == 5) && (os.Version.Minor == 0))
			{
                this.menuTilesView.Visible = false;
			}
		} // Constructor


		/// <summary>
		/// Lets the base class handle every message first, then opens a modal About box when the
		/// system menu command carries WM_ABOUTBOX.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			//process the custom system menu item for 'About'
			if(m.Msg == Win32API.WM_SYSCOMMAND)
			{
				if(m.WParam.ToInt32() == WM_ABOUTBOX)
				{
					//show an about box
					AboutBoxForm frmAbout = new AboutBoxForm();
					frmAbout.ShowDialog();
				}
			}
		}

		public static string AssemblyVersion
		{
			get
			{
				return 
					Assembly.GetExecutingAssembly().
					GetName().Version.Major.ToString() +
					"." +
					Assembly.GetExecutingAssembly().
					GetName().Version.Minor.ToString() +
					"." +
					Assembly.GetExecutingAssembly().
					GetName().Version.Build.ToString();
			}
		}

		// OnLoad
		private void EDManagerMainForm_Load(object sender, System.EventArgs e)
		{
			this.Text = "Boost.IO Manager (Version:" + AssemblyVersion + ")";
			// initialize control
            menuStripMain.BackColor = Color.FromArgb(50, 21, 47);
            statusStripBottom.BackColor = Color.FromArgb(50, 21, 47);
            EDDevicePanel.BackColor = Color.FromArgb(67, 67, 67);
			Thread.CurrentThread.Name="Boost.IO manager Main Thread";
			// GetSystemMenu needs the window handle, which exists once Load is raised.
			_SetupSystemMenu();
			EDDevicePanel.Refresh();
			// Subscribing before DetectInstalledDevices means status messages and list changes
			// raised during detection reach the status strip.
			EDDevicePanel.OnStatusMessage += new EDDeviceList.OnStatusMessageHandler(EDDevicePanel_OnStatusMessage);
			EDDevicePanel.OnDeviceListChanged+=new EDDeviceList.OnDeviceListChangedHandler(EDDevicePanel_OnDeviceListChanged);
			EDDevicePanel.DetectInstalledDevices();

			// Update
			try
			{
				// bool.Parse throws on a missing key (null) or non-boolean text; any exception in
				// this block, including one from CheckForUpdate, lands in the outer catch, which
				// writes False so the update menus stay hidden as set in the designer.
				bool enableFeature = bool.Parse(getAppSetting("EnableFirmwareUpdateFeature"));
				menuCheckForUpdate.Visible = enableFeature;
				menuCheckDeviceFrimwareUpdate.Visible = enableFeature;
				menuCheckBoostIOUpdate.Visible = enableFeature;
				menuSetRemoveLocalFrimwareUpdate.Visible = enableFeature;
				if(enableFeature)
					EDDevicePanel.CheckForUpdate();

				try
				{
					// On a missing or invalid value True is written to the config, but the item
					// keeps its unchecked default until the next start.
					menuCheckDeviceFrimwareUpdate.Checked = 
						bool.Parse(getAppSetting("CheckDeviceFirmwareUpdate"));
				}
				catch(Exception)
				{
					setAppSetting("CheckDeviceFirmwareUpdate", bool.TrueString);
				}
				try
				{
					menuCheckBoostIOUpdate.Checked = 
						bool.Parse(getAppSetting("CheckBoostIOUpdate"));
				}
				catch(Exception)
				{
					setAppSetting("CheckBoostIOUpdate", bool.TrueString);
				}
				// A missing or empty path offers "Set"; any stored path offers "Remove", matching
				// the toggle in menuSetRemoveLocalFrimwareUpdate_Click.
				if(string.IsNullOrEmpty(getAppSetting("LocalFirmwareUpdateFile")))
					menuSetRemoveLocalFrimwareUpdate.Text = "Set Local Firmware Update";
				else
					menuSetRemoveLocalFrimwareUpdate.Text = "Remove Local Firmware Update";
				
			}
			catch(Exception)
			{
				setAppSetting("EnableFirmwareUpdateFeature", bool.FalseString);
			}

		} // OnLoad

		private void EDManagerMainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Exceptions from cancelling are swallowed so they cannot stop the form from closing.
			try
			{
				EDDevicePanel.CancelFindDevice();
				EDDevicePanel.CancelAllOperations();
			}
			catch(Exception)
			{
			}
		}

		// menuAppSettings_Click event handler
		private void menuAppSettings_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show("Application settings is here");
		} // menuAppSettings_Click

		// Mouse Hove menu handler
		private void menu_MouseHover(object sender, EventArgs e)
		{
			// Also wired to separators and to the Click of the View and Help menus; a separator is
			// not a ToolStripMenuItem, so the cast yields null and nothing changes. Turns both the
			// item and its parent black.
			ToolStripMenuItem menu = sender as ToolStripMenuItem;
			if(menu == null)
				return;
			if(menu.OwnerItem != null)
				menu.OwnerItem.ForeColor = Color.Black;
			menu.ForeColor = Color.Black;
		} // Mouse Hove menu handler

		// Mouse Leave menu handler
		private void menu_MouseLeave(object sender, EventArgs e)
		{
			ToolStripMenuItem menu = sender as ToolStripMenuItem;
			if(menu == null)
				return;
			// For a drop-down item only the parent goes back to white; a top-level item restores
			// itself.
			if(menu.OwnerItem != null)
				menu.OwnerItem.ForeColor = Color.White;
			else
				menu.ForeColor = Color.White;
		} // Mouse Leave menu handler

		// Tiles view
		private void menuTilesView_Click(object sender, System.EventArgs e)
		{
			// The three view checks are set mutually exclusive before the list switches its
			// display mode; the Icons and Details handlers follow the same pattern.
			menuTilesView.Checked = true;
			menuIconsView.Checked = false;
			menuDetailsView.Checked = false;
			EDDevicePanel.ChangeView(ViewModeType.ViewModeTiles);
		}

		//Icons view
		private void menuIconsView_Click(object sender, System.EventArgs e)
		{
			menuTilesView.Checked = false;
			menuIconsView.Checked = true;
			menuDetailsView.Checked = false;
			EDDevicePanel.ChangeView(ViewModeType.ViewModeIcon);
		}

		// Detail View
		private void menuDetailsView_Click(object sender, System.EventArgs e)
		{
			menuTilesView.Checked = false;
			menuIconsView.Checked = false;
			menuDetailsView.Checked = true;
			EDDevicePanel.ChangeView(ViewModeType.ViewModeDetails);
		}


		// Add device manually
		private void menuManualAdd_Click(object sender, EventArgs e)
		{
			EDDevicePanel.AddDeviceManually();
		}

		private void manualUpgradeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			EDDevicePanel.ManualUpgrade();
		}
		
		// Device ArrangeByDeviceName
		private void menuArrangeByDeviceName_Click(object sender, EventArgs e)
		{
			EDDevicePanel.ArrangeByDeviceName();
		}

		// Device ArrangeByIpAddress
		private void menuArrangeByIpAddress_Click(object sender, EventArgs e)
		{
			EDDevicePanel.ArrangeByIpAddress();
		}

		// Device ArrangeByMacAddress
		private void menuArrangeByMacAddress_Click(object sender, EventArgs e)
		{
			EDDevicePanel.ArrangeByMacAddress();
		}

		// Setup System Menu
		private void _SetupSystemMenu()
		{
			//get handle to system menu of our form
			int handleMenu = Win32API.GetSystemMenu(this.Handle.ToInt32(), 0);
			//add menu-item seperator to system menu
			Win32API.AppendMenu(handleMenu, MF_SEPARATOR, 0, null);

			//add about menu-item to our form's system menu
			Win32API.AppendMenu(handleMenu, MF_STRING, WM_ABOUTBOX, "About Boost.IO Manager");


		} // Setup System Menu

		// event handler
		private void EDDevicePanel_OnDeviceListChanged()
		{
			//count the device
			int iNoOfDevice =  EDDevicePanel.GetNumberOfOnlineDevices();
			// Zero and one use the singular: 0 gives "0 device online", 1 gives "1 device online",
			// 2 gives "2 devices online".
			if(iNoOfDevice <= 1)
				tsStatusDeviceCount.Text = iNoOfDevice.ToString() + " device online";
			else
				tsStatusDeviceCount.Text = iNoOfDevice.ToString() + " devices online";
		}

		// event handler
		private void EDDevicePanel_OnStatusMessage(string Message)
		{
			tsMessage.Text = Message;
		}

		private void tsbtnViewErrorLog_Click(object sender, EventArgs e)
		{
			// The menu check mirrors whether the log window is shown, so each click toggles
			// between Show and Hide on the same instance.
			if(this._ErrorLogForm == null)
			{
				this._ErrorLogForm = new ErrorLogForm(); 
				this._ErrorLogForm.FormClosed+=new FormClosedEventHandler(_ErrorLogForm_FormClosed);
			}
			if(tsbtnViewErrorLog.Checked == false)
			{
				this._ErrorLogForm.Show();
				tsbtnViewErrorLog.Checked = true;
			}
			else
			{
				this._ErrorLogForm.Hide();
				tsbtnViewErrorLog.Checked = false;
			}

		}


		/// <summary>
		/// A form closed by the user is disposed, so the reference is dropped and the check
		/// cleared; the next click then creates a fresh window.
		/// </summary>
		void _ErrorLogForm_FormClosed(object sender, FormClosedEventArgs e)
		{
			tsbtnViewErrorLog.Checked = false;
			_ErrorLogForm = null;
		}

		private void menuTunnelSetup_Click(object sender, EventArgs e)
		{
			EDDevicePanel.SetupDeviceTunnel();
		}

		private void menuHelp_Click(object sender, EventArgs e)
		{
			// The help file is looked up beside the executable; Process.Start opens it through the
			// shell's file association.
			string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string filePath = folderPath + "\\BoostIO.chm";

			//Check the file. If not exist, Show error message
			if(File.Exists(filePath) == false)
			{
				MessageBox.Show("Help file not found", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			//Start the file
			try
			{
				System.Diagnostics.Process.Start(filePath);
			}
			catch(Exception)
			{
				MessageBox.Show("Error opening help file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void menuAbout_Click(object sender, EventArgs e)
		{
			AboutBoxForm frmAbout = new AboutBoxForm();
			frmAbout.ShowDialog();
			// A form shown with ShowDialog is not disposed on close, so it is released here
			// explicitly.
			frmAbout.Dispose();
		}

		private void menuFindDevices_Click(object sender, EventArgs e)
		{
			EDDevicePanel.FindDevice();
		}

		private void menuExit_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		// Application setting
		private string getAppSetting(string key)
		{
			// Opens the executable's config file on every call; a missing key returns null, which
			// callers passing the result to bool.Parse treat as invalid.
			System.Configuration.Configuration config =
				System.Configuration.ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);

			if(config.AppSettings.Settings[key] == null)
				return null;
			return config.AppSettings.Settings[key].Value;
		}

		private void setAppSetting(string key, string value)
		{
			System.Configuration.Configuration config =
				System.Configuration.ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);

			// An existing key is removed and re-added to replace its value, then only modified
			// sections are saved back to the config file.
			if(config.AppSettings.Settings[key] != null)
				config.AppSettings.Settings.Remove(key);
			config.AppSettings.Settings.Add(key, value);
			config.Save(System.Configuration.ConfigurationSaveMode.Modified);
		}

		/// <summary>
		/// CheckOnClick flips Checked before Click is raised, so the saved value is the new state.
		/// </summary>
		private void menuCheckDeviceFrimwareUpdate_Click(object sender, EventArgs e)
		{
			setAppSetting("CheckDeviceFirmwareUpdate", menuCheckDeviceFrimwareUpdate.Checked.ToString());
			EDDevicePanel.CheckForUpdate();
		}

		private void menuCheckBoostIOUpdate_Click(object sender, EventArgs e)
		{
			setAppSetting("CheckBoostIOUpdate", menuCheckBoostIOUpdate.Checked.ToString());
			EDDevicePanel.CheckForUpdate();
		}
		
		private void menuSetRemoveLocalFrimwareUpdate_Click(object sender, EventArgs e)
		{
			// Acts as a toggle: with no stored path the user picks a file, otherwise they are
			// asked whether to clear it.
			string localUpdateFile = getAppSetting("LocalFirmwareUpdateFile");
			if(string.IsNullOrEmpty(localUpdateFile))
			{
				OpenFileDialog ofd = new OpenFileDialog();
				// Three filter entries: both extensions together first, then each on its own.
				ofd.Filter = "ED Firmware Files (*.efw;*.fw)|*.efw;*.fw";
				ofd.Filter += "|Encrypted Firmware File (*.efw)|*.efw";
				ofd.Filter += "|Firmware File (*.fw)|*.fw";
				ofd.Title = "Please select local firmware update file";
				// Cancelling returns before CheckForUpdate runs; answering No in the remove prompt
				// still reaches CheckForUpdate below.
				if(ofd.ShowDialog() == DialogResult.Cancel)
				{
					ofd.Dispose();
					return;
				}
				setAppSetting("LocalFirmwareUpdateFile", ofd.FileName);
				ofd.Dispose();
				menuSetRemoveLocalFrimwareUpdate.Text = "Remove Local Firmware Update";
			}
			else
			{
				if(MessageBox.Show("Local firmware update file is '" + localUpdateFile + "'.\r\nDo you want to remove?",
					"Local firmware update file",
					MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
				{
					// Stores an empty string instead of removing the key; getAppSetting then
					// returns it and string.IsNullOrEmpty treats it as unset.
					setAppSetting("LocalFirmwareUpdateFile", "");
					menuSetRemoveLocalFrimwareUpdate.Text = "Set Local Firmware Update";
				}
			}
			EDDevicePanel.CheckForUpdate();
		}

		private void menuStripMain_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
		{

		}

	} // class 
}
