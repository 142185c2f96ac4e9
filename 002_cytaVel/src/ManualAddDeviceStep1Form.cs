using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Step 1 of adding a device by hand: its IP address and config port.
    /// </summary>
    public class ManualAddDeviceStep1Form : Form
    {
        public string IPAddress { get; set; } = "";
        public int PortNumber { get; set; }
        public DescriptionXMLContent Description { get; set; }
    }
}
