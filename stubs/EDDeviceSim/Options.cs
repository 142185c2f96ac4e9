// Stand-in: the factory seed of an Ethernet-to-serial device (what a real unit has burnt in:
// MAC, model, firmware) plus the address it got on the test LAN, taken from the command line.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EDDeviceSim
{
    internal sealed class Options
    {
        public const string Usage =
            "usage: mono EDDeviceSim.exe --ip A.B.C.D --mac 00:0a:4f:00:00:01 [options]\n" +
            "  --model ED-204       model number (ED-204, ED-004, ED-008, ED-038, ...)\n" +
            "  --variant TEXT       model variant shown in devinfo (default empty)\n" +
            "  --name TEXT          device name (default <model>-<last 6 MAC digits>)\n" +
            "  --ports N            serial ports (default by model: 204/004 4, 008 8, 038 2, else 4)\n" +
            "  --porttype 0|1|2     0 RS-232, 1 RS-422/485, 2 both (default by model)\n" +
            "  --baseport N         TCP port of serial port 1 (default 4000; port i gets N+i-1)\n" +
            "  --fw 3.10            firmware version major.minor (default 1.0)\n" +
            "  --fwtype S|T         firmware type letter (default S)\n" +
            "  --fwdate TEXT        firmware build date (default \"Jan 15 2024\")\n" +
            "  --webport 80         web server port (pages and CGIs)\n" +
            "  --configport 9000    configuration port (same pages; SSDP LOCATION names it)\n" +
            "  --mask, --gateway, --dns   network settings (default 255.255.255.0, A.B.C.1, gateway)\n" +
            "  --dhcp               the device is set to DHCP (its LAN address stays --ip)\n" +
            "  --upgrade-mode       start in upgrade mode (BOOTP requests, no HTTP or SSDP)\n" +
            "  --iolines N          IO lines (default 0): N/2 digital outputs, the rest inputs\n" +
            "  --reboot 40          seconds a reboot (restart.cgi, defaults.cgi) keeps it off the LAN\n" +
            "  --bind A.B.C.D       local address of the listeners (default 0.0.0.0)\n" +
            "  --ssdpport 1900      SSDP port\n" +
            "  --crash TEXT         send the crash report TEXT from this device (CrashReport.cs), exit\n" +
            "  --multicast          also join the SSDP group 239.255.255.250 (off: joining makes the\n" +
            "                       kernel send IGMP reports, and the test LAN sends to 10.77.0.x only)\n";

        private readonly Device _Device = new Device();

        public Device Device
        {
            get { return this._Device; }
        }

        public IPAddress BindAddress { get; private set; } = IPAddress.Any;
        public int SsdpPort { get; private set; } = 1900;
        public bool UpgradeMode { get; private set; }
        public bool JoinMulticast { get; private set; }
        public bool ShowHelp { get; private set; }
        public string CrashText { get; private set; }
        public int RebootSeconds { get; private set; } = 40;

        /// <summary>The command line it was parsed from (defaults.cgi parses it again).</summary>
        public string[] Args { get; private set; }

        /// <summary>Parses the command line; throws ArgumentException with the reason.</summary>
        public static Options Parse(string[] Args)
        {
            Options options = new Options();
            options.Args = Args;
            Device device = options._Device;
            int ports = -1;
            int portType = -1;
            int basePort = 4000;
            string gateway = null;
            string dns = null;

            for (int i = 0; i < Args.Length; i++)
            {
                string name = Args[i];
                if (name == "--help" || name == "-h")
                {
                    options.ShowHelp = true;
                    return options;
                }
                if (name == "--dhcp")
                {
                    device.UseDhcp = true;
                    continue;
                }
                if (name == "--upgrade-mode")
                {
                    options.UpgradeMode = true;
                    continue;
                }
                if (name == "--multicast")
                {
                    options.JoinMulticast = true;
                    continue;
                }
                if (i + 1 >= Args.Length)
                {
                    throw new ArgumentException(name + " needs a value");
                }
                string value = Args[++i];
                switch (name)
                {
                    case "--ip":
                        device.IPAddress = ParseAddress(name, value);
                        break;
                    case "--mac":
                        device.MacAddress = ParseMac(value);
                        break;
                    case "--model":
                        if (!Regex.IsMatch(value, "^[A-Za-z]+-[0-9]+$"))
                        {
                            throw new ArgumentException("--model must look like ED-204");
                        }
                        device.Model = value.ToUpperInvariant();
                        break;
                    case "--variant":
                        device.Variant = value;
                        break;
                    case "--name":
                        device.Name = value;
                        break;
                    case "--ports":
                        ports = ParseNumber(name, value, 1, 32);
                        break;
                    case "--porttype":
                        portType = ParseNumber(name, value, 0, 2);
                        break;
                    case "--baseport":
                        basePort = ParseNumber(name, value, 1, 65000);
                        break;
                    case "--fw":
                        if (!Regex.IsMatch(value, @"^[0-9]+\.[0-9]+$"))
                        {
                            throw new ArgumentException("--fw must be major.minor, e.g. 3.10");
                        }
                        device.FirmwareVersion = value;
                        break;
                    case "--fwtype":
                        if (!Regex.IsMatch(value, "^[A-Z][A-Z0-9]*$"))
                        {
                            throw new ArgumentException("--fwtype must be upper-case letters, e.g. S or T");
                        }
                        device.FirmwareType = value;
                        break;
                    case "--reboot":
                        options.RebootSeconds = ParseNumber(name, value, 1, 600);
                        break;
                    case "--iolines":
                        device.IOLines = ParseNumber(name, value, 0, 32);
                        device.DigitalOutputs = device.IOLines / 2;
                        device.DigitalInputs = device.IOLines - device.DigitalOutputs;
                        device.IOPowerOnValues = device.IOSafeValues = device.IOEStopValues =
                            string.Join(",", Enumerable.Repeat("0", device.IOLines).ToArray());
                        break;
                    case "--fwdate":
                        device.FirmwareDate = value;
                        break;
                    case "--webport":
                        device.WebPort = ParseNumber(name, value, 1, 65535);
                        break;
                    case "--configport":
                        device.ConfigPort = ParseNumber(name, value, 1, 65535);
                        break;
                    case "--mask":
                        device.NetworkMask = ParseAddress(name, value);
                        break;
                    case "--gateway":
                        gateway = ParseAddress(name, value);
                        break;
                    case "--dns":
                        dns = ParseAddress(name, value);
                        break;
                    case "--bind":
                        options.BindAddress = IPAddress.Parse(ParseAddress(name, value));
                        break;
                    case "--crash":
                        options.CrashText = value;
                        break;
                    case "--ssdpport":
                        options.SsdpPort = ParseNumber(name, value, 1, 65535);
                        break;
                    default:
                        throw new ArgumentException("unknown option " + name);
                }
            }

            if (device.IPAddress == "")
            {
                throw new ArgumentException("--ip is required");
            }
            if (device.MacAddress == "")
            {
                throw new ArgumentException("--mac is required");
            }

            string digits = device.Model.Substring(device.Model.IndexOf('-') + 1);
            if (ports < 0)
            {
                ports = (digits == "008" ? 8 : (digits == "038" ? 2 : 4));
            }
            if (portType < 0)
            {
                portType = (digits == "204" ? 2 : (digits == "038" ? 1 : 0));
            }
            device.AddPorts(ports, portType, basePort);

            if (device.Name == "")
            {
                device.Name = device.Model + "-" + device.MacHex.Substring(6);
            }
            device.StaticIPAddress = device.IPAddress;
            device.Gateway = gateway ?? device.IPAddress.Substring(0, device.IPAddress.LastIndexOf('.')) + ".1";
            device.Dns = dns ?? device.Gateway;
            return options;
        }

        private static string ParseAddress(string Name, string Value)
        {
            IPAddress address;
            if (!IPAddress.TryParse(Value, out address) || address.GetAddressBytes().Length != 4 || Value.Split('.').Length != 4)
            {
                throw new ArgumentException(Name + " must be an IPv4 address");
            }
            return address.ToString();
        }

        private static int ParseNumber(string Name, string Value, int Min, int Max)
        {
            int number;
            if (!int.TryParse(Value, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < Min || number > Max)
            {
                throw new ArgumentException(Name + " must be a number from " + Min + " to " + Max);
            }
            return number;
        }

        /// <summary>Takes "00:0a:4f:00:00:01", "00-0A-4F-00-00-01" or "000a4f000001".</summary>
        private static string ParseMac(string Value)
        {
            string hex = Value.Replace(":", "").Replace("-", "").ToUpperInvariant();
            if (!Regex.IsMatch(hex, "^[0-9A-F]{12}$"))
            {
                throw new ArgumentException("--mac must be 6 hex bytes");
            }
            StringBuilder mac = new StringBuilder();
            for (int i = 0; i < 12; i += 2)
            {
                if (i > 0)
                {
                    mac.Append(':');
                }
                mac.Append(hex, i, 2);
            }
            return mac.ToString();
        }
    }
}
