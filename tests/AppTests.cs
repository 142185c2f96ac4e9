/*
 * Runs the main form and a few helpers end to end: the error-log menu item showing and hiding its
 * window and displaying a logged error, the help command's message boxes, the firewall checks that
 * decide whether devices can be found, and HiPerfTimer against a sleep. The form tests close the
 * form in a finally block, or before asserting, so a failing check does not leave a window open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    public class AppTests
    {
        [Fact]
        public void ViewErrorLogShowsLoggedErrorsAndHidesAgain()
        {
            UI.OnOwnThread(() =>
            {
                using (EDManagerMainForm form = new EDManagerMainForm())
                {
                    try
                    {
                        form.Show();
                        ToolStripMenuItem item = UI.Field<ToolStripMenuItem>(form, "tsbtnViewErrorLog");
                        // The first click must both show the log window and check the menu item
                        // before any error is logged.
                        item.PerformClick();
                        ErrorLogForm log = UI.Field<ErrorLogForm>(form, "_ErrorLogForm");
                        Assert.True(log.Visible && item.Checked);

                        // The expected text joins level, Class::Method() and message with " - ".
                        // It is matched as a substring because whatever precedes " - Error" is not
                        // fixed by the test. The log window has up to 5 s to show it.
                        TraceLogger.LogError("port 4 refused", "AppTests", "ViewErrorLog");
                        TextBox text = UI.Field<TextBox>(log, "_txtLog");
                        Assert.True(UI.WaitFor(() => text.Text.Contains(" - Error - AppTests::ViewErrorLog() - port 4 refused"), 5000));

                        // A second click hides the window and unchecks the item. Closing the
                        // window afterwards must then clear the form's _ErrorLogForm field.
                        item.PerformClick();
                        Assert.False(log.Visible || item.Checked);
                        log.Close();
                        Assert.Null(UI.Field<ErrorLogForm>(form, "_ErrorLogForm"));
                    }
                    finally
                    {
                        form.Close();
                    }
                }
            });
        }

        [Fact]
        public void HelpFindsTheHelpFileBesideTheProgram()
        {
            UI.OnOwnThread(() =>
            {
                using (EDManagerMainForm form = new EDManagerMainForm())
                {
                    form.Show();
                    // Under Mono a .chm has no program to open it: the handler's own error box is
                    // closed; "Help file not found" would come in a "Warning" box.
                    List<string> boxes = new List<string>();
                    // A WinForms timer ticks on this thread even while PerformClick shows a modal
                    // box. Every 100 ms it records the title of each open form other than the main
                    // one and closes it.
                    System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer();
                    closer.Interval = 100;
                    closer.Tick += (sender, e) =>
                    {
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                        {
                            boxes.Add(box.Text);
                            box.Close();
                        }
                    };
                    closer.Start();
                    UI.Field<ToolStripMenuItem>(form, "menuHelp").PerformClick();
                    closer.Stop();
                    form.Close();
                    // Only the absence of a "Warning" title is asserted; other boxes, such as the
                    // handler's own error box, may appear and are simply closed.
                    Assert.DoesNotContain("Warning", boxes);
                }
            });
        }

        [Fact]
        public void FindingDevicesIsPossibleWithNoFirewall()
        {
            EDFirewallPortInstaller firewall = new EDFirewallPortInstaller();
            // Device discovery must count as possible with the firewall off and the Network
            // Discovery service reported as disabled.
            Assert.False(firewall.IsFirewallTurnOn());
            Assert.False(firewall.IsServiceEnabled("Network Discovery"));
            using (EDDeviceList list = new EDDeviceList())
            {
                Assert.True(list.IsFindDevicePossible());
            }
        }

        [Fact]
        public void HiPerfTimerMeasuresASleep()
        {
            HiPerfTimer timer = new HiPerfTimer();
            timer.Start();
            Thread.Sleep(200);
            timer.Stop();
            // The lower bound allows 5 ms of timer granularity, and the upper bound allows for a
            // busy machine. Duration is in seconds, so it must equal DurationInMilliseconds / 1000
            // to 6 decimal places.
            Assert.InRange(timer.DurationInMilliseconds, 195, 1000);
            Assert.Equal(timer.DurationInMilliseconds / 1000, timer.Duration, 6);
        }
    }
}
