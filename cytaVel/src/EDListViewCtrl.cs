using System.Windows.Forms;

namespace cytaVel
{
    /// <summary>
    /// The device list's ListView. Double buffered so the list does not flicker while device
    /// icons are redrawn.
    /// </summary>
    public class EDListViewCtrl : ListView
    {
        public EDListViewCtrl()
        {
            this.DoubleBuffered = true;
        }
    }
}
