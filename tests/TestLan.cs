using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EDManager.Tests
{
    /// <summary>
    /// Brings the test LAN of stubs/lan.sh up with three device stand-ins for the tests of its
    /// collection, and takes it down after them.
    /// </summary>
    public class TestLanFixture : IDisposable
    {
        public const int NoOfDevices = 3;
        private readonly string _Store = Path.Combine(Path.GetTempPath(), "edm-lan-store-" + Guid.NewGuid().ToString("N") + ".xml");

        public TestLanFixture()
        {
            // The tests' virtual COM ports go to a device store of their own: ports installed on
            // this machine before (the default store in the temp folder) would change the lists.
            Environment.SetEnvironmentVariable("EDMANAGER_DEVICE_STORE", this._Store);
            // A test that ends while a device thread still fetches from a device aborts that
            // thread (CancelAllOperations, as the program does on exit). The aborted fetch never
            // gives its connection back, and Mono allows two per device address and port, so the
            // later tests of this process would wait behind it.
            ServicePointManager.DefaultConnectionLimit = 100;
            Lan("up " + NoOfDevices);
        }

        public void Dispose()
        {
            Lan("down");
            File.Delete(this._Store);
            File.Delete(this._Store + ".lock");
        }

        public static string RepoRoot
        {
            get
            {
                string dir = Path.GetDirectoryName(typeof(TestLanFixture).Assembly.Location);
                while (!File.Exists(Path.Combine(dir, "stubs/lan.sh")))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                return dir;
            }
        }

        public static string IPAddressOf(int Device)
        {
            return "10.77.0." + (10 + Device).ToString();
        }

        public static string MacAddressOf(int Device)
        {
            return "00:0A:4F:00:00:" + Device.ToString("X2");
        }

        /// <summary>Runs lan.sh with the arguments and fails when it fails.</summary>
        public static void Lan(string Arguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("bash", Path.Combine(RepoRoot, "stubs/lan.sh") + " " + Arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new InvalidOperationException("lan.sh " + Arguments + " failed: " + output);
                }
            }
        }
    }

    [CollectionDefinition("TestLan")]
    public class TestLanCollection : ICollectionFixture<TestLanFixture>
    {
    }

    public static class UI
    {
        /// <summary>Pumps the message loop until the condition holds or the time runs out.</summary>
        public static bool WaitFor(Func<bool> Condition, int Milliseconds)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!Condition())
            {
                if (sw.ElapsedMilliseconds > Milliseconds)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Runs a test on a new STA thread: the main form names its thread once in Load, so each
        /// main form needs a thread of its own.
        /// </summary>
        public static void OnOwnThread(Action Test)
        {
            Exception error = null;
            Thread t = new Thread(() =>
            {
                try
                {
                    Test();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public static T Field<T>(object o, string Name)
        {
            return (T)o.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }
}
