using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Asks for a device's new network settings: DHCP, or a static address, mask and gateway.
    /// </summary>
    public class ChangeIPAddressForm : Form
    {
        public string CurrentIPAddress { get; set; } = "";
        public string StaticIPAddress { get; set; } = "";
        public string MaskAddress { get; set; } = "";
        public string GatewayAddress { get; set; } = "";
        public bool UseDHCP { get; set; }
    }
}
