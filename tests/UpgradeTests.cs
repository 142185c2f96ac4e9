/*
 * Tests the firmware upgrade wizard and the monitor that finds devices stuck in upgrade mode,
 * against devices on the test LAN. Helpers write random .efw files and zip archives into one temp
 * folder and host an EDDeviceList on a bare form. They add LAN devices and wait for detection,
 * then drive the wizard through its private controls: fill in file and address, click Next, wait
 * for Cancel to read Close and read the first result row. Wizard, Upgrade and ListedDevice are
 * internal so that UpdateTests reuses them. Tests that change LAN devices or environment variables
 * put them back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using cytaVel;
using Ionic.Zip;
using Xunit;

namespace EDManager.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection run one after another, so these tests never overlap
    /// with UpdateTests on the shared LAN devices.
    /// </summary>
    [Collection("TestLan")]
    public class UpgradeTests
    {
        /// <summary>An .efw named as GetFirmwareFileFromFW expects, 40 KB of data (80 TFTP blocks).</summary>
        private static string Firmware(string Name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "edupgrade-test");
            // Does nothing when the folder already exists; Archive relies on this folder too.
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, Name);
            byte[] data = new byte[40000];
            new Random().NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static string Archive(string Name, params string[] Entries)
        {
            string path = Path.Combine(Path.GetTempPath(), "edupgrade-test", Name);
            // File.Delete does nothing for a missing file; an archive left by an earlier run is
            // removed before a new one is built.
            File.Delete(path);
            using (ZipFile zip = new ZipFile())
            {
                foreach (string entry in Entries)
                {
                    // The empty folder name puts each entry at the archive root under its given
                    // name, such as ED-204-FW3.11S.efw.
                    zip.AddFile(Firmware(entry), "");
                }
                zip.Save(path);
            }
            return path;
        }

        /// <summary>The wizard as EDDeviceList.ShowUpgradeWizard makes it, shown without ShowDialog.</summary>
        internal static MultiDeviceUpgradeWizardSheet Wizard(EDDeviceList List, EDDevice Device)
        {
            MultiDeviceUpgradeWizardSheet wiz = new MultiDeviceUpgradeWizardSheet();
            wiz.DeviceListCtrl = List;
            // Null when no list is given, as in the tests that use a hand-built device.
            wiz.Devices = List?.Devices;
            wiz.SelectedDevices.Add(new SelectedDevicePort { Device = Device });
            // Show returns at once, unlike ShowDialog, so the test can keep driving the controls.
            wiz.Show();
            return wiz;
        }

        /// <summary>Upgrade with the file (and address) as the user types them; the device's result text.</summary>
        internal static string Upgrade(MultiDeviceUpgradeWizardSheet Wiz, string File, string Address = "", Action WhileRunning = null)
        {
            UI.Field<TextBox>(Wiz, "_txtFile").Text = File;
            UI.Field<TextBox>(Wiz, "_txtAddress").Text = Address;
            UI.Field<Button>(Wiz, "_btnNext").PerformClick();
            // Runs right after Next is clicked, while the upgrade is still going, for example to
            // press Cancel.
            WhileRunning?.Invoke();
            // Waits up to 120 s. Only one device is selected, so the first row's second column
            // holds its result.
            Assert.True(UI.WaitFor(() => UI.Field<Button>(Wiz, "_btnCancel").Text == "Close", 120000));
            return UI.Field<ListView>(Wiz, "_lvResults").Items[0].SubItems[1].Text;
        }

        /// <summary>A device list on a form of its own, as the main window holds it; its monitors are stopped after.</summary>
        private static void WithList(Action<EDDeviceList, ListView> Test)
        {
            using (Form host = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                host.Controls.Add(list);
                host.Show();
                try
                {
                    Test(list, UI.Field<ListView>(list, "lvDevices"));
                }
                finally
                {
                    // Stops the list's operations even when Test throws, before the host form is
                    // disposed.
                    list.CancelAllOperations();
                }
            }
        }

        /// <summary>
        /// LAN device Device added to the list as Add Device Manually does, once its driver detection
        /// has ended: a detection that ends during an upgrade would let the upgrade flag it stuck.
        /// </summary>
        internal static EDDevice ListedDevice(EDDeviceList List, int Device)
        {
            EDDevice dev = new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(Device), 9000);
            bool detected = false;
            // Attached before the device is added, so a detection that finishes quickly is not
            // missed.
            dev.OnDeviceDriverDetectFinished += (d, Found, Problem) => detected = true;
            List.AddDeviceManually(dev, false);
            Assert.True(UI.WaitFor(() => detected, 20000));
            return dev;
        }

        private static ListViewItem WaitForStuckRow(ListView Lv, string Mac)
        {
            ListViewItem row = null;
            // Matches on both the StuckInUpgrade group and the MAC; the assignment inside the
            // lambda keeps the row that was found.
            Assert.True(UI.WaitFor(() => (row = Lv.Items.Cast<ListViewItem>().FirstOrDefault(i =>
                i.Group == Lv.Groups["StuckInUpgrade"] && ((EDDevice)i.Tag).MacAddress == Mac)) != null, 20000));
            return row;
        }

        [Fact]
        public void UpgradeWizardPutsAListedDeviceInUpgradeModeAndUpgradesItFromAnArchive()
        {
            WithList((list, lv) =>
            {
                EDDevice dev = ListedDevice(list, 1);
                Assert.Equal("3.10", dev.FirmwareVersion);

                using (MultiDeviceUpgradeWizardSheet wiz = Wizard(list, dev))
                {
                    // The archive holds firmware for two models; the wizard must pick the ED-204 S
                    // file for device 1.
                    Assert.Equal("Upgraded successfully", Upgrade(wiz, Archive("update.fw", "ED-204-FW3.11S.efw", "ED-008-FW2.5T.efw")));
                }
                Assert.Equal("3.11", dev.FirmwareVersion);
                Assert.Equal(DeviceStatusType.Idle, dev.DeviceStatus);
            });
        }

        [Fact]
        public void UpgradeWizardRefusesAFileForAnotherModel()
        {
            EDDevice dev = new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(1), 9000);
            // No list is needed, since the file is refused before any upgrade starts.
            using (MultiDeviceUpgradeWizardSheet wiz = Wizard(null, dev))
            {
                Label error = UI.Field<Label>(wiz, "_lblError");
                UI.Field<TextBox>(wiz, "_txtFile").Text = Firmware("ED-008-FW2.5T.efw");
                UI.Field<Button>(wiz, "_btnNext").PerformClick();
                Assert.StartsWith("The firmware file does not match", error.Text);
                Assert.EndsWith("it takes ED-204S firmware.", error.Text);

                // Neither entry is ED-204 S firmware: one is another model and the other is the T
                // type.
                UI.Field<TextBox>(wiz, "_txtFile").Text = Archive("other.fw", "ED-008-FW2.5T.efw", "ED-204-FW3.11T.efw");
                UI.Field<Button>(wiz, "_btnNext").PerformClick();
                Assert.StartsWith("The archive holds no ED-204S firmware for", error.Text);
                // An empty result list shows that no upgrade was started.
                Assert.Empty(UI.Field<ListView>(wiz, "_lvResults").Items);
            }
        }

        [Fact]
        public void DeviceStartedInUpgradeModeIsListedAsRequiringAnUpgradeAndIsUpgradedFromThere()
        {
            // Set before device 4 is added and cleared only after it is deleted.
            Environment.SetEnvironmentVariable("EDLAN_EXTRA_OPTS_4", "--upgrade-mode");
            TestLanFixture.Lan("add 4");
            try
            {
                WithList((list, lv) =>
                {
                    ListViewItem row = WaitForStuckRow(lv, TestLanFixture.MacAddressOf(4));
                    EDDevice dev = (EDDevice)row.Tag;
                    Assert.Equal(new[] { dev.MacAddress, "Device is in upgrade mode" }, new[] { row.SubItems[0].Text, row.SubItems[1].Text });
                    Assert.Equal("ED-038T", dev.ModelNumber + dev.FirmwareType);
                    // A device found in upgrade mode has no IP address, so the wizard shows the
                    // address box and the test types device 4's address.
                    Assert.Equal("", dev.IPAddress);

                    using (MultiDeviceUpgradeWizardSheet wiz = Wizard(list, dev))
                    {
                        Assert.True(UI.Field<TextBox>(wiz, "_txtAddress").Visible);
                        Assert.Equal("Upgraded successfully", Upgrade(wiz, Firmware("ED-038-FW1.8T.efw"), TestLanFixture.IPAddressOf(4)));
                    }
                    EDDevice back = null;
                    // Retries for up to 20 s until the device answers again at its address.
                    Assert.True(UI.WaitFor(() => (back = new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(4), 9000)) != null, 20000));
                    Assert.Equal("1.8", back.FirmwareVersion);
                });
            }
            finally
            {
                TestLanFixture.Lan("del 4");
                Environment.SetEnvironmentVariable("EDLAN_EXTRA_OPTS_4", null);
            }
        }

        [Fact]
        public void SetUpgradeModeMovesAListedDeviceToTheGroupRequiringAnUpgrade()
        {
            try
            {
                WithList((list, lv) =>
                {
                    EDDevice dev = new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(2), 9000);
                    list.AddDeviceManually(dev, false);

                    // The row is looked up by MAC, and its Tag must be the same object the test
                    // added.
                    Assert.True(dev.SetUpgradeMode(false));
                    ListViewItem row = WaitForStuckRow(lv, TestLanFixture.MacAddressOf(2));
                    Assert.True(UI.WaitFor(() => row.SubItems[3].Text == "Please upgrade firmware for ED-008T", 5000));
                    Assert.Same(dev, row.Tag);
                });
            }
            finally
            {
                // Re-adds device 2 so that later tests find it in normal mode.
                TestLanFixture.Lan("add 2");
            }
        }

        [Fact]
        public void UpgradeEndsWithUserAbortedOrTimeOutWhenTheDeviceNeverAsks()
        {
            // A hand-built stuck device; the test expects no BOOTP request for this MAC.
            EDDevice dev = new EDDevice();
            dev.SetDeviceStuckInUpgrade("00:0A:4F:00:00:63");
            dev.ModelNumber = "ED-204";
            dev.FirmwareType = "S";
            string file = Firmware("ED-204-FW3.11S.efw");

            using (MultiDeviceUpgradeWizardSheet wiz = Wizard(null, dev))
            {
                Label message = UI.Field<Label>(wiz, "_lblMessage");
                // The first run cancels once the wizard reports that it is waiting for BOOTP.
                Assert.Equal("User aborted", Upgrade(wiz, file, "10.77.0.99", () =>
                {
                    Assert.True(UI.WaitFor(() => message.Text == "Waiting for the device's BOOTP request", 10000));
                    UI.Field<Button>(wiz, "_btnCancel").PerformClick();
                }));
            }

            // Set for the second run only and cleared in finally, so other tests keep the default
            // wait.
            Environment.SetEnvironmentVariable("EDUPGRADE_BOOTP_TIMEOUT", "2");
            try
            {
                using (MultiDeviceUpgradeWizardSheet wiz = Wizard(null, dev))
                {
                    Assert.Equal("Time out occurred due no communication with ED device", Upgrade(wiz, file, "10.77.0.99"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("EDUPGRADE_BOOTP_TIMEOUT", null);
            }
        }

        [Fact]
        public void StuckInUpgradeMonitorFindsTheMacOfATftpSenderInTheArpTable()
        {
            // TFTP carries no MAC: the monitor's TFTP path looks the sender up in the ARP table.
            Assert.True(new EDDeviceUtil().Ping(TestLanFixture.IPAddressOf(3)));
            // Reads the private method by name; renaming it makes lookup null and the Invoke calls
            // throw. The Ping above puts device 3 in the ARP table first.
            MethodInfo lookup = typeof(MonitorStuckInUpgrade).GetMethod("_GetArpTable", BindingFlags.NonPublic | BindingFlags.Instance);
            MonitorStuckInUpgrade monitor = new MonitorStuckInUpgrade();
            Assert.Equal(TestLanFixture.MacAddressOf(3), lookup.Invoke(monitor, new object[] { TestLanFixture.IPAddressOf(3) }));
            // An address with no ARP entry gives an empty string.
            Assert.Equal("", lookup.Invoke(monitor, new object[] { TestLanFixture.IPAddressOf(9) }));
            // An echo from an address the ARP table has no entry for (here the loopback) counts.
            Assert.True(new EDDeviceUtil().Ping("127.0.0.1", TestLanFixture.MacAddressOf(3), 1, 1000));
        }

        [Fact]
        public void StuckInUpgradeMonitorReportsABootpRequestWhoseServerNameFillsItsField()
        {
            MonitorStuckInUpgrade monitor = new MonitorStuckInUpgrade();
            string found = null;
            monitor.OnDeviceFound += (Mac, Model, Type) => found = Mac + " " + Model + " " + Type;
            // The monitor is started before the packet is sent, and the 500 ms wait below gives it
            // time to listen.
            Assert.True(monitor.Start());
            try
            {
                // A BOOTREQUEST as a device in upgrade mode sends it, but with no NUL in its
                // 64-byte server-name field.
                byte[] packet = new byte[300];
                // Standard BOOTP header bytes: op 1 (BOOTREQUEST), hardware type 1 (Ethernet) and
                // hardware address length 6.
                packet[0] = 1;
                packet[1] = 1;
                packet[2] = 6;
                // Offset 28 is the client hardware address field; these bytes come back as the MAC
                // 00:0A:4F:00:00:64.
                new byte[] { 0x00, 0x0A, 0x4F, 0x00, 0x00, 0x64 }.CopyTo(packet, 28);
                // Offset 44 is the 64-byte server-name field. Padding with '-' to exactly 64
                // characters leaves no NUL terminator inside it.
                Encoding.ASCII.GetBytes("boost.io_ed204".PadRight(64, '-')).CopyTo(packet, 44);
                // Offset 236 follows the 128-byte file field, where the vendor area starts.
                Encoding.ASCII.GetBytes("F1V3.10ED204S").CopyTo(packet, 236);
                UI.WaitFor(() => false, 500);
                using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Parse("10.77.0.1"), 0)))
                {
                    device.EnableBroadcast = true;
                    // Broadcast to the BOOTP server port 67 on the test LAN, where the monitor
                    // listens.
                    device.Send(packet, packet.Length, new IPEndPoint(IPAddress.Parse("10.77.0.255"), 67));
                }
                Assert.True(UI.WaitFor(() => found != null, 5000));
                Assert.Equal("00:0A:4F:00:00:64 ED-204 S", found);
            }
            finally
            {
                // Stopped in finally so the port is released even when an assertion fails.
                monitor.Stop();
            }
        }
    }
}
