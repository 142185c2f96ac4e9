// Stand-in: the crash report of an Ethernet-to-serial device's firmware. When its firmware
// asserts, the device broadcasts one UDP datagram on its subnet to port 13634 whose whole payload
// is the assert text in ASCII (what cytaVel's AssertMessageMonitor reads; the program finds the
// MAC from the sender's address). `--crash TEXT` sends it from the device's address and exits;
// `lan.sh crash I TEXT` runs that in device I's namespace.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EDDeviceSim
{
    internal static class CrashReport
    {
        public const int Port = 13634;

        public static int Send(Device Device, string Text)
        {
            byte[] ip = IPAddress.Parse(Device.IPAddress).GetAddressBytes();
            byte[] mask = IPAddress.Parse(Device.NetworkMask).GetAddressBytes();
            byte[] broadcast = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                broadcast[i] = (byte)(ip[i] | ~mask[i]);
            }
            IPEndPoint target = new IPEndPoint(new IPAddress(broadcast), Port);
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse(Device.IPAddress), 0)))
            {
                udp.EnableBroadcast = true;
                byte[] data = Encoding.ASCII.GetBytes(Text);
                udp.Send(data, data.Length, target);
            }
            Console.WriteLine(string.Format("{0:HH:mm:ss.fff} crash report to {1}: {2}", DateTime.Now, target, Text));
            return 0;
        }
    }
}
