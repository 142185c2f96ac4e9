/*
 * Tests the virtual COM port driver side of a device: installing it, finding installed devices at
 * start, removing, disabling and enabling device nodes, moving COM names and keeping driver
 * settings. It also tests how the driver state shows in the device list. Each test starts with a
 * fresh store file, named in an environment variable, and a device information set over all
 * classes, and Dispose releases both. NewDevice builds the devices at 127.0.0.1. They are
 * installed through the device's own calls or through EDDriverUtil, then checked by DeviceUtils
 * lookups of bus nodes by hardware ID and by the COM database's in-use names.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using cytaVel;
using xDeviceToolsLib;
using Xunit;

// Every test points the device store at its own file through the process-wide environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EDManager.Tests
{
    public class DriverTests : IDisposable
    {
        private const string _Mac = "00:0A:4F:12:34:56";
        /// <summary>
        /// Each instance gets a new file name, and xUnit creates one instance per test, so no test
        /// sees devices that another test installed.
        /// </summary>
        private readonly string _Store = Path.Combine(Path.GetTempPath(), "edm-store-" + Guid.NewGuid().ToString("N") + ".xml");
        private readonly DeviceUtils _DeviceUtils = new DeviceUtils();
        private readonly UIntPtr _Set;

        public DriverTests()
        {
            // The constructor sets the variable, so it is in place before the test body runs.
            Environment.SetEnvironmentVariable("EDMANAGER_DEVICE_STORE", this._Store);
            this._Set = this._DeviceUtils.CreateDeviceInfoSet(Win32API.DIGCF.DIGCF_ALLCLASSES);
        }

        public void Dispose()
        {
            Win32API.SetupDiDestroyDeviceInfoList(this._Set);
            File.Delete(this._Store);
            File.Delete(this._Store + ".lock");
        }

        /// <summary>
        /// An offline ED-204 at 127.0.0.1 (nothing answers there) with an RS232, an RS422/485 and
        /// the IO port.
        /// </summary>
        private static EDDevice NewDevice()
        {
            EDDevice dev = new EDDevice();
            dev.IPAddress = "127.0.0.1";
            dev.MacAddress = _Mac;
            dev.HardwareID = @"ROOT\ED204";
            dev.ModelNumber = dev.Model = "ED-204";
            dev.DeviceName = "bench";
            dev.NoOfPorts = 3;
            // Ports 0, 1 and 2 get one type each, used as both type and mode, and network ports
            // 9001, 9002 and 9003.
            SerialPortType[] types = { SerialPortType.RS232, SerialPortType.RS422485, SerialPortType.IOPort };
            for (int i = 0; i < types.Length; i++)
            {
                dev.Ports.Add(new EDPort { PortIndex = i, PortType = types[i], PortMode = types[i], NetworkPortNumber = (uint)(9001 + i) });
            }
            return dev;
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 50 ms for up to 30 s while pumping messages, then asserts once more, so
            // a timeout fails the test instead of returning false.
            DateTime deadline = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.True(done());
        }

        private Win32API.DEVINFO_DATA Bus(string hardwareId)
        {
            // Single fails unless exactly one node carries the hardware ID.
            return this._DeviceUtils.FindDeviceByHardwareID(this._Set, hardwareId).Single();
        }

        private static string[] InUse()
        {
            PortUtil ports = new PortUtil();
            ports.OpenComDB();
            // Only names flagged as in use count, so freed names drop out of the result.
            return ports.GetPortList("").Where(n => n.EndsWith(" (in use)")).ToArray();
        }

        private static EDDevice InstalledDevice()
        {
            EDDevice dev = NewDevice();
            // Installs through EDDriverUtil rather than the device's own InstallDeviceDriver, and
            // disposes the utility afterwards.
            using (EDDriverUtil du = new EDDriverUtil())
            {
                Assert.True(du.InstallDeviceDriver(dev));
            }
            return dev;
        }

        [Fact]
        public void InstallGivesEachPortAFreeComName()
        {
            EDDevice dev = NewDevice();

            // The outcome is awaited below: the test waits for the driver state and the last
            // port's name rather than reading them at once.
            Assert.True(dev.InstallDeviceDriver());

            WaitFor(() => dev.DriverState == DeviceDrverStateType.Install && dev.Ports[2].PortName == "COM3");
            // With a fresh store the three ports take the lowest names in port order, COM1 to
            // COM3.
            Assert.Equal(new[] { "COM1", "COM2", "COM3" }, dev.Ports.Select(p => p.PortName));
            Assert.Equal(new[] { "COM1 (in use)", "COM2 (in use)", "COM3 (in use)" }, InUse());
        }

        [Fact]
        public void InstalledDevicesAreListedAtStartWithTheirComNames()
        {
            InstalledDevice();
            DeviceRegistryInfo reg = new DeviceRegistryInfo(this._Set, this.Bus(@"ROOT\ED204"));
            Assert.Equal(0x000A4Fu, reg.m_GetDeviceParameter("MACAddress1", "UI1"));
            Assert.Equal(0x123456u, reg.m_GetDeviceParameter("MACAddress2", "UI1"));
            Assert.Equal(0x7F000001u, reg.m_GetDeviceParameter("AddressToConnect", "UI1"));
            Assert.Equal(0x2u, reg.m_GetDeviceParameter("PortType", "UI2"));
            Assert.Equal(0xF0u, reg.m_GetDeviceParameter("PortType", "UI3"));
            using (Form form = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                form.Controls.Add(list);
                form.Show();

                // Detection runs on a thread of its own, so the device is awaited by its MAC key
                // and its full port count.
                list.DetectInstalledDevices();

                WaitFor(() => list.Devices.ContainsKey(_Mac) && list.Devices[_Mac].Ports.Count == 3);
                EDDevice dev = list.Devices[_Mac];
                Assert.Equal("127.0.0.1", dev.IPAddress);
                Assert.Equal("bench", dev.DeviceName);
                Assert.Equal(new[] { "COM1", "COM2", "COM3" }, dev.Ports.Select(p => p.PortName));
                Assert.Equal(new[] { SerialPortType.RS232, SerialPortType.RS422485, SerialPortType.IOPort }, dev.Ports.Select(p => p.PortMode).ToArray());
                form.Close();
            }
        }

        [Fact]
        public void BusNodeWithoutParametersOrAddressIsRemovedAtStartAndTheNextIsListed()
        {
            // A node with no parameters at all, installed straight through DeviceUtils.
            Win32API.DEVINFO_DATA bare = new Win32API.DEVINFO_DATA(true);
            Assert.True(this._DeviceUtils.CreateDevice(this._Set, @"ROOT\ED004", ref bare));
            Assert.True(this._DeviceUtils.InstallDevice(this._Set, ref bare));
            EDDevice noAddress = NewDevice();
            noAddress.IPAddress = "0.0.0.0";
            noAddress.MacAddress = "00:0A:4F:65:43:21";
            EDDevice next = NewDevice();
            // This device keeps the MAC in _Mac but sits under ROOT\ED008.
            next.HardwareID = @"ROOT\ED008";
            using (EDDriverUtil du = new EDDriverUtil())
            {
                Assert.True(du.InstallDeviceDriver(noAddress));
                Assert.True(du.InstallDeviceDriver(next));
            }

            using (Form form = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                form.Controls.Add(list);
                form.Show();

                list.DetectInstalledDevices();

                // Waits until the detection thread has ended, so all removals are done before the
                // nodes are checked.
                WaitFor(() => !UI.Field<Thread>(list, "_DetectInstalledDevicesThread").IsAlive);
                Assert.Empty(this._DeviceUtils.FindDeviceByHardwareID(this._Set, @"ROOT\ED004"));
                Assert.Empty(this._DeviceUtils.FindDeviceByHardwareID(this._Set, @"ROOT\ED204"));
                Assert.Single(this._DeviceUtils.FindDeviceByHardwareID(this._Set, @"ROOT\ED008"));
                // The device listed under _Mac is the one on ROOT\ED008, with all three ports.
                Assert.Equal(3, list.Devices[_Mac].Ports.Count);
                form.Close();
            }
        }

        [Fact]
        public void RemoveTakesNodesAndComNamesAway()
        {
            EDDevice dev = InstalledDevice();
            // Marks the device installed, matching the node that InstalledDevice created, before
            // removing it.
            dev.DriverState = DeviceDrverStateType.Install;

            Assert.True(dev.RemoveDeviceDriver());

            // Waits for both the driver state and the device status to settle, and after that
            // neither the node nor any in-use COM name may remain.
            WaitFor(() => dev.DriverState == DeviceDrverStateType.NotInstall && dev.DeviceStatus == DeviceStatusType.Idle);
            Assert.Empty(this._DeviceUtils.FindDeviceByHardwareID(this._Set, @"ROOT\ED204"));
            Assert.Empty(InUse());
        }

        [Fact]
        public void DisabledNodeIsInstallButDisabledUntilEnabled()
        {
            EDDevice dev = InstalledDevice();
            Win32API.DEVINFO_DATA bus = this.Bus(@"ROOT\ED204");
            // Disables the bus node directly through DeviceUtils, not through the device, so the
            // device can learn of it only by detection.
            this._DeviceUtils.DisbleDevice(this._Set, ref bus);

            // The state is checked right after this call, with no wait.
            dev.DetectDeviceDriverSync();
            Assert.Equal(DeviceDrverStateType.InstallButDisabled, dev.DriverState);

            Assert.True(dev.EnableDeviceDriver());
            WaitFor(() => dev.DriverState == DeviceDrverStateType.Install);
            // The node itself reports working again, not just the device's state.
            Assert.Equal(DeviceUtils.DeviceDriverStatusType.DriverStatus_Working, this._DeviceUtils.GetDeviceNodeStatus(bus));
        }

        [Fact]
        public void ChangeComNumberMovesPortToAFreeName()
        {
            EDDevice dev = InstalledDevice();
            dev.DetectDeviceDriverSync();

            Assert.True(dev.Ports[0].ChangeComNumber(null, "COM7"));
            // Port 1 already holds COM2, so moving port 0 there is refused.
            Assert.False(dev.Ports[0].ChangeComNumber(null, "COM2"));

            dev.DetectDeviceDriverSync();
            Assert.Equal("COM7", dev.Ports[0].PortName);
            // The move frees COM1, so the names in use are COM2 and COM3 of the other ports and
            // the new COM7.
            Assert.Equal(new[] { "COM2 (in use)", "COM3 (in use)", "COM7 (in use)" }, InUse());
        }

        [Fact]
        public void DuplexModeIsKeptForRS422485PortsOnly()
        {
            EDDevice dev = InstalledDevice();
            dev.DetectDeviceDriverSync();

            // Port 1 is the RS422/485 port and port 0 the RS232 port, and both are given the same
            // value.
            dev.Ports[1].DriverSettingDuplexMode = (DuplexModeType)2;
            dev.Ports[0].DriverSettingDuplexMode = (DuplexModeType)2;

            Assert.Equal((DuplexModeType)2, dev.Ports[1].DriverSettingDuplexMode);
            // On the RS232 port the value does not stick and reads back as none.
            Assert.Equal(DuplexModeType.DUPLEX_MODE_NONE, dev.Ports[0].DriverSettingDuplexMode);
        }

        [Fact]
        public void DriverStateSetsGroupAndStatusOfOnlineRow()
        {
            EDDevice dev = NewDevice();
            dev.HardwareID = null;
            dev.DeviceUrl = "http://127.0.0.1/";
            using (Form form = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                form.Controls.Add(list);
                form.Show();
                list.AddDeviceManually(dev, false);
                // Reads the private list view by reflection, and the only device added sits in row
                // 0.
                ListView devices = (ListView)typeof(EDDeviceList).GetField("lvDevices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
                ListViewItem row = devices.Items[0];
                Assert.NotNull(devices.ContextMenuStrip);

                Assert.Equal("NotInstalledOnline", row.Group.Name);
                Assert.Equal("Virtual COM Port Not Installed", row.SubItems[3].Text);
                // SetState moves the row at once, so the group and status are checked with no
                // wait.
                dev.SetState(DeviceStateType.Online, DeviceDrverStateType.Install);
                Assert.Equal("InstalledOnline", row.Group.Name);
                Assert.Equal("Ready", row.SubItems[3].Text);
                // A disabled driver still puts the row in the installed group, and only the status
                // text changes.
                dev.SetState(DeviceStateType.Online, DeviceDrverStateType.InstallButDisabled);
                Assert.Equal("InstalledOnline", row.Group.Name);
                Assert.Equal("Device is disabled", row.SubItems[3].Text);
                form.Close();
            }
        }
    }
}
