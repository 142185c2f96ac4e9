#region Namespace Declarations

using System;
using System.Diagnostics;

#endregion

namespace cytaVel
{
    /// <summary>
    /// Asks the system firewall whether it is on and whether a service is allowed through it. The
    /// firewalls asked are the ones with a service notion a program can query: firewalld
    /// (firewall-cmd) and ufw. Where neither tool is there, there is no firewall, so it is off.
    /// </summary>
    public class EDFirewallPortInstaller
    {
        public bool IsFirewallTurnOn()
        {
            string output;
            if (_Ask("firewall-cmd", "--state", out output) == 0)
            {
                return true;
            }
            return (_Ask("ufw", "status", out output) == 0) && output.Contains("Status: active");
        }

        /// <summary>
        /// True when firewalld lets the named service through, or ufw has an ALLOW rule for it.
        /// </summary>
        public bool IsServiceEnabled(string ServiceName)
        {
            string output;
            if (_Ask("firewall-cmd", "--query-service=\"" + ServiceName + "\"", out output) == 0)
            {
                return true;
            }
            if (_Ask("ufw", "status", out output) != 0)
            {
                return false;
            }
            foreach (string line in output.Split('\n'))
            {
                if (line.StartsWith(ServiceName + " ") && line.Contains("ALLOW"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs a firewall tool and returns its exit code with its output, or -1 when the tool is
        /// not there.
        /// </summary>
        private static int _Ask(string FileName, string Arguments, out string Output)
        {
            Output = "";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(FileName, Arguments);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    Output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                TraceLogger.LogVerbose(FileName + ": " + ex.Message, "EDFirewallPortInstaller", "_Ask");
                return -1;
            }
        }
    }
}
