/*
 * Checks that the main form opens on an STA thread of its own, with the assembly version in its
 * title, and that it hosts the device list shown as tiles.
 */
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainFormLoadsWithVersionTitleAndTiledDeviceList()
        {
            UI.OnOwnThread(() =>
            {
                using (EDManagerMainForm form = new EDManagerMainForm())
                {
                    form.Show();
                    // Pumps pending messages so the form has finished showing before it is
                    // checked.
                    Application.DoEvents();

                    Assert.Contains("(Version:" + EDManagerMainForm.AssemblyVersion + ")", form.Text);
                    EDDeviceList list = UI.Field<EDDeviceList>(form, "EDDevicePanel");
                    Assert.Same(form, list.ParentForm);
                    Assert.Equal(View.Tile, UI.Field<ListView>(list, "lvDevices").View);
                    form.Close();
                }
            });
        }
    }
}
