using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    [Collection("TestLan")]
    public class TunnelTests
    {
        /// <summary>
        /// Adds the stand-ins by hand and waits until they are online with their icons in. They are
        /// fetched off the UI thread, as discovery finds devices: Mono's WinForms posts an async
        /// completion to the thread of the process's first control, which an earlier test may have
        /// ended, and a WebClient whose completion is lost stays busy, so every reload throws.
        /// </summary>
        private static EDDevice[] Add(EDDeviceList list, params int[] devices)
        {
            EDDevice[] added = devices.Select(d => Task.Run(() => new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(d), 9000)).Result).ToArray();
            foreach (EDDevice dev in added)
            {
                list.AddDeviceManually(dev, false);
            }
            Assert.True(UI.WaitFor(() => list.GetNumberOfOnlineDevices() == devices.Length
                && added.All(d => !UI.Field<bool>(d, "_bRetrieveDeviceIcon")), 10000));
            return added;
        }

        private static void Select(EDDeviceList list, EDDevice dev)
        {
            foreach (ListViewItem item in UI.Field<ListView>(list, "lvDevices").Items)
            {
                item.Selected = item.Tag == dev;
            }
        }

        /// <summary>The texts of the port submenu and its items as the device menu builds them on opening.</summary>
        private static string[] PortMenu(EDDeviceList list, EDDevice dev, int port)
        {
            Select(list, dev);
            list.GetType().GetMethod("cmenuDevice_Opening", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { null, new CancelEventArgs() });
            ToolStripMenuItem mi = UI.Field<ContextMenuStrip>(list, "cmenuDevice").Items.OfType<ToolStripMenuItem>().Single(i => (i.Tag as int?) == port && i.Text.StartsWith("Port "));
            return new[] { mi.Text }.Concat(mi.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text)).ToArray();
        }

        [Fact]
        public void WizardSetsUpTheMasterAndSlavePortsPointingAtEachOther()
        {
            using (Form host = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                host.Controls.Add(list);
                host.Show();
                try
                {
                    EDDevice[] devices = Add(list, 1, 2, 3);
                    EDDevice master = devices[0], slave = devices[1], offline = devices[2];
                    offline.DeviceState = DeviceStateType.Offline;

                    using (TunnelSetup_WizardSheet wiz = new TunnelSetup_WizardSheet())
                    {
                        // As the device menu's "Setup Tunnelling As Master" builds it, shown modeless.
                        wiz.Devices = list.Devices;
                        wiz.DeviceListCtrl = list;
                        wiz.SetMasterDevice(master, 0);
                        wiz.Show();
                        // The other end: online devices only, not the master itself.
                        Assert.Equal(new[] { slave }, UI.Field<List<EDDevice>>(wiz, "_OtherDevices"));
                        UI.Field<ComboBox>(wiz, "_cbDevices").SelectedIndex = 0;
                        ComboBox ports = UI.Field<ComboBox>(wiz, "_cbPorts");
                        Assert.Equal(8, ports.Items.Count);
                        ports.SelectedIndex = 1;
                        UI.Field<Button>(wiz, "_btnOK").PerformClick();
                        Assert.Equal(DialogResult.OK, wiz.DialogResult);
                    }

                    Assert.True(UI.WaitFor(() => master.Ports[0].TunnelMode == TunnellingMode.TunnellingModeOn
                        && slave.Ports[1].TunnelMode == TunnellingMode.TunnellingModeSlaveOn, 10000));
                    Assert.Equal(TestLanFixture.IPAddressOf(2), master.Ports[0].TunnelDeviceIP);
                    Assert.Equal(slave.Ports[1].NetworkPortNumber, master.Ports[0].TunnelDevicePort);
                    Assert.Equal(TestLanFixture.IPAddressOf(1), slave.Ports[1].TunnelDeviceIP);
                    Assert.Equal(master.Ports[0].NetworkPortNumber, slave.Ports[1].TunnelDevicePort);
                    Assert.True(master.IsTunnelling() && slave.IsTunnelling());
                    Assert.Equal(new[] { "Port 1 (Tunnel Master Mode)", "Connect (Master Mode)", "Stop Tunnelling" }, PortMenu(list, master, 0));
                    Assert.Equal(new[] { "Port 2 (Tunnel Slave Mode)", "Stop Tunnelling" }, PortMenu(list, slave, 1));
                    master.StopTunnel(0);
                    slave.StopTunnel(1);
                }
                finally
                {
                    // As the main form does on closing: the devices' timers stop.
                    list.CancelAllOperations();
                }
            }
        }

        /// <summary>
        /// Each step: the port reaches the mode and state, the menu offers the items for them, and
        /// the item clicked (as the device menu's) moves the device on.
        /// </summary>
        [Fact]
        public void TunnelMenuOffersTheActionsOfEachModeAndTheyMoveModeAndState()
        {
            using (Form host = new Form())
            {
                EDDeviceList list = new EDDeviceList();
                host.Controls.Add(list);
                host.Show();
                try
                {
                    EDDevice[] devices = Add(list, 3, 2);
                    EDDevice dev = devices[0], remote = devices[1];
                    Select(list, dev);
                    const int port = 2;
                    string[] setup = { "Setup Tunnelling As Master", "Setup Tunnelling As Slave" };
                    string[] stop = { "Stop Tunnelling" };
                    string[] connect = { "Connect (Master Mode)", "Stop Tunnelling" };
                    string[] disconnect = { "Disconnect (Master Mode)", "Stop Tunnelling" };

                    ToolStripMenuItem Expect(TunnellingMode mode, bool state, bool tunnelling, string[] items)
                    {
                        Assert.True(UI.WaitFor(() => dev.Ports[port].TunnelMode == mode && dev.Ports[port].PortState == state, 10000), mode + " " + state);
                        Assert.Equal(tunnelling, dev.IsTunnelling());
                        ToolStripMenuItem mi = new ToolStripMenuItem();
                        list.AddTunnellingMenuItem(dev, dev.Ports[port], ref mi);
                        Assert.Equal(items, mi.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
                        Assert.All(mi.DropDownItems.Cast<ToolStripItem>(), i => Assert.True(i.Enabled && (int)i.Tag == port));
                        return mi;
                    }

                    Expect(TunnellingMode.TunnellingModeOff, false, false, setup);
                    Assert.True(dev.SetupTunnel(true, port, remote, 0, true));
                    dev.LoadDeviceInfo();
                    Expect(TunnellingMode.TunnellingModeOn, false, true, connect).DropDownItems[0].PerformClick();
                    Expect(TunnellingMode.TunnellingModeOn, true, true, disconnect).DropDownItems[0].PerformClick();
                    Expect(TunnellingMode.TunnellingModeOnDisconnected, false, true, connect).DropDownItems[0].PerformClick();
                    Expect(TunnellingMode.TunnellingModeOn, true, true, disconnect).DropDownItems[1].PerformClick();
                    Expect(TunnellingMode.TunnellingModeOff, false, false, setup);

                    Assert.True(dev.SetupTunnel(false, port, remote, 0, true));
                    dev.LoadDeviceInfo();
                    Expect(TunnellingMode.TunnellingModeSlaveOn, false, true, stop).DropDownItems[0].PerformClick();
                    Expect(TunnellingMode.TunnellingModeOff, false, false, setup);
                    // A slave end written without enabling the tunnel is a slave that does not tunnel.
                    Assert.True(dev.SetupTunnel(false, port, remote, 0, false));
                    dev.LoadDeviceInfo();
                    Expect(TunnellingMode.TunnellingModeSlaveOff, false, false, stop).DropDownItems[0].PerformClick();
                    Expect(TunnellingMode.TunnellingModeOff, false, false, setup);
                }
                finally
                {
                    // As the main form does on closing: the devices' timers stop.
                    list.CancelAllOperations();
                }
            }
        }
    }
}
