using System.Reflection;
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    public class StartTests
    {
        private static T GetField<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void MainFormLoadsWithVersionTitleAndTiledDeviceList()
        {
            using (EDManagerMainForm form = new EDManagerMainForm())
            {
                form.Show();
                Application.DoEvents();

                Assert.Contains("(Version:" + EDManagerMainForm.AssemblyVersion + ")", form.Text);
                EDDeviceList list = GetField<EDDeviceList>(form, "EDDevicePanel");
                Assert.Same(form, list.ParentForm);
                Assert.Equal(View.Tile, GetField<ListView>(list, "lvDevices").View);
                form.Close();
            }
        }
    }
}
