/*
 * Tests the program's update handling by running EDManager.exe for real. A class fixture runs
 * stubs/update/update.sh with "up" before the first test and "down" after the last. Each test
 * writes settings into EDManager.exe.config and starts the program in an application domain of its
 * own. Once the message loop first goes idle, the test's delegate runs against the main form, and
 * any exception text comes back to the runner through the domain's "Error" slot. The config text
 * is read when each test instance is built and written back in Dispose. The last test calls
 * edUpdateInfo directly and does not start the program.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using cytaVel;
using Xunit;

namespace EDManager.Tests
{
    /// <summary>Starts the update stand-in (stubs/update/update.sh) on the test LAN and stops it.</summary>
    public class UpdateServerFixture : IDisposable
    {
        public const string UpdateUrl = "http://10.77.0.1:8080/update.json";
        /// <summary>On the test LAN, where nothing listens.</summary>
        public const string UnreachableUpdateUrl = "http://10.77.0.1:8089/update.json";

        /// <summary>
        /// xUnit builds one instance of this fixture for the whole UpdateTests class, so the
        /// script's "up" runs once before the first test and "down" runs once after the last.
        /// </summary>
        public UpdateServerFixture()
        {
            Run("up");
        }

        public void Dispose()
        {
            Run("down");
        }

        /// <summary>The firmware archive the stand-in serves, made by update.sh up.</summary>
        public static string FirmwareArchive
        {
            // Falls back to /tmp/edlan when EDLAN_DIR is unset. This must be the folder the script
            // writes into, or the local-file part of the first test finds no file.
            get { return Path.Combine(Environment.GetEnvironmentVariable("EDLAN_DIR") ?? "/tmp/edlan", "update/www/firmware.fw"); }
        }

        private static void Run(string Command)
        {
            ProcessStartInfo psi = new ProcessStartInfo("bash", Path.Combine(TestLanFixture.RepoRoot, "stubs/update/update.sh") + " " + Command);
            psi.UseShellExecute = false;
            // Output is neither redirected nor read, so WaitForExit cannot stall on a full pipe.
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                // A non-zero exit from "up" throws in the fixture constructor, and xUnit then
                // fails every test in the class.
                Assert.Equal(0, p.ExitCode);
            }
        }
    }

    /// <summary>
    /// The update tests run EDManager.exe as the program runs, in an application domain of its own:
    /// its entry assembly is then EDManager.exe and its config EDManager.exe.config in the output
    /// folder, which both the form and EDDeviceUtil read (in the runner's domain there is no entry
    /// assembly). Each test puts that config back at its end.
    /// </summary>
    [Collection("TestLan")]
    public class UpdateTests : IClassFixture<UpdateServerFixture>, IDisposable
    {
        /// <summary>
        /// The tests assume EDManager.exe and its config sit in the same output folder as the test
        /// assembly.
        /// </summary>
        private static readonly string _Folder = Path.GetDirectoryName(typeof(UpdateTests).Assembly.Location);
        private static readonly string _Config = Path.Combine(_Folder, "EDManager.exe.config");
        /// <summary>
        /// Read per instance, because xUnit builds a new class instance for each test: every test
        /// takes its own snapshot before any Save.
        /// </summary>
        private readonly string _ConfigText = File.ReadAllText(_Config);

        public void Dispose()
        {
            // Writes back the whole file. This undoes settings stored by RunProgram, by the test
            // body and by the program itself.
            File.WriteAllText(_Config, this._ConfigText);
        }

        /// <summary>
        /// Stores the settings (key, value, ...) in the program's config, starts the program and runs
        /// Test on its main form once it is idle; the form is closed after. Test crosses into the
        /// program's domain, so it must not capture locals.
        /// </summary>
        private static void RunProgram(Action<EDManagerMainForm> Test, params string[] Settings)
        {
            // The shipped config searches the SSDP multicast address; the tests search the test LAN.
            Save("DiscoveryAddress", "10.77.0.255");
            // The settings are saved before the domain exists, so the new domain reads the updated
            // file when the program starts.
            Save(Settings);
            UI.OnOwnThread(() =>
            {
                // ApplicationBase loads assemblies from the output folder. ConfigurationFile
                // points the domain at the same EDManager.exe.config that Save writes.
                AppDomain domain = AppDomain.CreateDomain("EDManager", null, new AppDomainSetup { ApplicationBase = _Folder, ConfigurationFile = _Config });
                try
                {
                    // The delegate is serialized into the new domain. Anything it captured would
                    // have to cross the boundary too, which is why Test must not capture locals.
                    domain.SetData("Test", Test);
                    // The handler is attached from inside the new domain, so it hooks that
                    // domain's Application.Idle before ExecuteAssembly starts the program's
                    // message loop.
                    domain.DoCallBack(() => Application.Idle += OnProgramIdle);
                    // Runs the program's entry point and returns only when the program exits,
                    // which OnProgramIdle brings about by closing the main form.
                    domain.ExecuteAssembly(Path.Combine(_Folder, "EDManager.exe"));
                    // Stays null unless OnProgramIdle caught an exception. When set, the text
                    // becomes the assertion message, so the runner shows the stack trace from the
                    // program's domain.
                    string error = (string)domain.GetData("Error");
                    Assert.True(error == null, error);
                }
                finally
                {
                    // Unloading drops the program's static state, so the next RunProgram in the
                    // same test starts the program fresh.
                    AppDomain.Unload(domain);
                }
            });
        }

        /// <summary>Stores the settings (key, value, ...) in the program's config, as the program does.</summary>
        private static void Save(params string[] Settings)
        {
            // Opening by the exe path edits EDManager.exe.config, the file the program's domain
            // reads, not the test runner's own config.
            Configuration config = ConfigurationManager.OpenExeConfiguration(Path.Combine(_Folder, "EDManager.exe"));
            // Settings come in key/value pairs. For ("A","1","B","2") the loop runs at i=0 and
            // i=2; an odd count makes Settings[i + 1] throw for the last key.
            for (int i = 0; i < Settings.Length; i += 2)
            {
                // Removing first matters because AppSettings Add on an existing key appends the
                // new value to the old one instead of replacing it. Removing a key that is absent
                // does nothing.
                config.AppSettings.Settings.Remove(Settings[i]);
                config.AppSettings.Settings.Add(Settings[i], Settings[i + 1]);
            }
            config.Save(ConfigurationSaveMode.Modified);
        }

        private static void OnProgramIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the test run only once. Idle fires every time the queue
            // empties, including during the test's own waits.
            Application.Idle -= OnProgramIdle;
            // Assumes the main form is the first open form when the loop first goes idle.
            EDManagerMainForm form = (EDManagerMainForm)Application.OpenForms[0];
            try
            {
                ((Action<EDManagerMainForm>)AppDomain.CurrentDomain.GetData("Test"))(form);
            }
            catch (Exception ex)
            {
                // An exception cannot travel back through the program's message loop, so only its
                // text, which crosses domains as a string, is kept.
                AppDomain.CurrentDomain.SetData("Error", ex.ToString());
            }
            finally
            {
                // Closing the main form ends the program's run, so ExecuteAssembly returns even
                // after a failed test.
                form.Close();
            }
        }

        /// <summary>Adds LAN devices 1..Count to the program's list as Add Device Manually does.</summary>
        private static EDDeviceList AddDevices(EDManagerMainForm form, int Count)
        {
            EDDeviceList list = UI.Field<EDDeviceList>(form, "EDDevicePanel");
            for (int i = 1; i <= Count; i++)
            {
                // LAN devices are numbered from 1, so a Count of 2 adds devices 1 and 2.
                list.AddDeviceManually(new AddDeviceManually().AddDevice(TestLanFixture.IPAddressOf(i), 9000), false);
            }
            // Waits up to 10 s for the online count to equal Count exactly.
            Assert.True(UI.WaitFor(() => list.GetNumberOfOnlineDevices() == Count, 10000));
            return list;
        }

        private static EDDevice Device(EDDeviceList list, int Device)
        {
            // Single throws when no device, or more than one, in the list has that address.
            return list.Devices.Values.Single(d => d.IPAddress == TestLanFixture.IPAddressOf(Device));
        }

        [Fact]
        public void CheckForUpdateMarksOlderFirmwareAndALocalFirmwareFileWins()
        {
            RunProgram(form =>
            {
                // Device 1 runs ED-204 3.10S (the list has 3.12S), device 2 ED-008 2.4T (the newest).
                EDDeviceList list = AddDevices(form, 2);
                // With LocalFirmwareUpdateFile empty, the updates come from the list served at
                // UpdateUrl; only device 1 is behind it.
                list.CheckForUpdate();
                Assert.True(Device(list, 1).FirmwareUpdateAvailable);
                Assert.Equal("ED-204-FW3.12S", Device(list, 1).FirmwareUpdateFile);
                Assert.False(Device(list, 2).FirmwareUpdateAvailable);
                Assert.Equal("1 device firmware update(s) available.", UI.Field<ToolStripStatusLabel>(form, "tsMessage").Text);

                // Save runs inside the program's domain, where _Folder resolves to the same
                // folder, so the second check sees the local archive. That archive also brings
                // device 2's .efw, which must exist on disk.
                Save("LocalFirmwareUpdateFile", UpdateServerFixture.FirmwareArchive);
                list.CheckForUpdate();
                Assert.True(Device(list, 2).FirmwareUpdateAvailable);
                Assert.EndsWith("ED-008-FW2.4T.efw", Device(list, 2).FirmwareUpdateFile);
                Assert.True(File.Exists(Device(list, 2).FirmwareUpdateFile));
            }, "EnableFirmwareUpdateFeature", "True", "CheckDeviceFirmwareUpdate", "True", "CheckBoostIOUpdate", "False",
               "LocalFirmwareUpdateFile", "", "UpdateUrl", UpdateServerFixture.UpdateUrl);
        }

        [Fact]
        public void UpgradeWithNoFileChosenTakesTheFirmwareUpdateFoundOnTheUpdateServer()
        {
            // The upgrade leaves device 1 on 3.12; the finally block resets it.
            try
            {
                RunProgram(form =>
                {
                    EDDeviceList list = UI.Field<EDDeviceList>(form, "EDDevicePanel");
                    EDDevice dev = UpgradeTests.ListedDevice(list, 1);
                    list.CheckForUpdate();
                    using (MultiDeviceUpgradeWizardSheet wiz = UpgradeTests.Wizard(list, dev))
                    {
                        // An empty file box makes the wizard take the update that CheckForUpdate
                        // found on the server.
                        Assert.Equal("Upgraded successfully", UpgradeTests.Upgrade(wiz, ""));
                    }
                    Assert.Equal("3.12", dev.FirmwareVersion);
                }, "EnableFirmwareUpdateFeature", "True", "CheckDeviceFirmwareUpdate", "True", "CheckBoostIOUpdate", "False",
                   "LocalFirmwareUpdateFile", "", "UpdateUrl", UpdateServerFixture.UpdateUrl);
            }
            finally
            {
                // Runs even when the upgrade fails, so UpgradeTests, which expects device 1 to
                // report 3.10, finds it reset.
                TestLanFixture.Lan("add 1");
            }
        }

        [Fact]
        public void AnUnreachableUpdateUrlLeavesEveryDeviceWithoutAnUpdate()
        {
            // Nothing listens on the unreachable URL; even with the BoostIO check enabled, the
            // status line must report zero updates.
            RunProgram(form =>
            {
                EDDeviceList list = AddDevices(form, 2);
                list.CheckForUpdate();
                Assert.True(list.Devices.Values.All(d => !d.FirmwareUpdateAvailable));
                Assert.Equal("0 device firmware update(s) available.", UI.Field<ToolStripStatusLabel>(form, "tsMessage").Text);
            }, "EnableFirmwareUpdateFeature", "True", "CheckDeviceFirmwareUpdate", "True", "CheckBoostIOUpdate", "True",
               "LocalFirmwareUpdateFile", "", "UpdateUrl", UpdateServerFixture.UnreachableUpdateUrl);
        }

        [Fact]
        public void UpdateMenusFollowTheFeatureAndKeepTheirChoicesAcrossARestart()
        {
            // The first run turns the feature off and expects all four update menu items to be
            // unavailable.
            RunProgram(form =>
            {
                foreach (string item in new[] { "menuCheckForUpdate", "menuCheckDeviceFrimwareUpdate", "menuCheckBoostIOUpdate", "menuSetRemoveLocalFrimwareUpdate" })
                {
                    Assert.False(UI.Field<ToolStripMenuItem>(form, item).Available);
                }
            }, "EnableFirmwareUpdateFeature", "False", "CheckDeviceFirmwareUpdate", "True", "CheckBoostIOUpdate", "True",
               "LocalFirmwareUpdateFile", "", "UpdateUrl", UpdateServerFixture.UnreachableUpdateUrl);

            // Only the feature flag is set here. The other settings keep the values from the first
            // run, since the config is restored only when this test ends.
            RunProgram(form =>
            {
                Assert.True(UI.Field<ToolStripMenuItem>(form, "menuCheckForUpdate").Available);
                Assert.True(UI.Field<ToolStripMenuItem>(form, "menuCheckDeviceFrimwareUpdate").Checked);
                Assert.True(UI.Field<ToolStripMenuItem>(form, "menuCheckBoostIOUpdate").Checked);
                Assert.Equal("Set Local Firmware Update", UI.Field<ToolStripMenuItem>(form, "menuSetRemoveLocalFrimwareUpdate").Text);
                // Both clicks uncheck the items; the third run sees them unchecked, so the program
                // must have stored these choices in its config.
                UI.Field<ToolStripMenuItem>(form, "menuCheckDeviceFrimwareUpdate").PerformClick();
                UI.Field<ToolStripMenuItem>(form, "menuCheckBoostIOUpdate").PerformClick();
            }, "EnableFirmwareUpdateFeature", "True");
            // Runs in the runner's domain between two program runs. The path need not exist, since
            // the third run checks only the menu text and the stored value.
            Save("LocalFirmwareUpdateFile", "/tmp/ED-204-FW3.12S.efw");

            RunProgram(form =>
            {
                Assert.False(UI.Field<ToolStripMenuItem>(form, "menuCheckDeviceFrimwareUpdate").Checked);
                Assert.False(UI.Field<ToolStripMenuItem>(form, "menuCheckBoostIOUpdate").Checked);
                Assert.Equal("Remove Local Firmware Update", UI.Field<ToolStripMenuItem>(form, "menuSetRemoveLocalFrimwareUpdate").Text);
                Assert.Equal("/tmp/ED-204-FW3.12S.efw", EDDeviceUtil.LocalFirmwareUpdateFile());
            });
        }

        [Fact]
        public void OnlyANewerProgramVersionIsOfferedAndItsSetupIsFetched()
        {
            // The version of the assembly holding edUpdateInfo serves as the running program's
            // version.
            Version v = typeof(edUpdateInfo).Assembly.GetName().Version;
            edUpdateInfo info = new edUpdateInfo { BoostIo = new BoostIo { Url = "http://10.77.0.1:8080/BoostIOSetup.zip" } };
            string url;
            // Each candidate raises one part of the version. For 1.2.3 the candidates are 2.0.0,
            // 1.3.0 and 1.2.4.
            foreach (string newer in new[] { (v.Major + 1) + ".0.0", v.Major + "." + (v.Minor + 1) + ".0", v.Major + "." + v.Minor + "." + (v.Build + 1) })
            {
                info.BoostIo.Version = newer;
                Assert.True(info.IsBoostIOUpdateAvailable(out url), newer);
                Assert.Equal(info.BoostIo.Url, url);
            }
            // For 1.2.3 the candidates are 1.2.3 (equal) and 0.11.12, where a lower major must
            // outweigh a higher minor and build.
            foreach (string notNewer in new[] { v.Major + "." + v.Minor + "." + v.Build, (v.Major - 1) + "." + (v.Minor + 9) + "." + (v.Build + 9) })
            {
                info.BoostIo.Version = notNewer;
                Assert.False(info.IsBoostIOUpdateAvailable(out url), notNewer);
            }

            string setup;
            // When this runs, Version still holds the last not-newer value; only the download from
            // BoostIo.Url is checked.
            Assert.True(info.GetBoostIOSetupFile(out setup));
            Assert.True(File.Exists(setup), setup);
        }
    }
}
