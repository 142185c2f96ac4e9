using System.Collections.Generic;
using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Step 2 of adding a device by hand: its ports and whether it is reached through port forwarding.
    /// </summary>
    public class ManualAddDeviceStep2Form : Form
    {
        public string IPAddress { get; set; } = "";
        public int WebPortNumber { get; set; }
        public int ConfigPortNumber { get; set; }
        public string DeviceUrl { get; set; } = "";
        public List<PortXMLContent> PortList { get; set; } = new List<PortXMLContent>();
        public int AsciiProtocolPortNumber { get; set; }
        public bool RoutedPortForwaredDevice { get; set; }
    }
}
