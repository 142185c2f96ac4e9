using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// Asks for a device's new name.
    /// </summary>
    public class NameChangeForm : Form
    {
        public string DeviceName { get; set; } = "";
    }
}
