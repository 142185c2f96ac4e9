using System.Collections.Generic;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Sets up a tunnel between a serial port of one device and a port of another.
    /// </summary>
    public class TunnelSetup_WizardSheet : Form
    {
        public Dictionary<string, EDDevice> Devices { get; set; }
        public EDDeviceList DeviceListCtrl { get; set; }

        public void SetMasterDevice(EDDevice dev, int PortIndex)
        {
        }

        public void SetSlaveDevice(EDDevice dev, int PortIndex)
        {
        }
    }
}
