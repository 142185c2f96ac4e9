using System.Collections.Generic;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// One device chosen for a firmware upgrade.
    /// </summary>
    public class SelectedDevicePort
    {
        public EDDevice Device { get; set; }
    }

    /// <summary>
    /// Upgrades the firmware of the selected devices.
    /// </summary>
    public class MultiDeviceUpgradeWizardSheet : Form
    {
        public Dictionary<string, EDDevice> Devices { get; set; }
        public EDDeviceList DeviceListCtrl { get; set; }
        public List<SelectedDevicePort> SelectedDevices { get; set; } = new List<SelectedDevicePort>();
    }
}
