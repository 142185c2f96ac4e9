/*
 * Tests crash reports. A device on the test LAN is made to report an assertion through lan.sh. The
 * list's assert monitor must then mark a listed device and write the report to assert.dat, for
 * unlisted devices as well.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    [Collection("TestLan")]
    public class MonitorTests
    {
        /// <summary>Whether assert.dat beside cytaVel.dll holds the report of device i.</summary>
        private static bool AssertLogHas(int Device, string Text)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(EDDeviceList).Assembly.Location), "assert.dat");
            string end = "##-##" + TestLanFixture.IPAddressOf(Device) + "##-##" + TestLanFixture.MacAddressOf(Device) + "##-##" + Text;
            return File.Exists(file) && File.ReadAllLines(file).Any(l => l.EndsWith(end));
        }

        [Fact]
        public void CrashReportPutsAListedDeviceInAssertAndOnlyLogsAnUnlistedOne()
        {
            using (Form host = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                host.Controls.Add(list);
                host.Show();
                try
                {
                    EDDevice dev = new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(1), 9000);
                    list.AddDeviceManually(dev, false);
                    AssertMessageMonitor monitor = UI.Field<AssertMessageMonitor>(list, "_AssertMessageMonitor");
                    // The device must be online and the monitor's socket open before a crash
                    // report can be picked up.
                    Assert.True(UI.WaitFor(() => list.GetNumberOfOnlineDevices() == 1 && UI.Field<Socket>(monitor, "_AssertSocket") != null, 10000));
                    // A condition that never holds just pumps messages for 300 ms.
                    UI.WaitFor(() => false, 300);

                    // A GUID makes the text unique, so lines left in the log from earlier runs
                    // cannot match.
                    string text = "ASSERT " + Guid.NewGuid().ToString("N") + " uart.c:42";
                    TestLanFixture.Lan("crash 1 \"" + text + "\"");
                    Assert.True(UI.WaitFor(() => dev.DeviceState == DeviceStateType.Assert, 5000));
                    Assert.Equal(text, dev.AssertMessage);
                    Assert.Equal("Device Crash - MAC Address:" + TestLanFixture.MacAddressOf(1), UI.Field<ToolTip>(list, "_tooptip").ToolTipTitle);
                    Assert.True(AssertLogHas(1, text));

                    string other = "ASSERT " + Guid.NewGuid().ToString("N") + " tcp.c:7";
                    TestLanFixture.Lan("crash 3 \"" + other + "\"");
                    Assert.True(UI.WaitFor(() => AssertLogHas(3, other), 5000));
                    // Device 3 was reported but never added, so it is only logged, and the list
                    // still holds just device 1.
                    Assert.Same(dev, list.Devices.Values.Single());
                }
                finally
                {
                    // Stops the list's background work so that it does not outlive the test.
                    list.CancelAllOperations();
                }
            }
        }
    }
}
