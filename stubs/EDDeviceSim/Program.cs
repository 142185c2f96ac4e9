// Stand-in: one Ethernet-to-serial device on the test LAN (stubs/lan.sh starts one per network
// namespace). It plays the device's firmware as the program meets it: the web server on the web
// and configuration ports (pages now; the CGIs are mapped in MapRoutes as they come) and the
// SSDP answerer. State lives in memory, seeded from the command line (Options.cs). One log line
// per request goes to standard output.
using System;
using System.Globalization;
using System.Threading;

namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        private readonly Options _Options;
        private readonly Device _Device;
        private readonly DevicePages _Pages;
        private readonly HttpServer _Http;
        private readonly SsdpResponder _Ssdp;

        public DeviceSimulator(Options Options)
        {
            this._Options = Options;
            this._Device = Options.Device;
            this._Pages = new DevicePages(this._Device);
            this._Http = new HttpServer(Options.BindAddress, this._Device.WebPort, this._Device.ConfigPort);
            this._Ssdp = new SsdpResponder(this._Device, Options.BindAddress, Options.SsdpPort, Options.JoinMulticast);
            this.MapRoutes();
        }

        /// <summary>SSDP first, so that a device answering HTTP also answers searches.</summary>
        public void Start()
        {
            if (this._Options.UpgradeMode)
            {
                this.EnterUpgradeMode(1);
                return;
            }
            this._Ssdp.Start();
            this._Http.Start();
            Device d = this._Device;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:HH:mm:ss.fff} up: {1} {2} \"{3}\" ip {4} mac {5} fw {6}{7} ports {8} web :{9} config :{10} ssdp :{11}",
                DateTime.Now, d.Model, d.UniqueDeviceName, d.Name, d.IPAddress, d.MacAddress, d.FirmwareVersion,
                d.FirmwareType, d.Ports.Count, d.WebPort, d.ConfigPort, this._Options.SsdpPort));
        }

        /// <summary>
        /// Pages are served on both ports. A CGI is one more Map: its handler reads
        /// request.Arg(...), changes the device under Device.Sync and answers 200.
        /// </summary>
        private void MapRoutes()
        {
            this._Http.Map("/", r => HttpResponse.Text(200, "text/html", this._Pages.Home()));
            this._Http.Map("/index.html", r => HttpResponse.Text(200, "text/html", this._Pages.Home()));
            this._Http.Map("/description.xml", r => HttpResponse.Xml(this._Pages.Description()));
            this._Http.Map("/devinfo.xml", r => HttpResponse.Xml(this._Pages.DeviceInfo()));
            this._Http.Map("/lineinfo.xml", r => HttpResponse.Xml(this._Pages.LineInfo()));
            this._Http.Map(DevicePages.IconPath, r => new HttpResponse { ContentType = "image/png", Body = this._Pages.Icon });
            for (int i = 0; i < this._Device.Ports.Count; i++)
            {
                int index = i;
                this._Http.Map("/p" + (i + 1).ToString(CultureInfo.InvariantCulture), r => HttpResponse.Xml(this._Pages.Port(index)));
            }
            this.MapDeviceCgi();
            this.MapPortCgi();
            this.MapTunnelCgi();
            this.MapUpgCgi();
        }
    }

    internal static class Program
    {
        private static int Main(string[] Args)
        {
            Options options;
            try
            {
                options = Options.Parse(Args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("EDDeviceSim: " + e.Message);
                Console.Error.Write(Options.Usage);
                return 2;
            }
            if (options.ShowHelp)
            {
                Console.Write(Options.Usage);
                return 0;
            }

            if (options.CrashText != null)
            {
                return CrashReport.Send(options.Device, options.CrashText);
            }

            try
            {
                new DeviceSimulator(options).Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("EDDeviceSim: cannot start: " + e.Message);
                return 1;
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
