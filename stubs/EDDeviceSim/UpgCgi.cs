// Stand-in: the upg.cgi of an Ethernet-to-serial device's firmware, as far as the upgrade needs
// it: upg=1 (keep the configuration) or upg=2 (delete it) answers 200 and restarts the device
// into upgrade mode (UpgradeMode.cs).
namespace EDDeviceSim
{
    internal sealed partial class DeviceSimulator
    {
        partial void EnterUpgradeMode(int Mode);

        private void MapUpgCgi()
        {
            this._Http.Map("/upg.cgi", r =>
            {
                string upg = r.Arg("upg", "");
                if (upg != "1" && upg != "2")
                {
                    return HttpResponse.Text(400, "text/html", "<html><body>400 Bad Request</body></html>\n");
                }
                this.EnterUpgradeMode(upg == "1" ? 1 : 2);
                HttpResponse response = HttpResponse.Text(200, "text/html", "<html><body>Entering upgrade mode</body></html>\n");
                response.Close = true;
                return response;
            });
        }
    }
}
