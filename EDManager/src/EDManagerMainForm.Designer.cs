using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;

using cytaVel;
using xDeviceToolsLib;

namespace EDManager
{
	public partial class EDManagerMainForm : System.Windows.Forms.Form
	{

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EDManagerMainForm));
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.statusStripBottom = new System.Windows.Forms.StatusStrip();
			this.tsMessage = new System.Windows.Forms.ToolStripStatusLabel();
			this.tsStatusDeviceCount = new System.Windows.Forms.ToolStripStatusLabel();
			this.helpProvider1 = new System.Windows.Forms.HelpProvider();
			this.mainPanel = new cytaVel.GradiantPanel(this.components);
			this.EDDevicePanel = new cytaVel.EDDeviceList();
			this.menuStripMain = new System.Windows.Forms.MenuStrip();
			this.menuFile = new System.Windows.Forms.ToolStripMenuItem();
			this.menuFindDevices = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
			this.menuExit = new System.Windows.Forms.ToolStripMenuItem();
			this.menuTools = new System.Windows.Forms.ToolStripMenuItem();
			this.menuManualAdd = new System.Windows.Forms.ToolStripMenuItem();
			this.menuTunnelSetup = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.manualUpgradeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuView = new System.Windows.Forms.ToolStripMenuItem();
			this.viewAllDevicesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.allToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deviceWithRS232PortsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deviceWithRS422485PortsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.onlyDevicesAssocatedToLocalPCToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.devicesNotAssociatedWithLocalSystemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.menuTilesView = new System.Windows.Forms.ToolStripMenuItem();
			this.menuIconsView = new System.Windows.Forms.ToolStripMenuItem();
			this.menuDetailsView = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.arrangeIconByToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuArrangeByDeviceName = new System.Windows.Forms.ToolStripMenuItem();
			this.menuArrangeByIpAddress = new System.Windows.Forms.ToolStripMenuItem();
			this.menuArrangeByMacAddress = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.tsbtnViewErrorLog = new System.Windows.Forms.ToolStripMenuItem();
			this.menuHelpMenu = new System.Windows.Forms.ToolStripMenuItem();
			this.menuCheckForUpdate = new System.Windows.Forms.ToolStripMenuItem();
			this.menuCheckDeviceFrimwareUpdate = new System.Windows.Forms.ToolStripMenuItem();
			this.menuCheckBoostIOUpdate = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
			this.menuSetRemoveLocalFrimwareUpdate = new System.Windows.Forms.ToolStripMenuItem();
			this.menuHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
			this.menuAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.statusStripBottom.SuspendLayout();
			this.mainPanel.SuspendLayout();
			this.menuStripMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "Locate.jpg");
			// 
			// statusStripBottom
			// 
			this.statusStripBottom.AccessibleName = "statusStripBottom";
			this.statusStripBottom.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(192)))), ((int)(((byte)(128)))));
			this.statusStripBottom.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsMessage,
            this.tsStatusDeviceCount});
			this.statusStripBottom.Location = new System.Drawing.Point(0, 542);
			this.statusStripBottom.Name = "statusStripBottom";
			this.statusStripBottom.Size = new System.Drawing.Size(784, 22);
			this.statusStripBottom.TabIndex = 10;
			this.statusStripBottom.Tag = "statusStripBottom";
			this.statusStripBottom.Text = "0 device found.";
			// 
			// tsMessage
			// 
			this.tsMessage.ForeColor = System.Drawing.Color.White;
			this.tsMessage.Name = "tsMessage";
			this.tsMessage.Size = new System.Drawing.Size(681, 17);
			this.tsMessage.Spring = true;
			this.tsMessage.Text = "Idle";
			this.tsMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// tsStatusDeviceCount
			// 
			this.tsStatusDeviceCount.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.tsStatusDeviceCount.ForeColor = System.Drawing.Color.White;
			this.tsStatusDeviceCount.Name = "tsStatusDeviceCount";
			this.tsStatusDeviceCount.Size = new System.Drawing.Size(88, 17);
			this.tsStatusDeviceCount.Text = "0 device found.";
			// 
			// mainPanel
			// 
			this.mainPanel.AccessibleName = "mainPanel";
			this.mainPanel.BackColor = System.Drawing.Color.Transparent;
			this.mainPanel.BorderColor = System.Drawing.Color.White;
			this.mainPanel.Controls.Add(this.EDDevicePanel);
			this.mainPanel.Controls.Add(this.menuStripMain);
			this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.mainPanel.GradiantMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
			this.mainPanel.GradientEndColor = System.Drawing.Color.Transparent;
			this.mainPanel.GradientStartColor = System.Drawing.Color.White;
			this.mainPanel.Image = ((System.Drawing.Image)(resources.GetObject("mainPanel.Image")));
			this.mainPanel.ImageLocation = new System.Drawing.Point(4, 4);
			this.mainPanel.ImageRightToLeft = true;
			this.mainPanel.ImageSize = new System.Drawing.Size(246, 42);
			this.mainPanel.Location = new System.Drawing.Point(0, 0);
			this.mainPanel.Name = "mainPanel";
			this.mainPanel.RoundCornerRadius = 1;
			this.mainPanel.ShadowColor = System.Drawing.Color.DimGray;
			this.mainPanel.ShadowOffSet = 1;
			this.mainPanel.Size = new System.Drawing.Size(784, 542);
			this.mainPanel.TabIndex = 11;
			this.mainPanel.Tag = "mainPanel";
			// 
			// EDDevicePanel
			// 
			this.EDDevicePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.EDDevicePanel.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
			this.EDDevicePanel.BackColor = System.Drawing.Color.White;
			this.EDDevicePanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.EDDevicePanel.Location = new System.Drawing.Point(0, 77);
			this.EDDevicePanel.Name = "EDDevicePanel";
			this.EDDevicePanel.Size = new System.Drawing.Size(784, 467);
			this.EDDevicePanel.TabIndex = 10;
			// 
			// menuStripMain
			// 
			this.menuStripMain.AccessibleName = "menuStripMain";
			this.menuStripMain.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.menuStripMain.AutoSize = false;
			this.menuStripMain.BackColor = System.Drawing.Color.Red;
			this.menuStripMain.Dock = System.Windows.Forms.DockStyle.None;
			this.menuStripMain.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.menuStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuFile,
            this.menuTools,
            this.menuView,
            this.menuHelpMenu});
			this.menuStripMain.Location = new System.Drawing.Point(0, 50);
			this.menuStripMain.Name = "menuStripMain";
			this.menuStripMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
			this.menuStripMain.ShowItemToolTips = true;
			this.menuStripMain.Size = new System.Drawing.Size(784, 27);
			this.menuStripMain.TabIndex = 9;
			this.menuStripMain.Tag = "menuStripMain";
			this.menuStripMain.Text = "menuStripMain";
			this.menuStripMain.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.menuStripMain_ItemClicked);
			// 
			// menuFile
			// 
			this.menuFile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.menuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuFindDevices,
            this.toolStripSeparator6,
            this.menuExit});
			this.menuFile.ForeColor = System.Drawing.Color.White;
			this.menuFile.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.menuFile.ImageTransparentColor = System.Drawing.Color.Transparent;
			this.menuFile.Name = "menuFile";
			this.menuFile.Size = new System.Drawing.Size(40, 23);
			this.menuFile.Text = "&File";
			this.menuFile.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuFile.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuFile.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuFindDevices
			// 
			this.menuFindDevices.Name = "menuFindDevices";
			this.menuFindDevices.ShortcutKeys = System.Windows.Forms.Keys.F5;
			this.menuFindDevices.Size = new System.Drawing.Size(177, 22);
			this.menuFindDevices.Text = "&Find Devices";
			this.menuFindDevices.Click += new System.EventHandler(this.menuFindDevices_Click);
			this.menuFindDevices.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuFindDevices.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuFindDevices.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// toolStripSeparator6
			// 
			this.toolStripSeparator6.Name = "toolStripSeparator6";
			this.toolStripSeparator6.Size = new System.Drawing.Size(174, 6);
			// 
			// menuExit
			// 
			this.menuExit.Name = "menuExit";
			this.menuExit.Size = new System.Drawing.Size(177, 22);
			this.menuExit.Text = "&Exit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			this.menuExit.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuExit.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuExit.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuTools
			// 
			this.menuTools.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuManualAdd,
            this.menuTunnelSetup,
            this.toolStripSeparator1,
            this.manualUpgradeToolStripMenuItem});
			this.menuTools.ForeColor = System.Drawing.Color.White;
			this.menuTools.Name = "menuTools";
			this.menuTools.Size = new System.Drawing.Size(53, 23);
			this.menuTools.Text = "&Tools";
			this.menuTools.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuTools.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuTools.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuManualAdd
			// 
			this.menuManualAdd.Name = "menuManualAdd";
			this.menuManualAdd.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.A | System.Windows.Forms.Keys.Alt)));
			this.menuManualAdd.Size = new System.Drawing.Size(258, 22);
			this.menuManualAdd.Text = "Add Device Manually";
			this.menuManualAdd.Click += new System.EventHandler(this.menuManualAdd_Click);
			this.menuManualAdd.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuManualAdd.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuManualAdd.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuTunnelSetup
			// 
			this.menuTunnelSetup.Enabled = false;
			this.menuTunnelSetup.Name = "menuTunnelSetup";
			this.menuTunnelSetup.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.T | System.Windows.Forms.Keys.Alt)));
			this.menuTunnelSetup.Size = new System.Drawing.Size(258, 22);
			this.menuTunnelSetup.Text = "Setup Device Tunnel";
			this.menuTunnelSetup.Visible = false;
			this.menuTunnelSetup.Click += new System.EventHandler(this.menuTunnelSetup_Click);
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			this.toolStripSeparator1.Size = new System.Drawing.Size(255, 6);
			this.toolStripSeparator1.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.toolStripSeparator1.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.toolStripSeparator1.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// manualUpgradeToolStripMenuItem
			// 
			this.manualUpgradeToolStripMenuItem.Name = "manualUpgradeToolStripMenuItem";
			this.manualUpgradeToolStripMenuItem.Size = new System.Drawing.Size(258, 22);
			this.manualUpgradeToolStripMenuItem.Text = "Manual Upgrade";
			this.manualUpgradeToolStripMenuItem.Click += new System.EventHandler(this.manualUpgradeToolStripMenuItem_Click);
			this.manualUpgradeToolStripMenuItem.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.manualUpgradeToolStripMenuItem.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.manualUpgradeToolStripMenuItem.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuView
			// 
			this.menuView.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.viewAllDevicesToolStripMenuItem,
            this.toolStripSeparator2,
            this.menuTilesView,
            this.menuIconsView,
            this.menuDetailsView,
            this.toolStripSeparator3,
            this.arrangeIconByToolStripMenuItem,
            this.toolStripSeparator4,
            this.tsbtnViewErrorLog});
			this.menuView.ForeColor = System.Drawing.Color.White;
			this.menuView.Name = "menuView";
			this.menuView.Size = new System.Drawing.Size(51, 23);
			this.menuView.Text = "&View";
			this.menuView.Click += new System.EventHandler(this.menu_MouseHover);
			this.menuView.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuView.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuView.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// viewAllDevicesToolStripMenuItem
			// 
			this.viewAllDevicesToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.allToolStripMenuItem,
            this.deviceWithRS232PortsToolStripMenuItem,
            this.deviceWithRS422485PortsToolStripMenuItem,
            this.onlyDevicesAssocatedToLocalPCToolStripMenuItem,
            this.devicesNotAssociatedWithLocalSystemToolStripMenuItem});
			this.viewAllDevicesToolStripMenuItem.Name = "viewAllDevicesToolStripMenuItem";
			this.viewAllDevicesToolStripMenuItem.Size = new System.Drawing.Size(208, 22);
			this.viewAllDevicesToolStripMenuItem.Text = "Filter View (Not Yet)";
			this.viewAllDevicesToolStripMenuItem.Visible = false;
			// 
			// allToolStripMenuItem
			// 
			this.allToolStripMenuItem.Checked = true;
			this.allToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.allToolStripMenuItem.Name = "allToolStripMenuItem";
			this.allToolStripMenuItem.Size = new System.Drawing.Size(349, 22);
			this.allToolStripMenuItem.Text = "All";
			// 
			// deviceWithRS232PortsToolStripMenuItem
			// 
			this.deviceWithRS232PortsToolStripMenuItem.Name = "deviceWithRS232PortsToolStripMenuItem";
			this.deviceWithRS232PortsToolStripMenuItem.Size = new System.Drawing.Size(349, 22);
			this.deviceWithRS232PortsToolStripMenuItem.Text = "Devices with RS232 Ports";
			// 
			// deviceWithRS422485PortsToolStripMenuItem
			// 
			this.deviceWithRS422485PortsToolStripMenuItem.Name = "deviceWithRS422485PortsToolStripMenuItem";
			this.deviceWithRS422485PortsToolStripMenuItem.Size = new System.Drawing.Size(349, 22);
			this.deviceWithRS422485PortsToolStripMenuItem.Text = "Devices with RS422/485 Ports";
			// 
			// onlyDevicesAssocatedToLocalPCToolStripMenuItem
			// 
			this.onlyDevicesAssocatedToLocalPCToolStripMenuItem.Name = "onlyDevicesAssocatedToLocalPCToolStripMenuItem";
			this.onlyDevicesAssocatedToLocalPCToolStripMenuItem.Size = new System.Drawing.Size(349, 22);
			this.onlyDevicesAssocatedToLocalPCToolStripMenuItem.Text = "Devices Associated with Local System";
			// 
			// devicesNotAssociatedWithLocalSystemToolStripMenuItem
			// 
			this.devicesNotAssociatedWithLocalSystemToolStripMenuItem.Name = "devicesNotAssociatedWithLocalSystemToolStripMenuItem";
			this.devicesNotAssociatedWithLocalSystemToolStripMenuItem.Size = new System.Drawing.Size(349, 22);
			this.devicesNotAssociatedWithLocalSystemToolStripMenuItem.Text = "Devices Not Associated with Local System";
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			this.toolStripSeparator2.Size = new System.Drawing.Size(205, 6);
			this.toolStripSeparator2.Visible = false;
			// 
			// menuTilesView
			// 
			this.menuTilesView.Checked = true;
			this.menuTilesView.CheckState = System.Windows.Forms.CheckState.Checked;
			this.menuTilesView.Name = "menuTilesView";
			this.menuTilesView.Size = new System.Drawing.Size(208, 22);
			this.menuTilesView.Text = "Tiles";
			this.menuTilesView.Click += new System.EventHandler(this.menuTilesView_Click);
			this.menuTilesView.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuTilesView.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuTilesView.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuIconsView
			// 
			this.menuIconsView.Name = "menuIconsView";
			this.menuIconsView.Size = new System.Drawing.Size(208, 22);
			this.menuIconsView.Text = "Icons";
			this.menuIconsView.Click += new System.EventHandler(this.menuIconsView_Click);
			this.menuIconsView.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuIconsView.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuIconsView.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuDetailsView
			// 
			this.menuDetailsView.Name = "menuDetailsView";
			this.menuDetailsView.Size = new System.Drawing.Size(208, 22);
			this.menuDetailsView.Text = "Details";
			this.menuDetailsView.Click += new System.EventHandler(this.menuDetailsView_Click);
			this.menuDetailsView.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuDetailsView.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuDetailsView.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			this.toolStripSeparator3.Size = new System.Drawing.Size(205, 6);
			this.toolStripSeparator3.Visible = false;
			// 
			// arrangeIconByToolStripMenuItem
			// 
			this.arrangeIconByToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuArrangeByDeviceName,
            this.menuArrangeByIpAddress,
            this.menuArrangeByMacAddress});
			this.arrangeIconByToolStripMenuItem.Name = "arrangeIconByToolStripMenuItem";
			this.arrangeIconByToolStripMenuItem.Size = new System.Drawing.Size(208, 22);
			this.arrangeIconByToolStripMenuItem.Text = "Arrange Icons by";
			this.arrangeIconByToolStripMenuItem.Visible = false;
			// 
			// menuArrangeByDeviceName
			// 
			this.menuArrangeByDeviceName.Name = "menuArrangeByDeviceName";
			this.menuArrangeByDeviceName.Size = new System.Drawing.Size(163, 22);
			this.menuArrangeByDeviceName.Text = "Device Name";
			this.menuArrangeByDeviceName.Click += new System.EventHandler(this.menuArrangeByDeviceName_Click);
			// 
			// menuArrangeByIpAddress
			// 
			this.menuArrangeByIpAddress.Name = "menuArrangeByIpAddress";
			this.menuArrangeByIpAddress.Size = new System.Drawing.Size(163, 22);
			this.menuArrangeByIpAddress.Text = "IP Address";
			this.menuArrangeByIpAddress.Click += new System.EventHandler(this.menuArrangeByIpAddress_Click);
			// 
			// menuArrangeByMacAddress
			// 
			this.menuArrangeByMacAddress.Name = "menuArrangeByMacAddress";
			this.menuArrangeByMacAddress.Size = new System.Drawing.Size(163, 22);
			this.menuArrangeByMacAddress.Text = "MAC Address";
			this.menuArrangeByMacAddress.Click += new System.EventHandler(this.menuArrangeByMacAddress_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			this.toolStripSeparator4.Size = new System.Drawing.Size(205, 6);
			// 
			// tsbtnViewErrorLog
			// 
			this.tsbtnViewErrorLog.Name = "tsbtnViewErrorLog";
			this.tsbtnViewErrorLog.Size = new System.Drawing.Size(208, 22);
			this.tsbtnViewErrorLog.Text = "View Error Log";
			this.tsbtnViewErrorLog.Click += new System.EventHandler(this.tsbtnViewErrorLog_Click);
			// 
			// menuHelpMenu
			// 
			this.menuHelpMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuCheckForUpdate,
            this.menuHelp,
            this.toolStripSeparator5,
            this.menuAbout});
			this.menuHelpMenu.ForeColor = System.Drawing.Color.White;
			this.menuHelpMenu.Name = "menuHelpMenu";
			this.menuHelpMenu.Size = new System.Drawing.Size(48, 23);
			this.menuHelpMenu.Text = "&Help";
			this.menuHelpMenu.Click += new System.EventHandler(this.menu_MouseHover);
			this.menuHelpMenu.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuHelpMenu.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuHelpMenu.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// menuCheckForUpdate
			// 
			this.menuCheckForUpdate.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuCheckDeviceFrimwareUpdate,
            this.menuCheckBoostIOUpdate,
            this.toolStripSeparator7,
            this.menuSetRemoveLocalFrimwareUpdate});
			this.menuCheckForUpdate.Name = "menuCheckForUpdate";
			this.menuCheckForUpdate.Size = new System.Drawing.Size(236, 22);
			this.menuCheckForUpdate.Text = "Check For Update";
			this.menuCheckForUpdate.Visible = false;
			// 
			// menuCheckDeviceFrimwareUpdate
			// 
			this.menuCheckDeviceFrimwareUpdate.CheckOnClick = true;
			this.menuCheckDeviceFrimwareUpdate.Name = "menuCheckDeviceFrimwareUpdate";
			this.menuCheckDeviceFrimwareUpdate.Size = new System.Drawing.Size(308, 22);
			this.menuCheckDeviceFrimwareUpdate.Text = "Check Device Firmware Update";
			this.menuCheckDeviceFrimwareUpdate.Visible = false;
			this.menuCheckDeviceFrimwareUpdate.Click += new System.EventHandler(this.menuCheckDeviceFrimwareUpdate_Click);
			// 
			// menuCheckBoostIOUpdate
			// 
			this.menuCheckBoostIOUpdate.CheckOnClick = true;
			this.menuCheckBoostIOUpdate.Name = "menuCheckBoostIOUpdate";
			this.menuCheckBoostIOUpdate.Size = new System.Drawing.Size(308, 22);
			this.menuCheckBoostIOUpdate.Text = "Check Boost.IO Update";
			this.menuCheckBoostIOUpdate.Visible = false;
			this.menuCheckBoostIOUpdate.Click += new System.EventHandler(this.menuCheckBoostIOUpdate_Click);
			// 
			// toolStripSeparator7
			// 
			this.toolStripSeparator7.Name = "toolStripSeparator7";
			this.toolStripSeparator7.Size = new System.Drawing.Size(305, 6);
			// 
			// menuSetRemoveLocalFrimwareUpdate
			// 
			this.menuSetRemoveLocalFrimwareUpdate.Name = "menuSetRemoveLocalFrimwareUpdate";
			this.menuSetRemoveLocalFrimwareUpdate.Size = new System.Drawing.Size(308, 22);
			this.menuSetRemoveLocalFrimwareUpdate.Text = "Set/Remove Local Firmware Update";
			this.menuSetRemoveLocalFrimwareUpdate.Visible = false;
			this.menuSetRemoveLocalFrimwareUpdate.Click += new System.EventHandler(this.menuSetRemoveLocalFrimwareUpdate_Click);
			// 
			// menuHelp
			// 
			this.menuHelp.Name = "menuHelp";
			this.menuHelp.ShortcutKeys = System.Windows.Forms.Keys.F1;
			this.menuHelp.Size = new System.Drawing.Size(236, 22);
			this.menuHelp.Text = "&Help";
			this.menuHelp.Click += new System.EventHandler(this.menuHelp_Click);
			this.menuHelp.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuHelp.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuHelp.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// toolStripSeparator5
			// 
			this.toolStripSeparator5.Name = "toolStripSeparator5";
			this.toolStripSeparator5.Size = new System.Drawing.Size(233, 6);
			// 
			// menuAbout
			// 
			this.menuAbout.Name = "menuAbout";
			this.menuAbout.Size = new System.Drawing.Size(236, 22);
			this.menuAbout.Text = "About Boost.IO Manager";
			this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
			this.menuAbout.MouseEnter += new System.EventHandler(this.menu_MouseHover);
			this.menuAbout.MouseLeave += new System.EventHandler(this.menu_MouseLeave);
			this.menuAbout.MouseHover += new System.EventHandler(this.menu_MouseHover);
			// 
			// EDManagerMainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(784, 564);
			this.Controls.Add(this.mainPanel);
			this.Controls.Add(this.statusStripBottom);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStripMain;
			this.MinimumSize = new System.Drawing.Size(600, 500);
			this.Name = "EDManagerMainForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Boost.IO Manager";
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EDManagerMainForm_FormClosing);
			this.Load += new System.EventHandler(this.EDManagerMainForm_Load);
			this.statusStripBottom.ResumeLayout(false);
			this.statusStripBottom.PerformLayout();
			this.mainPanel.ResumeLayout(false);
			this.menuStripMain.ResumeLayout(false);
			this.menuStripMain.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
