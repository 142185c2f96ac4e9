// Stand-in: the device commands of an Ethernet-to-serial device's firmware, as the program sends
// them (EDDevice: Reboot, RestoreFactory, Rename, Locate, ChangeIP, ImportSettings):
// restart.cgi (the device reboots: it drops off the LAN for --reboot seconds, long enough for
// the program's 30 s online check to see it gone, then comes back with its settings), defaults.cgi (factory settings, i.e. the seed of the command line, then a
// reboot), dev.cgi (devname=, buzz=1), network.cgi (records the DHCP/static settings; the LAN
// address stays), io.cgi (IO line values) and proto.cgi (DCON settings). Each answers 200 and
// its effect shows in description.xml and devinfo.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        private const string PingSwitch = "/proc/sys/net/ipv4/icmp_echo_ignore_all";

        private int _Rebooting;

        private void MapDeviceCgi()
        {
            this._Http.Map("/restart.cgi", r => this.Reboot(false));
            this._Http.Map("/defaults.cgi", r => this.Reboot(true));
            this._Http.Map("/dev.cgi", r =>
            {
                string name = r.Arg("devname", null);
                if (name != null)
                {
                    lock (this._Device.Sync)
                    {
                        this._Device.Name = name;
                    }
                    Log("name is now \"" + name + "\"");
                }
                if (r.Arg("buzz", "") == "1")
                {
                    Log("buzz: locate (the buzzer sounds)");
                }
                return Done();
            });
            this._Http.Map("/network.cgi", this.SetNetwork);
            this._Http.Map("/io.cgi", this.SetIOLines);
            this._Http.Map("/proto.cgi", r =>
            {
                Device d = this._Device;
                lock (d.Sync)
                {
                    SetNumber(r, "dAddr", v => d.DconAddress = v);
                    SetNumber(r, "dtcpport", v => d.DconTcpPort = v);
                    SetNumber(r, "didle", v => d.DconIdleTimeout = v);
                    SetNumber(r, "dcu", v => d.DconCounterUpdate = v);
                    SetNumber(r, "dcs", v => d.DconChecksum = v);
                    SetNumber(r, "diA", v => d.DconInputActive = v);
                    SetNumber(r, "doA", v => d.DconOutputActive = v);
                    SetNumber(r, "dbaud", v => d.DconBaudRate = v);
                    SetNumber(r, "dcmdto", v => d.DconCommandTimeout = v);
                }
                Log("proto: DCON settings recorded");
                return Done();
            });
        }

        /// <summary>The plain answer of a CGI that did its work.</summary>
        private static HttpResponse Done()
        {
            return HttpResponse.Text(200, "text/html", "<html><body>OK</body></html>\n");
        }

        private static void Log(string Message)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1}", DateTime.Now, Message));
        }

        /// <summary>Sets a number from the argument when it is present and a number.</summary>
        private static void SetNumber(HttpRequest Request, string Name, Action<int> Set)
        {
            int value;
            if (int.TryParse(Request.Arg(Name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                Set(value);
            }
        }

        /// <summary>usedhcp, sip1..4, mip1..4, gip1..4: recorded when every address is dotted IPv4.</summary>
        private HttpResponse SetNetwork(HttpRequest Request)
        {
            string[] addresses = new string[3];
            string[] prefixes = { "sip", "mip", "gip" };
            for (int a = 0; a < 3; a++)
            {
                string[] parts = new string[4];
                for (int i = 0; i < 4; i++)
                {
                    int part;
                    string text = Request.Arg(prefixes[a] + (i + 1).ToString(CultureInfo.InvariantCulture), "");
                    if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out part) || part > 255)
                    {
                        return HttpResponse.Text(400, "text/html", "<html><body>Invalid network settings</body></html>\n");
                    }
                    parts[i] = part.ToString(CultureInfo.InvariantCulture);
                }
                addresses[a] = string.Join(".", parts);
            }
            lock (this._Device.Sync)
            {
                this._Device.UseDhcp = (Request.Arg("usedhcp", "0") == "1");
                this._Device.StaticIPAddress = addresses[0];
                this._Device.NetworkMask = addresses[1];
                this._Device.Gateway = addresses[2];
            }
            Log("network: dhcp " + Request.Arg("usedhcp", "0") + ", static " + string.Join(" ", addresses) + " (LAN address stays)");
            return Done();
        }

        /// <summary>ioPv{i}, ioSv{i}, ioEv{i} (power-on, safe and E-stop value of line i), sEL, dcu.</summary>
        private HttpResponse SetIOLines(HttpRequest Request)
        {
            Device d = this._Device;
            lock (d.Sync)
            {
                d.IOPowerOnValues = SetLines(d.IOPowerOnValues, d.IOLines, Request, "ioPv");
                d.IOSafeValues = SetLines(d.IOSafeValues, d.IOLines, Request, "ioSv");
                d.IOEStopValues = SetLines(d.IOEStopValues, d.IOLines, Request, "ioEv");
                SetNumber(Request, "sEL", v => d.IOEStopLine = v);
                SetNumber(Request, "dcu", v => d.IOEStopEdge = v);
            }
            Log("io: line values recorded");
            return Done();
        }

        private static string SetLines(string Values, int Count, HttpRequest Request, string Prefix)
        {
            List<string> lines = Values.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            while (lines.Count < Count)
            {
                lines.Add("0");
            }
            for (int i = 0; i < Count; i++)
            {
                lines[i] = Request.Arg(Prefix + i.ToString(CultureInfo.InvariantCulture), lines[i]);
            }
            return string.Join(",", lines.Take(Count).ToArray());
        }

        /// <summary>
        /// Answers, then reboots on its own thread (once at a time): with Factory the settings go
        /// back to the seed first. While rebooting the device answers nothing: no HTTP, SSDP,
        /// serial port connections or ping.
        /// </summary>
        private HttpResponse Reboot(bool Factory)
        {
            if (Interlocked.Exchange(ref this._Rebooting, 1) == 0)
            {
                Thread thread = new Thread(() =>
                {
                    Thread.Sleep(500);
                    if (Factory)
                    {
                        this.RestoreFactorySettings();
                    }
                    Log("restart: off the LAN for " + this._Options.RebootSeconds.ToString(CultureInfo.InvariantCulture) + " s");
                    this._Ssdp.Stop();
                    this._Http.Stop();
                    this.StopSerialPorts();
                    AnswerPing(false);
                    Thread.Sleep(this._Options.RebootSeconds * 1000);
                    AnswerPing(true);
                    this._Ssdp.Start();
                    this._Http.Start();
                    this.StartSerialPorts();
                    Log("restart: back on the LAN");
                    this._Rebooting = 0;
                });
                thread.IsBackground = true;
                thread.Name = "reboot";
                thread.Start();
            }
            HttpResponse response = Done();
            response.Close = true;
            return response;
        }

        /// <summary>Every setting back to what the command line seeded (the LAN address is the same).</summary>
        private void RestoreFactorySettings()
        {
            Device seed = Options.Parse(this._Options.Args).Device;
            Device d = this._Device;
            lock (d.Sync)
            {
                CopySettings(seed, d);
                Array.Copy(seed.AdminMacs, d.AdminMacs, d.AdminMacs.Length);
                Array.Copy(seed.MacList, d.MacList, d.MacList.Length);
                for (int i = 0; i < d.Ports.Count; i++)
                {
                    CopySettings(seed.Ports[i], d.Ports[i]);
                }
            }
            Log("defaults: factory settings restored");
        }

        private static void CopySettings(object From, object To)
        {
            foreach (PropertyInfo property in From.GetType().GetProperties())
            {
                if (property.CanWrite)
                {
                    property.SetValue(To, property.GetValue(From, null), null);
                }
            }
        }

        /// <summary>
        /// The kernel of the device's network namespace answers ping; a rebooting device does not.
        /// Only ever inside a namespace of its own (lan.sh), never in the host's.
        /// </summary>
        private static void AnswerPing(bool Answer)
        {
            string own = ReadLink("/proc/self/ns/net");
            if (own == null || own == ReadLink("/proc/1/ns/net"))
            {
                return;
            }
            try
            {
                File.WriteAllText(PingSwitch, Answer ? "0" : "1");
            }
            catch (Exception e)
            {
                Log("restart: cannot switch ping answers: " + e.Message);
            }
        }

        [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
        private static extern int NativeReadLink(string Path, byte[] Buffer, int Size);

        private static string ReadLink(string Path)
        {
            byte[] buffer = new byte[256];
            int length = NativeReadLink(Path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.ASCII.GetString(buffer, 0, length);
        }
    }
}
