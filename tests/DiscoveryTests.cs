/*
 * Tests device discovery on the LAN that the TestLan collection fixture brings up. One test has
 * the main form's device list scan the whole LAN, and two add devices by address through
 * AddDeviceManually. The tests reach the list's private controls by reflection through UI.Field.
 * They poll with UI.WaitFor, which pumps the message loop so the list's updates can reach its
 * rows.
 */
using System.Linq;
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    [Collection("TestLan")]
    public class DiscoveryTests
    {
        [Fact]
        public void FindDevicesListsEveryDeviceOnTheLanAndCountsThemOnline()
        {
            // The main form gets an STA thread of its own, and a failure on that thread is
            // rethrown on the test thread.
            UI.OnOwnThread(() =>
            {
                using (EDManagerMainForm form = new EDManagerMainForm())
                {
                    try
                    {
                        form.Show();
                        EDDeviceList list = UI.Field<EDDeviceList>(form, "EDDevicePanel");
                        ListView lv = UI.Field<ListView>(list, "lvDevices");

                        list.FindDevice();
                        // Waits up to 60 s until there is one row per device and each row says in
                        // column 3 that no virtual COM port is installed.
                        Assert.True(UI.WaitFor(() => lv.Items.Count == TestLanFixture.NoOfDevices
                            && lv.Items.Cast<ListViewItem>().All(i => i.SubItems[3].Text == "Virtual COM Port Not Installed"), 60000));

                        for (int i = 1; i <= TestLanFixture.NoOfDevices; i++)
                        {
                            ListViewItem item = lv.Items.Cast<ListViewItem>().Single(it => it.SubItems[2].Text == TestLanFixture.IPAddressOf(i));
                            EDDevice dev = (EDDevice)item.Tag;
                            // The fixture writes its MACs in upper-case hex, e.g.
                            // 00:0A:4F:00:00:02, so the row's text is upper-cased before
                            // comparing.
                            Assert.Equal(TestLanFixture.MacAddressOf(i), item.SubItems[4].Text.ToUpper());
                            Assert.Equal(dev.DeviceName, item.SubItems[0].Text);
                            Assert.StartsWith("ED-", item.SubItems[1].Text);
                            Assert.Equal(DeviceStateType.Online, dev.DeviceState);
                        }
                        Assert.Equal("3 devices online", UI.Field<ToolStripStatusLabel>(form, "tsStatusDeviceCount").Text);
                    }
                    finally
                    {
                        form.Close();
                    }
                }
            });
        }

        [Fact]
        public void AddDeviceManuallyAddsTheDeviceAtAnAddressInPlaceOfOneListedThere()
        {
            using (Form host = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                host.Controls.Add(list);
                host.Show();
                // A device listed earlier at the same address, now gone (nothing answers on its
                // configuration port): the device found there replaces it.
                EDDevice replaced = new EDDevice();
                replaced.IPAddress = TestLanFixture.IPAddressOf(2);
                replaced.MacAddress = "00:0A:4F:00:00:63";
                replaced.ModelNumber = replaced.Model = "ED-204";
                replaced.DeviceName = "replaced";
                replaced.ConfigPort = 1;
                list.AddDeviceManually(replaced, false);

                // Queries device 2's address on port 9000, and the MAC read back shows which
                // device answered.
                EDDevice dev = new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(2), 9000);
                Assert.NotNull(dev);
                Assert.Equal(TestLanFixture.MacAddressOf(2), dev.MacAddress.ToUpper());
                list.AddDeviceManually(dev, false);
                Assert.True(UI.WaitFor(() => list.GetNumberOfOnlineDevices() == 1, 10000));
                // The new device is the only entry left, so the earlier entry at that address was
                // dropped rather than kept beside it.
                Assert.Same(dev, list.Devices.Values.Single());
            }
        }

        [Fact]
        public void AddDeviceManuallyGetsNullWhereNoDeviceAnswers()
        {
            Assert.Null(new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(9), 9000));
        }
    }
}
