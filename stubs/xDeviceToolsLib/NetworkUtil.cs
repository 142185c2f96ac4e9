// Stand-in: replaces NetworkUtil and NetworkCard of the Windows-only xDeviceToolsLib (which list
// the IP-enabled network adapters through WMI). Built from System.Net.NetworkInformation.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace xDeviceToolsLib
{
    /// <summary>
    /// One IP-enabled adapter. Addresses are dotted IPv4 strings; "0.0.0.0" where there is none.
    /// MacAddress is upper-case hex joined by ':' ("00:0A:4F:00:00:01"), "" when the adapter has
    /// no hardware address.
    /// </summary>
    public class NetworkCard
    {
        private string _FriendlyName = "";
        private string _MacAddress = "";
        private string _IP4Address = "0.0.0.0";
        private string _NetworkMask = "0.0.0.0";
        private string _NetworkGateway = "0.0.0.0";

        public string FriendlyName
        {
            get { return this._FriendlyName; }
            set { this._FriendlyName = value; }
        }

        public string MacAddress
        {
            get { return this._MacAddress; }
            set { this._MacAddress = value; }
        }

        public string IP4Address
        {
            get { return this._IP4Address; }
            set { this._IP4Address = value; }
        }

        public string NetworkMask
        {
            get { return this._NetworkMask; }
            set { this._NetworkMask = value; }
        }

        public string NetworkGateway
        {
            get { return this._NetworkGateway; }
            set { this._NetworkGateway = value; }
        }
    }

    public static class NetworkUtil
    {
        /// <summary>
        /// One card per interface that is up, is not loopback and has an IPv4 address (its first
        /// one). The list is read anew on every call.
        /// </summary>
        public static List<NetworkCard> GetIPEnabledNetworkCards()
        {
            List<NetworkCard> cards = new List<NetworkCard>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                IPInterfaceProperties properties = nic.GetIPProperties();
                UnicastIPAddressInformation unicast = null;
                foreach (UnicastIPAddressInformation candidate in properties.UnicastAddresses)
                {
                    if (candidate.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate.Address))
                    {
                        unicast = candidate;
                        break;
                    }
                }
                if (unicast == null)
                {
                    continue;
                }

                NetworkCard card = new NetworkCard();
                card.FriendlyName = nic.Name;
                card.MacAddress = NetworkUtil.FormatMac(nic.GetPhysicalAddress());
                card.IP4Address = unicast.Address.ToString();
                card.NetworkMask = NetworkUtil.MaskOf(unicast);
                foreach (GatewayIPAddressInformation gateway in properties.GatewayAddresses)
                {
                    if (gateway.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        card.NetworkGateway = gateway.Address.ToString();
                        break;
                    }
                }
                cards.Add(card);
            }
            return cards;
        }

        private static string MaskOf(UnicastIPAddressInformation unicast)
        {
            IPAddress mask = null;
            try
            {
                mask = unicast.IPv4Mask;
            }
            catch (NotImplementedException)
            {
            }
            if (mask != null && !mask.Equals(IPAddress.Any))
            {
                return mask.ToString();
            }

            int prefix = -1;
            try
            {
                prefix = unicast.PrefixLength;
            }
            catch (NotImplementedException)
            {
            }
            if (prefix < 0 || prefix > 32)
            {
                return mask == null ? "0.0.0.0" : mask.ToString();
            }
            uint bits = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
            return string.Format("{0}.{1}.{2}.{3}", (bits >> 24) & 0xFF, (bits >> 16) & 0xFF, (bits >> 8) & 0xFF, bits & 0xFF);
        }

        private static string FormatMac(PhysicalAddress address)
        {
            byte[] bytes = address == null ? new byte[0] : address.GetAddressBytes();
            string[] parts = new string[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                parts[i] = bytes[i].ToString("X2");
            }
            return string.Join(":", parts);
        }
    }
}
