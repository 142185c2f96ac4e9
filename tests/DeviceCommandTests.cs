/*
 * Tests device commands against the devices of the test LAN: the name and IP dialogs checking
 * their input; locate, rename, change-IP and refresh; reboot and leaving the LAN; list views and
 * sorting; GradiantPanel painting; settings export, import and factory restore; the connectivity
 * test; and how SendCgiToDevice judges replies from a local listener. Three helpers share the
 * flow. NewDevice creates a device off the UI thread, Add puts it in a list and waits until it is
 * online with its first info reload finished, and InHost hosts a list in a shown form. Tests that
 * change device 4 mostly put its name, mask and gateway back afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    /// <summary>
    /// Device commands, list views, settings export/import and the connectivity test against the
    /// device stand-ins. Commands that change a device go to device 4, which this class adds
    /// (ED-038, 8 IO lines, a reboot keeps it off the LAN for 15 s) and removes again.
    /// </summary>
    [Collection("TestLan")]
    public class DeviceCommandTests : IClassFixture<DeviceCommandTests.SpareDevice>
    {
        /// <summary>
        /// Class fixture, built once before the first test of the class and disposed after the
        /// last, so device 4 exists for every test here. The options variable is set before "add 4"
        /// so that it is in place when the device is added.
        /// </summary>
        public class SpareDevice : IDisposable
        {
            public SpareDevice()
            {
                Environment.SetEnvironmentVariable("EDLAN_EXTRA_OPTS_4", "--iolines 8 --reboot 15");
                TestLanFixture.Lan("add 4");
            }

            /// <summary>
            /// Takes device 4 off the LAN after the last test of the class, whether or not the
            /// tests passed.
            /// </summary>
            public void Dispose()
            {
                TestLanFixture.Lan("del 4");
            }
        }

        /// <summary>
        /// Computed once, when the class is first used; the device-4 tests and the IP dialog test
        /// all compare against this address.
        /// </summary>
        private static readonly string _Ip4 = TestLanFixture.IPAddressOf(4);

        /// <summary>
        /// Returns only once the device is Online and no info reload from _RetrieveDeviceInfoThread
        /// is still running, so a refresh a test asks for later is not dropped. The test fails if
        /// that takes more than 10 s.
        /// </summary>
        private static EDDevice Add(EDDeviceList List, int Device)
        {
            EDDevice dev = NewDevice(Device);
            // Set before the device joins the list, so the list checks the device at this interval
            // from the start.
            dev.CheckDeviceOnlineInterval = 2000;
            List.AddDeviceManually(dev, false);
            // A reload asked for while one runs is dropped, so the first one is let finish.
            Func<Thread> reload = () => UI.Field<Thread>(dev, "_RetrieveDeviceInfoThread");
            Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Online && (reload() == null || !reload().IsAlive), 10000));
            return dev;
        }

        /// <summary>
        /// AddDevice starts the icon download, whose end is posted to the calling thread's
        /// synchronization context; on a worker it cannot be left to a test thread that stops
        /// pumping (the download keeps its connection to the device until then).
        /// </summary>
        private static EDDevice NewDevice(int Device)
        {
            // Uses port 9000, the same port DeviceInfo queries.
            EDDevice dev = OffUiThread(() => new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(Device), 9000));
            Assert.NotNull(dev);
            return dev;
        }

        /// <summary>
        /// Queries the device afresh on every call. Tests poll it, treating null as the device
        /// being unreachable (rebooting or reset) and non-null as the device being back.
        /// </summary>
        private static DeviceInfoXMLContent DeviceInfo(string Ip)
        {
            return new EDDeviceUtil().RetrieveDeviceInfoXmlContent(Ip, "", 9000, 3000);
        }

        /// <summary>
        /// Runs a long call on a worker while this thread pumps messages, so the list's Invokes
        /// (e.g. from the icon download, which holds its connection meanwhile) can finish.
        /// </summary>
        private static T OffUiThread<T>(Func<T> Work)
        {
            // result is written by the worker and read only after the wait has seen the thread
            // end, so the read follows the write.
            T result = default(T);
            Thread worker = new Thread(() => result = Work());
            worker.Start();
            // Allows up to two minutes; if the worker is still alive by then, the assertion throws
            // and default(T) is never returned.
            Assert.True(UI.WaitFor(() => !worker.IsAlive, 120000));
            return result;
        }

        private static void Cgi(string Ip, string Request)
        {
            // One GET to the device's web port 80, whose request line ends in a single CRLF; the
            // test fails unless SendCgiToDevice reports success.
            Assert.True(new EDDeviceUtil().SendCgiToDevice(Ip, 80, "GET " + Request + " HTTP/1.1\r\n", true));
        }

        /// <summary>
        /// The list sits in a shown form so its window handle exists for the Invokes made by its
        /// devices. CancelAllOperations runs in finally, so even a failing test stops the list's
        /// work before the host form is disposed.
        /// </summary>
        private static void InHost(Action<EDDeviceList> Test)
        {
            using (Form host = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                list.Dock = DockStyle.Fill;
                host.Controls.Add(list);
                host.Show();
                try
                {
                    Test(list);
                }
                finally
                {
                    list.CancelAllOperations();
                }
            }
        }

        [Fact]
        public void FormsReturnTheirValuesAndStayOpenOnAnEmptyNameOrMalformedAddress()
        {
            using (NameChangeForm form = new NameChangeForm())
            {
                form.DeviceName = "edsim-4";
                form.Show();
                TextBox name = UI.Field<TextBox>(form, "_txtDeviceName");
                Assert.Equal("edsim-4", name.Text);
                // A name of only spaces is refused: DialogResult stays None and the label asks for
                // a name. A real name then closes with OK and is read back through DeviceName.
                name.Text = "  ";
                UI.Field<Button>(form, "_btnOK").PerformClick();
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Equal("Please enter a device name.", UI.Field<Label>(form, "_lblMessage").Text);
                name.Text = "Line 4";
                UI.Field<Button>(form, "_btnOK").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("Line 4", form.DeviceName);
            }

            using (ChangeIPAddressForm form = new ChangeIPAddressForm())
            {
                form.CurrentIPAddress = form.StaticIPAddress = _Ip4;
                form.MaskAddress = "255.255.255.0";
                form.GatewayAddress = "10.77.0.1";
                form.UseDHCP = true;
                form.Show();
                CheckBox dhcp = UI.Field<CheckBox>(form, "_chkUseDHCP");
                TextBox gateway = UI.Field<TextBox>(form, "_txtGateway");
                // With DHCP checked the gateway box is disabled. Unchecking DHCP enables it, and
                // it shows the gateway that was set before Show.
                Assert.True(dhcp.Checked);
                Assert.False(gateway.Enabled);
                dhcp.Checked = false;
                Assert.True(gateway.Enabled);
                Assert.Equal("10.77.0.1", gateway.Text);

                // Three octets are not a valid gateway, so the form stays open with a message. A
                // full address is accepted, and the properties then report DHCP off, the new
                // gateway and the unchanged mask.
                gateway.Text = "10.77.0";
                UI.Field<Button>(form, "_btnOK").PerformClick();
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Contains("valid gateway", UI.Field<Label>(form, "_lblMessage").Text);
                gateway.Text = "10.77.0.254";
                UI.Field<Button>(form, "_btnOK").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.False(form.UseDHCP);
                Assert.Equal("10.77.0.254", form.GatewayAddress);
                Assert.Equal("255.255.255.0", form.MaskAddress);
            }
        }

        [Fact]
        public void LocateRenameChangeIPAndRefreshReachTheDeviceAndTheListShowsTheResult()
        {
            InHost(list =>
            {
                EDDevice dev = Add(list, 4);
                ListView lv = UI.Field<ListView>(list, "lvDevices");
                // Only device 4 is in this list, so Single() finds exactly one row.
                ListViewItem row = lv.Items.Cast<ListViewItem>().Single();
                row.Selected = true;

                UI.Field<ToolStripMenuItem>(list, "locateDeviceToolStripMenuItem").PerformClick();
                // Locate is confirmed through device 4's log file, in EDLAN_DIR or /tmp/edlan when
                // that is unset, where a "buzz: locate" line must appear within 5 s.
                string log = Path.Combine(Environment.GetEnvironmentVariable("EDLAN_DIR") ?? "/tmp/edlan", "dev4.log");
                Assert.True(UI.WaitFor(() => File.ReadAllText(log).Contains("buzz: locate"), 5000));

                // The new name contains a space and an ampersand and must come back unchanged in
                // the row's first column within 10 s.
                Assert.True(dev.Rename("Line 4 & Press"));
                Assert.True(UI.WaitFor(() => row.SubItems[0].Text == "Line 4 & Press", 10000));

                // Keeps the address but sets a /16 mask and a new gateway. A three-octet address
                // must make ChangeIP return false.
                Assert.True(dev.ChangeIP(false, _Ip4, "255.255.0.0", "10.77.0.254"));
                Assert.False(dev.ChangeIP(false, "10.77.0", "255.255.0.0", "10.77.0.254"));
                // The name is set straight through the device's web interface, outside the list.
                // The Refresh menu item then has to bring edsim-4 into the row and reload the
                // mask, gateway and DHCP flag checked below.
                Cgi(_Ip4, "/dev.cgi?devname=edsim-4");
                UI.Field<ToolStripMenuItem>(list, "refreshToolStripMenuItem").PerformClick();
                Assert.True(UI.WaitFor(() => row.SubItems[0].Text == "edsim-4", 10000));
                Assert.Equal("255.255.0.0", dev.NetworkMask);
                Assert.Equal("10.77.0.254", dev.GatewayAddress);
                Assert.False(dev.IsDHCP);
                Assert.True(dev.ChangeIP(false, _Ip4, "255.255.255.0", "10.77.0.1"));
            });
        }

        [Fact]
        public void RebootAndLeavingTheLanTurnTheDeviceOfflineUntilItIsBackAndTheCountFollows()
        {
            UI.OnOwnThread(() =>
            {
                using (EDManagerMainForm form = new EDManagerMainForm())
                {
                    try
                    {
                        form.Show();
                        // The device goes into the main form's own EDDevicePanel list, so the
                        // status bar count follows its state.
                        EDDeviceList list = UI.Field<EDDeviceList>(form, "EDDevicePanel");
                        ToolStripStatusLabel count = UI.Field<ToolStripStatusLabel>(form, "tsStatusDeviceCount");
                        EDDevice dev = Add(list, 4);
                        Assert.True(UI.WaitFor(() => count.Text == "1 device online", 5000));

                        // A client on a serial port is what makes the list refuse a reboot.
                        using (TcpClient client = new TcpClient(_Ip4, 4000))
                        {
                            // The TCP connection to port 4000 must show as a connected port within
                            // 3 s. Disposing the client must clear it before Reboot is called.
                            Assert.True(UI.WaitFor(() => dev.IsAnyPortConnected(), 3000));
                        }
                        Assert.True(UI.WaitFor(() => !dev.IsAnyPortConnected(), 3000));

                        // SpareDevice gave device 4 a 15 s reboot. The device must turn Offline
                        // with the count at "0 device online" within 30 s, then come back within
                        // 40 s.
                        Assert.True(dev.Reboot());
                        Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Offline && count.Text == "0 device online", 30000));
                        Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Online && count.Text == "1 device online", 40000));

                        // Leaving the LAN must also turn the device Offline. "add 4" runs in
                        // finally so the device is back for the later tests even if that wait
                        // fails.
                        TestLanFixture.Lan("del 4");
                        try
                        {
                            Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Offline && count.Text == "0 device online", 30000));
                        }
                        finally
                        {
                            TestLanFixture.Lan("add 4");
                        }
                        // The same EDDevice object must come back Online and be counted again
                        // after the device is re-added to the LAN.
                        Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Online && count.Text == "1 device online", 30000));
                    }
                    finally
                    {
                        form.Close();
                    }
                }
            });
        }

        [Fact]
        public void ViewsSwitchTheListAndHeaderClicksAndArrangeSortIt()
        {
            InHost(list =>
            {
                ListView lv = UI.Field<ListView>(list, "lvDevices");
                Assert.Equal(ViewModeType.ViewModeTiles, list.ViewMode);
                Assert.Equal(View.Tile, lv.View);
                // The expected orders below name three rows and the count check compares with
                // NoOfDevices, so this loop adds three devices.
                for (int i = 1; i <= TestLanFixture.NoOfDevices; i++)
                {
                    Add(list, i);
                }

                list.ChangeView(ViewModeType.ViewModeIcon);
                Assert.Equal(View.LargeIcon, lv.View);
                list.ChangeView(ViewModeType.ViewModeDetails);
                Assert.Equal(View.Details, lv.View);
                // Details view has these five columns in this order. Column 3, the IP address,
                // feeds the order string below.
                Assert.Equal(new[] { "DeviceName", "Status", "Model", "IP Address", "MAC Address" }, lv.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                Assert.True(UI.WaitFor(() => lv.Items.Count == TestLanFixture.NoOfDevices, 5000));

                Func<string> order = () => string.Join(",", lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text.Substring(8)));
                // OnColumnClick is protected on ListView, so it is called through reflection to
                // raise ColumnClick as a header click would.
                MethodInfo columnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);
                Action<int> click = column => columnClick.Invoke(lv, new object[] { new ColumnClickEventArgs(column) });

                // The first click on column 2 (Model) gives 13,12,11 and a second click reverses
                // it to 11,12,13. After each further click, ArrangeByDeviceName,
                // ArrangeByIpAddress and ArrangeByMacAddress must each leave 11,12,13, whatever
                // order the click left.
                click(2);
                Assert.Equal("13,12,11", order());
                click(2);
                Assert.Equal("11,12,13", order());
                click(2);
                list.ArrangeByDeviceName();
                Assert.Equal("11,12,13", order());
                click(2);
                list.ArrangeByIpAddress();
                Assert.Equal("11,12,13", order());
                click(2);
                list.ArrangeByMacAddress();
                Assert.Equal("11,12,13", order());

                // Switching back to tiles must keep all three rows.
                list.ChangeView(ViewModeType.ViewModeTiles);
                Assert.Equal(View.Tile, lv.View);
                Assert.True(UI.WaitFor(() => lv.Items.Count == TestLanFixture.NoOfDevices, 5000));
            });
        }

        [Fact]
        public void GradiantPanelPaintsGradientBorderRoundCornersShadowAndImage()
        {
            using (Form host = new Form())
            using (Bitmap image = new Bitmap(8, 8))
            using (GradiantPanel panel = new GradiantPanel())
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.Lime);
                }
                panel.BackColor = Color.Black;
                panel.Size = new Size(100, 80);
                panel.GradientStartColor = Color.Red;
                panel.GradientEndColor = Color.Blue;
                panel.GradiantMode = LinearGradientMode.Vertical;
                panel.BorderColor = Color.Yellow;
                panel.BorderWidth = 2;
                panel.RoundCornerRadius = 20;
                panel.ShadowColor = Color.Gray;
                panel.ShadowOffSet = 4;
                panel.Image = image;
                panel.ImageLocation = new Point(10, 30);
                panel.ImageSize = new Size(8, 8);
                panel.ImageRightToLeft = true;
                host.Controls.Add(panel);
                host.Show();

                using (Bitmap shot = new Bitmap(100, 80))
                {
                    // The 100×80 panel is rendered into shot. (1,1) lies in the top-left corner
                    // cut off by the 20 px radius, so it stays the black BackColor. (50,0) is on
                    // the 2 px yellow border. (50,5) is mostly red and (50,68) mostly blue for the
                    // vertical red-to-blue gradient. (50,78) lies in the 4 px grey shadow, and
                    // (2,78), in the bottom-left corner, stays black.
                    panel.DrawToBitmap(shot, new Rectangle(0, 0, 100, 80));
                    Func<int, int, Color> at = (x, y) => shot.GetPixel(x, y);
                    Assert.Equal(Color.Black.ToArgb(), at(1, 1).ToArgb());
                    Assert.Equal(Color.Yellow.ToArgb(), at(50, 0).ToArgb());
                    Assert.True(at(50, 5).R > 200 && at(50, 5).B < 60);
                    Assert.True(at(50, 68).B > 200 && at(50, 68).R < 60);
                    Assert.Equal(Color.Gray.ToArgb(), at(50, 78).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), at(2, 78).ToArgb());
                    // ImageRightToLeft mirrors ImageLocation's x: the 8 px image spans x 100 − 10
                    // − 8 = 82 to 90 and y 30 to 38, so (85,34) shows its lime.
                    Assert.Equal(Color.Lime.ToArgb(), at(85, 34).ToArgb());
                }
            }
        }

        [Fact]
        public void ExportThenImportRestoresTheNameAndSettingsAndFactorySettingsRestoreTheSeed()
        {
            string file = Path.GetTempFileName();
            InHost(list =>
            {
                EDDevice dev = Add(list, 4);
                // Export runs off the UI thread like the other long calls. The file holds device
                // 4's settings, including the name edsim-4 checked after the import.
                Assert.True(OffUiThread(() => dev.ExportSettings(file)));

                // Five CGIs move the name, port 2, network, IO-line and DCON settings away from
                // the exported ones; only the name change is confirmed before importing.
                Cgi(_Ip4, "/dev.cgi?devname=changed");
                Cgi(_Ip4, "/port.cgi?port=2&baud=1200&tunnelling=1&trel=1&rip1=10&rip2=77&rip3=0&rip4=11&rtcpport=4000");
                Cgi(_Ip4, "/network.cgi?usedhcp=1&sip1=10&sip2=77&sip3=0&sip4=14&mip1=255&mip2=255&mip3=0&mip4=0&gip1=10&gip2=77&gip3=0&gip4=1");
                Cgi(_Ip4, "/io.cgi?ioPv0=1&ioSv1=1&sEL=3");
                Cgi(_Ip4, "/proto.cgi?dAddr=7&dbaud=19200");
                Assert.Equal("changed", DeviceInfo(_Ip4).DeviceName);

                // The import takes the device off the LAN: it must turn Offline within 30 s and
                // then be Online and answering DeviceInfo within 60 s.
                Assert.True(OffUiThread(() => { string message = ""; return dev.ImportSettings(file, ref message); }));
                Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Offline, 30000));
                DeviceInfoXMLContent info = null;
                Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Online && (info = DeviceInfo(_Ip4)) != null, 60000));
                Assert.Equal("edsim-4", info.DeviceName);
                Assert.Equal("255.255.255.0", info.Subnet);
                Assert.False(info.IsDHCP);
                Assert.Equal("0,0,0,0,0,0,0,0", info.IOLinesPowerOnValues);
                Assert.Equal("0,0,0,0,0,0,0,0", info.IOLinesSafeValues);
                Assert.Equal(0, info.IOLinesEStopLine);
                Assert.Equal(1, info.DconAddress);
                Assert.Equal(9600, info.DconGatewayBaudRate);
                PortXMLContent port2 = null;
                // Port 2's XML is polled for up to 10 s until it answers; its baud must be back at
                // 9600 from the 1200 set above.
                Assert.True(UI.WaitFor(() => (port2 = new EDDeviceUtil().RetrievePortXmlContent(_Ip4, "", 9000, 1)) != null, 10000));
                Assert.Equal(9600, (int)port2.BaudRate);
                // The export writes TunnelMode 0 for both off modes; trel=0 brings it back as a slave that does not tunnel.
                Assert.Equal(TunnellingMode.TunnellingModeSlaveOff, port2.TunnelMode);

                // The factory restore is seen as the device info disappearing within 5 s and
                // returning within 30 s with the name edsim-4 in place of "changed".
                Cgi(_Ip4, "/dev.cgi?devname=changed");
                Assert.True(dev.RestoreFactory());
                Assert.True(UI.WaitFor(() => DeviceInfo(_Ip4) == null, 5000));
                Assert.True(UI.WaitFor(() => DeviceInfo(_Ip4) != null, 30000));
                Assert.Equal("edsim-4", DeviceInfo(_Ip4).DeviceName);
            });
            File.Delete(file);
        }

        [Fact]
        public void ImportReachesTheNetworkSettingsOfADeviceWithoutIOLines()
        {
            string file = Path.GetTempFileName();
            string ip5 = TestLanFixture.IPAddressOf(5);
            // Device 5 exists only for this test, with no IO lines and a 15 s reboot; finally
            // removes it along with the temp file.
            Environment.SetEnvironmentVariable("EDLAN_IOLINES_5", "0");
            Environment.SetEnvironmentVariable("EDLAN_EXTRA_OPTS_5", "--reboot 15");
            TestLanFixture.Lan("add 5");
            try
            {
                InHost(list =>
                {
                    EDDevice dev = Add(list, 5);
                    Assert.Equal(0, dev.NoOfIOLines);
                    Assert.True(OffUiThread(() => dev.ExportSettings(file)));
                    // Only the DCON address is moved away; the import must bring it back to 1 even
                    // though the device has no IO lines.
                    Cgi(ip5, "/proto.cgi?dAddr=7");

                    Assert.True(OffUiThread(() => { string message = ""; return dev.ImportSettings(file, ref message); }));
                    Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Offline, 30000));
                    DeviceInfoXMLContent info = null;
                    Assert.True(UI.WaitFor(() => (info = DeviceInfo(ip5)) != null, 60000));
                    Assert.Equal(1, info.DconAddress);
                });
            }
            finally
            {
                TestLanFixture.Lan("del 5");
                File.Delete(file);
            }
        }

        [Fact]
        public void ImportRefusesAFileForAnotherModelOrWithoutItsSettings()
        {
            string file = Path.GetTempFileName();
            InHost(list =>
            {
                EDDevice other = Add(list, 1);
                EDDevice dev = Add(list, 4);
                // A file exported from device 1 must be refused by device 4, with a message naming
                // device 4's model.
                Assert.True(OffUiThread(() => other.ExportSettings(file)));

                string message = "";
                Assert.False(dev.ImportSettings(file, ref message));
                Assert.Equal("This file is not for ED-038 device.", message);

                Assert.True(OffUiThread(() => dev.ExportSettings(file)));
                string exported = File.ReadAllText(file);
                foreach (string node in new[] { "NoOfPort", "DCONTcpPort" })
                {
                    // Each pass starts again from the untouched export, so exactly one element is
                    // missing. end adds node.Length + 3 for "</" and ">": for NoOfPort the removed
                    // span runs from "<NoOfPort>" to just after "</NoOfPort>".
                    int start = exported.IndexOf("<" + node + ">");
                    int end = exported.IndexOf("</" + node + ">") + node.Length + 3;
                    File.WriteAllText(file, exported.Remove(start, end - start));
                    message = "";
                    Assert.False(dev.ImportSettings(file, ref message));
                    Assert.Equal("Invalid setting file.", message);
                }
                // Text that is not XML is refused too, with the message left unchecked. After all
                // three refusals device 4 still has the name edsim-4.
                File.WriteAllText(file, "not xml");
                Assert.False(dev.ImportSettings(file, ref message));
                Assert.Equal("edsim-4", DeviceInfo(_Ip4).DeviceName);
            });
            File.Delete(file);
        }

        [Fact]
        public void TestConnectivityGetsTheMacBackInBothForms()
        {
            // Device 1 is used without a list, so its info is loaded directly, and
            // CancelAllOperations at the end stops its work.
            EDDevice dev = NewDevice(1);
            dev.LoadDeviceInfo();
            Assert.True(UI.WaitFor(() => dev.CheckConnectivityEnabled, 5000));
            // Each call uses its own local port, 47001 to 47003, covering the true, omitted and
            // false forms of the second argument.
            Assert.True(dev.TestConnectivity(47001, true));
            Assert.True(dev.TestConnectivity(47002));
            Assert.True(dev.TestConnectivity(47003, false));
            dev.CancelAllOperations();
        }

        [Theory]
        [InlineData("HTTP/1.1 200 OK\r\n\r\nerror log is empty", true, EDDeviceUtil.CgiReturnCode.Success)]
        [InlineData("HTTP/1.1 404 Not Found\r\n\r\n", false, EDDeviceUtil.CgiReturnCode.Failed)]
        [InlineData("HTTP/1.1 403 Forbidden\r\n\r\n", false, EDDeviceUtil.CgiReturnCode.AccessDenied)]
        [InlineData("HTTP/1.1 200 OK\r\n\r\nSetting failed", false, EDDeviceUtil.CgiReturnCode.Failed)]
        [InlineData("HTTP/1.1 500 Internal error\r\n\r\n", false, EDDeviceUtil.CgiReturnCode.Failed)]
        [InlineData("", false, EDDeviceUtil.CgiReturnCode.Error)]
        public void SendCgiToDeviceJudgesTheAnswer(string Answer, bool Sent, EDDeviceUtil.CgiReturnCode Code)
        {
            // Port 0 lets the system choose a free port, which is then read back from
            // LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Serves exactly two connections, one for each call below; each reads one request,
            // replies with Answer and closes.
            Thread device = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    using (Socket client = listener.AcceptSocket())
                    {
                        client.Receive(new byte[1024]);
                        client.Send(Encoding.ASCII.GetBytes(Answer));
                    }
                }
            });
            device.Start();
            EDDeviceUtil util = new EDDeviceUtil();
            // Per the data rows, only a 200 reply without "Setting failed" counts as sent. 403
            // maps to AccessDenied, other failures to Failed, and an empty reply to Error.
            Assert.Equal(Sent, util.SendCgiToDevice("127.0.0.1", port, "GET /x.cgi?a=1 HTTP/1.1\r\n", true));
            Assert.Equal(Code, util.SendCgiToDeviceWithReturnCode("127.0.0.1", port, "GET /x.cgi?a=1 HTTP/1.1\r\n\r\n"));
            device.Join();
            listener.Stop();

            // With the listener stopped, nothing accepts on the port: SendCgiToDevice must return
            // false and the return-code form must report Offline.
            Assert.False(util.SendCgiToDevice("127.0.0.1", port, "GET /x.cgi HTTP/1.1\r\n", true));
            Assert.Equal(EDDeviceUtil.CgiReturnCode.Offline, util.SendCgiToDeviceWithReturnCode("127.0.0.1", port, "GET /x.cgi HTTP/1.1\r\n\r\n"));
        }
    }
}
