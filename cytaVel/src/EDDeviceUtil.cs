/*
 * Probes and configures networked devices. The HTTP readers fetch description.xml, devinfo.xml,
 * lineinfo.xml and per-port pages and copy element text into content objects; when a MAC is given,
 * they first delete any ARP entry that maps the device's IP to another MAC. The port-search
 * methods call AddRoute beforehand. For private addresses outside every local subnet, AddRoute
 * adds a host route and keeps it only if a ping answers. Other methods ping, send raw CGI requests
 * over TCP, exchange MAC strings over UDP, and convert IPv4 and MAC values between text and
 * numbers. Update checks read app settings, download JSON and extract matching firmware from a
 * zip.
 */
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Configuration;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using cytaVel;
using Ionic.Zip;
using Newtonsoft.Json;
using xDeviceToolsLib;

namespace cytaVel
{
    /// <summary>
    /// The only instance state is the ARP mutex, so static members and methods that need ARP
    /// lookups often create a fresh instance on the spot instead of requiring one from the caller.
    /// </summary>
    public class EDDeviceUtil
    {
        /// <summary>
        /// Pairs an adapter's IPv4 address with its mask as dotted strings; AddRoute and
        /// AddRouteForPrivateRange fill one per usable card and then match the target against these
        /// pairs.
        /// </summary>
        private struct CardIPList
        {
            public string IP;
            public string Mask;
        }
        #region Const and Structures 

        /// <summary>
        /// Orders the two-call GetIpNetTable sequence in _GetArpTable, and is released on each of
        /// that method's return paths. Each instance owns its own mutex, so it orders only lookups
        /// made through the same object.
        /// </summary>
        Mutex _ArpTableMutex = new Mutex(false);
        /// <summary>
        /// Result of SendCgiToDeviceWithReturnCode; the values are assigned explicitly, so they
        /// stay stable if callers store or compare them as integers.
        /// </summary>
        public enum CgiReturnCode
        {
            Success = 0,        // Everything O.K.
            Failed = 1,         // Configuration was not NOT success
            Error = 2,          // Connection O.K. but failed to send command.
            Offline = 3,        // Connection failed.
            AccessDenied = 4,   // Password for the device has modified.
        }

        #endregion
        /// <summary>
        /// Nothing to set up; the mutex is created by its field initializer.
        /// </summary>
        public EDDeviceUtil()
        {
        }

        /// <summary>
        /// Returns true as soon as one port serves description.xml, and reports through PortNumber
        /// the port that answered. A port other than 80 or 9000 gets exactly one probe. Each probe
        /// may itself check ARP and ping, so the total time can exceed three timeouts.
        /// </summary>
        public bool CheckConfigPort(string IPAddress, string MacAddress, ref int PortNumber, int Timeout)
        {
            // Runs first because, for a private address outside every local subnet, the HTTP
            // probes below may have no path to the device until a host route exists; AddRoute
            // returns at once for public addresses and for local subnets.
            AddRoute(IPAddress);
            if (RetrieveDescriptionXmlContent(
                IPAddress, MacAddress, PortNumber, Timeout) != null)
                return true;

            // The fallback only applies when the caller started from one of the two known web
            // ports. Example: PortNumber 9000 fails and port 80 answers, so PortNumber becomes 80
            // and the result is true.
            if ((PortNumber == 80) || (PortNumber == 9000))
            {
                if (PortNumber != 80)
                    if (RetrieveDescriptionXmlContent(
                        IPAddress, MacAddress, 80, Timeout) != null)
                    {
                        PortNumber = 80;
                        return true;
                    }

                if (PortNumber != 9000)
                    if (RetrieveDescriptionXmlContent(
                          IPAddress, MacAddress, 9000, Timeout) != null)
                    {
                        PortNumber = 9000;
                        return true;
                    }
            }
            // Every probe failed; PortNumber keeps the value the caller passed in.
            return false;
        }

        /// <summary>
        /// Uses a two-second timeout per probe.
        /// </summary>
        public bool CheckDeviceOnline(string IPAddress, string MacAddress, int PortNumber)
        {
            return CheckDeviceOnline(IPAddress, MacAddress, PortNumber, 2000);
        }
        /// <summary>
        /// Chooses the probe by network position. For a public address, or one outside every local
        /// subnet, the result rests on HTTP requests only. Inside a local subnet a ping suffices.
        /// Unlike CheckConfigPort, no route is added here.
        /// </summary>
        public bool CheckDeviceOnline(string IPAddress, string MacAddress, int PortNumber, int Timeout)
        {
            TraceLogger.LogVerbose("IP:" + IPAddress + " MAC:" + MacAddress + " Port:" + PortNumber.ToString(), "CheckDeviceOnline");
            if (!IsSameNetworkSegment(IPAddress))
            {
                // 결국 Http Request로 결정하므로. 
                if (RetrieveDescriptionXmlContent(
                    IPAddress, MacAddress, PortNumber, Timeout) != null)
                    return true;

                // Falls back to 80 and then 9000 whatever the starting port, skipping a port equal
                // to PortNumber, so at most three requests of Timeout ms each are made.
                if (PortNumber != 80)
                    if (RetrieveDescriptionXmlContent(
                        IPAddress, MacAddress, 80, Timeout) != null)
                        return true;

                if (PortNumber != 9000)
                    if (RetrieveDescriptionXmlContent(
                          IPAddress, MacAddress, 9000, Timeout) != null)
                        return true;

                return false;
            }
            TraceLogger.LogVerbose("Going to ping to DUT..", "CheckDeviceOnline");
            // Five attempts of Timeout ms each, and the first reply ends the loop. With the
            // default 2000 ms, a silent device costs about ten seconds before false is returned.
            if (Ping(IPAddress, 5, Timeout))
            {
                TraceLogger.LogVerbose("Ping success", "CheckDeviceOnline");
            }
            else
            {
                TraceLogger.LogVerbose("Ping failed", "CheckDeviceOnline");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same port search as CheckConfigPort, but it returns the parsed description and always
        /// falls back to 80 and then 9000, whatever the starting port. An empty MAC is passed, so
        /// no ARP check precedes the requests. PortNumber changes only when a fallback port
        /// answers. Null means no port answered.
        /// </summary>
        public DescriptionXMLContent CheckConfigPortRetrieveDescriptionXmlContent(string IPAddress,
                                                                    string MacAddress,
                                                                    ref int PortNumber,
                                                                    int Timeout
        )
        {
            DescriptionXMLContent description = null;

            AddRoute(IPAddress);
            description = RetrieveDescriptionXmlContent(IPAddress, "", PortNumber, Timeout);
            if (description != null)
                return description;

            if (PortNumber != 80)
            {
                description = RetrieveDescriptionXmlContent(IPAddress, "", 80, Timeout);
                if (description != null)
                {
                    PortNumber = 80;
                    return description;
                }
            }

            if (PortNumber != 9000)
            {
                description = RetrieveDescriptionXmlContent(IPAddress, "", 9000, Timeout);
                if (description != null)
                {
                    PortNumber = 9000;
                    return description;
                }
            }

            // Reached only after every tried port gave null, so the value returned here is null.
            return description;

        }

        /// <summary>
        /// Uses a five-second request timeout.
        /// </summary>
        public DescriptionXMLContent RetrieveDescriptionXmlContent(string IPAddress, string MacAddress, int PortNumber)
        {
            return RetrieveDescriptionXmlContent(IPAddress, MacAddress, PortNumber, 5000);
        }
        /// <summary>
        /// Copies the text of known description.xml elements into a new DescriptionXMLContent.
        /// Elements that are absent leave that object's defaults. Any network, XML or
        /// number-parsing exception returns null, so one malformed numeric element discards the
        /// whole result.
        /// </summary>
        public DescriptionXMLContent RetrieveDescriptionXmlContent(string IPAddress, string MacAddress, int PortNumber, int RequestTimeout)
        {
            DescriptionXMLContent description = new DescriptionXMLContent();

            string sURL =
                "http://" + IPAddress + ":" + PortNumber.ToString() + "/description.xml";
            TraceLogger.LogInfo("Retrieving description.xml for " + IPAddress + " from " + sURL, "EDDeviceUtil", "RetrieveDescriptionXmlContent");
            // HttpWebRequest

            WebResponse webResponse = null;
            try
            {
                HttpWebRequest httpWebRequest = null;
                // When a MAC is supplied and ARP maps the IP to a different MAC, the entry is
                // deleted so the request re-resolves the address. CheckCorrectArpEntry may itself
                // ping the device when ARP has no entry, which adds time before the request.
                if (MacAddress != "" && MacAddress != "00:00:00:00:00:00")
                {
                    if (!CheckCorrectArpEntry(IPAddress, MacAddress))
                    {
                        RemoveIPAddressFromARP(IPAddress);
                    }
                }

                try
                {
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }
                catch (Exception)
                {
                    // If creating the request throws, the process-wide default proxy is cleared
                    // before the second attempt; that setting stays in effect for every later
                    // WebRequest and WebClient in the process.
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }

                if (httpWebRequest == null)
                {
                    TraceLogger.LogError("Error retriving description.xml for " + IPAddress + " from " + sURL + " (create webrequest error).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                    return null;
                }
                // The User-Agent header is set to the literal msie.
                httpWebRequest.UserAgent = "msie";
                // Timeout bounds the wait for GetResponse, and ReadWriteTimeout bounds each read
                // of the response stream; both use the caller's milliseconds.
                httpWebRequest.Timeout = RequestTimeout;
                httpWebRequest.ReadWriteTimeout = RequestTimeout;

                // Keep-alive lets the connection be pooled for later requests to the same host and
                // port.
                httpWebRequest.KeepAlive = true;

                // Retrieve the content.
                // Getting Response.
                // A request object cannot be sent twice. A failed GetResponse is therefore retried
                // on a newly built request with no proxy and the same timeouts. A second failure
                // falls through to the outer catch and the method returns null.
                try
                {
                    // An HTTP error status such as 404 throws WebException here rather than
                    // returning a response, which sends control into the retry below.
                    webResponse = httpWebRequest.GetResponse();
                }
                catch (Exception)
                {
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                    httpWebRequest.Proxy = null;
                    httpWebRequest.UserAgent = "msie";
                    httpWebRequest.Timeout = RequestTimeout;
                    httpWebRequest.ReadWriteTimeout = RequestTimeout;

                    httpWebRequest.KeepAlive = true;
                    webResponse = httpWebRequest.GetResponse();
                }


                // Reached only when GetResponse returned without throwing.
                if (webResponse == null)
                {
                    TraceLogger.LogWarning("Error retriving description.xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                    return null;
                }

                // Parsing is flat: the reader walks every node and remembers only the name of the
                // latest start element. Nesting is therefore ignored, and an element name at any
                // depth maps to the same field.
                XmlTextReader XReader = new XmlTextReader(webResponse.GetResponseStream());
                // With no resolver, the reader fetches no external DTD or entity while parsing the
                // device's document.
                XReader.XmlResolver = null;
                string strLastTag = "";
                while (XReader.Read())
                {
                    // Whitespace between tags arrives as whitespace nodes, not Text, so only real
                    // element content reaches the switch.
                    if (XReader.NodeType == XmlNodeType.Element)
                    {
                        strLastTag = XReader.Name;
                        continue;
                    }
                    if (XReader.NodeType == XmlNodeType.Text)
                    {
                        // Names are compared lower-cased, so friendlyName and FRIENDLYNAME both
                        // match. If an element name appears more than once, the last text wins.
                        switch (strLastTag.ToLower())
                        {
                            case "url":
                                string URL = XReader.Value;
                                if (URL.Contains(":80/") || URL.EndsWith(":80"))
                                    URL = URL.Replace(":80", "");
                                description.IconURL = URL;
                                break;
                            case "friendlyname":
                                description.DeviceName = XReader.Value;
                                break;
                            case "serialnumber":
                                // Builds a colon-separated MAC from the first twelve characters,
                                // upper-cased: 001a2b3c4d5e becomes 00:1A:2B:3C:4D:5E. Characters
                                // after the twelfth are ignored. Fewer than twelve throws
                                // IndexOutOfRangeException, which the outer catch turns into a
                                // null result.
                                char[] aChars = XReader.Value.ToUpper().ToCharArray();
                                description.MacAddress = string.Format("{0}{1}:{2}{3}:{4}{5}:{6}{7}:{8}{9}:{10}{11}",
                                                                      aChars[0], aChars[1], aChars[2], aChars[3],
                                                                      aChars[4], aChars[5], aChars[6], aChars[7],
                                                                      aChars[8], aChars[9], aChars[10], aChars[11]);
                                break;
                            case "manufacturer":
                                description.Manufacturer = XReader.Value;
                                break;
                            case "modelnumber":
                                description.ModelNumber = XReader.Value;
                                break;
                            case "modelname":
                                description.Model = XReader.Value;
                                break;
                            case "udn":
                                description.UniqueDeviceName = XReader.Value;
                                break;
                            case "presentationurl":
                                string urlDev = XReader.Value;
                                if (urlDev.Contains(":80/") || urlDev.EndsWith(":80"))
                                    urlDev = urlDev.Replace(":80", "/");
                                urlDev = urlDev.Replace("\t", "");
                                urlDev = urlDev.Replace("\r", "");
                                urlDev = urlDev.Replace("\n", "");
                                description.DeviceUrl = urlDev;
                                break;
                            // Both element names set FirmwareVersion; when a document has both,
                            // the one that appears later wins.
                            case "fwver":
                            case "software"://context dependancy
                                description.FirmwareVersion = XReader.Value;
                                break;
                            case "fwt":
                                description.FirmwareType = XReader.Value;
                                break;
                            case "x_hardwareid":
                                description.HardwareID = XReader.Value;
                                break;
                            case "noofports":
                                if (XReader.Value == "") continue;
                                // A non-numeric count throws in int.Parse, and the whole method
                                // then returns null.
                                description.NoOfPorts = int.Parse(XReader.Value);
                                break;
                            case "sip":
                                description.StaticIPAddress = XReader.Value;
                                break;
                            case "ipmask":
                                description.NetworkMask = XReader.Value;
                                break;
                            case "gateway":
                                description.GatewayAddress = XReader.Value;
                                break;
                            case "dhcp":
                                // Only the integer 1 means DHCP; 0 or any other integer gives
                                // false, and non-numeric text makes the method return null.
                                description.IsDHCP = (int.Parse(XReader.Value) == 1 ? true : false);
                                break;
                            case "noofiolines":
                                description.NoOfIOLines = int.Parse(XReader.Value);
                                break;
                            case "noofdigitalinputlines":
                                description.NoOfDigitalInputLines = int.Parse(XReader.Value);
                                break;
                            case "noofdigitaloutputlines":
                                description.NoOfDigitalOutputLines = int.Parse(XReader.Value);
                                break;
                            case "currentnetworkioprotocol":
                                description.CurrentNetworkIOProtocol = int.Parse(XReader.Value);
                                break;
                            case "currentnetworkioprotocoltcpport":
                                description.CurrentNetworkIOProtocolTcpPort = int.Parse(XReader.Value);
                                break;
                            case "upg":
                                description.UpgradeLink = XReader.Value;
                                break;
                        }
                    }
                }
                XReader.Close();
                webResponse.Close();
            }
            catch (Exception err)
            {
                // Every failure after the URL is built ends here and yields null. This includes
                // failure of both request attempts, malformed XML and a bad number in the
                // document.
                TraceLogger.LogWarning("Exception Throw while retriving description xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                TraceLogger.LogError(err, "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                return null;
            }
            finally
            {
                // Closing the response gives its connection back, also when reading failed.
                if (webResponse != null)
                    webResponse.Close();
            }
            TraceLogger.LogInfo("Retrieved description.xml for " + IPAddress + " from " + sURL + " successfully", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
            return description;


        }
        public DeviceInfoXMLContent RetrieveDeviceInfoXmlContent(string IPAddress, string MacAddress,
                                                   int PortNumber,
                                                   int RequestTimeout)
        {
            DeviceInfoXMLContent deviceInfo = new DeviceInfoXMLContent();
            string sURL =
                "http://" + IPAddress + ":" + PortNumber.ToString() + "/devinfo.xml";
            TraceLogger.LogInfo("Retrieving devinfo.xml for " + IPAddress + " from " + sURL, "EDDeviceUtil", "RetrieveDescriptionXmlContent");
            // HttpWebRequest

            WebResponse webResponse = null;
            try
            {
                HttpWebRequest httpWebRequest = null;
                // As for description.xml, a mismatching ARP entry is deleted before the request.
                if (MacAddress != "" && MacAddress != "00:00:00:00:00:00")
                {
                    if (!CheckCorrectArpEntry(IPAddress, MacAddress))
                    {
                        RemoveIPAddressFromARP(IPAddress);
                    }
                }

                try
                {
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }
                catch (Exception)
                {
                    // If creation fails, the process-wide default proxy is cleared and the request
                    // is created once more.
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }

                if (httpWebRequest == null)
                {
                    TraceLogger.LogError("Error retriving devinfo.xml for " + IPAddress + " from " + sURL + " (create webrequest error).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                    return null;
                }
                httpWebRequest.UserAgent = "msie";
                httpWebRequest.Timeout = RequestTimeout;
                httpWebRequest.ReadWriteTimeout = RequestTimeout;

                httpWebRequest.KeepAlive = true;

                // Retrieve the content.
                // Getting Response.
                try
                {
                    webResponse = httpWebRequest.GetResponse();
                }
                catch (Exception)
                {
                    // On failure, the request is rebuilt with Proxy set to null and the same
                    // timeouts, then sent once more. A second failure reaches the outer catch.
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                    httpWebRequest.Proxy = null;
                    httpWebRequest.UserAgent = "msie";
                    httpWebRequest.Timeout = RequestTimeout;
                    httpWebRequest.ReadWriteTimeout = RequestTimeout;

                    httpWebRequest.KeepAlive = true;
                    webResponse = httpWebRequest.GetResponse();
                }


                if (webResponse == null)
                {
                    TraceLogger.LogWarning("Error retriving devinfo.xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                    return null;
                }

                // Same flat reader as for description.xml: the latest start element name decides
                // which field receives each text node.
                XmlTextReader XReader = new XmlTextReader(webResponse.GetResponseStream());
                XReader.XmlResolver = null;
                string strLastTag = "";
                while (XReader.Read())
                {
                    if (XReader.NodeType == XmlNodeType.Element)
                    {
                        strLastTag = XReader.Name;
                        continue;
                    }
                    if (XReader.NodeType == XmlNodeType.Text)
                    {
                        // Lower-cased comparison, so element names match in any letter case.
                        switch (strLastTag.ToLower())
                        {
                            case "model":

                                deviceInfo.DeviceModel = XReader.Value;
                                break;
                            case "variant":
                                deviceInfo.DeviceModelVariant = XReader.Value;
                                break;

                            case "fwver":
                                deviceInfo.FirmwareVersion = XReader.Value;
                                break;
                            case "fwt":
                                deviceInfo.FirmwareType = XReader.Value;
                                break;
                            case "fwdate":
                                deviceInfo.FirmwareDate = XReader.Value;
                                break;

                            // Stored exactly as the device wrote it; unlike the description page,
                            // no colon formatting or upper-casing is applied.
                            case "macaddr":
                                deviceInfo.MacAddress = XReader.Value;
                                break;

                            case "uptime":
                                deviceInfo.UpTime = XReader.Value;
                                break;

                            case "va":
                                deviceInfo.VA = XReader.Value;
                                break;

                            case "vb":
                                deviceInfo.VB = XReader.Value;
                                break;

                            case "v5":
                                deviceInfo.V5 = XReader.Value;
                                break;

                            case "v3v3":
                                deviceInfo.V3V3 = XReader.Value;
                                break;

                            case "tc":
                                deviceInfo.Tc = XReader.Value;
                                break;

                            case "devname":
                                deviceInfo.DeviceName = XReader.Value;
                                break;

                            case "ip":
                                deviceInfo.CurrentIPAddress = XReader.Value;
                                break;

                            case "dhcp":
                                // Exact, case-sensitive match: only the text DHCP gives true, and
                                // any other text, such as dhcp, gives false.
                                deviceInfo.IsDHCP = (XReader.Value == "DHCP" ? true : false);
                                break;

                            case "subnet":
                                deviceInfo.Subnet = XReader.Value;
                                break;

                            case "gateway":
                                deviceInfo.GatewayAddress = XReader.Value;
                                break;

                            case "dns":
                                deviceInfo.DNS = XReader.Value;
                                break;
                            case "webport":
                                // This and the other int.Parse fields throw on empty or
                                // non-numeric text, which discards the whole result.
                                deviceInfo.WebServerPort = int.Parse(XReader.Value);
                                break;
                            case "chkconn":
                                // Any non-zero integer means enabled and 0 means disabled, unlike
                                // the description page's dhcp, which requires exactly 1.
                                deviceInfo.CheckConnectivity = (int.Parse(XReader.Value) == 0 ? false : true);
                                break;
                            case "curpro":
                                deviceInfo.CurrentProtocolString = XReader.Value;
                                break;
                            case "nodo":
                                deviceInfo.NoOfDigitalOutputLines = int.Parse(XReader.Value);
                                break;
                            case "nodi":
                                deviceInfo.NoOfDigitalInputLines = int.Parse(XReader.Value);
                                break;
                            case "nocon":
                                deviceInfo.NoOfCurrentConnections = int.Parse(XReader.Value);
                                break;
                            case "conns":
                                deviceInfo.ListOfCurrentConnections = XReader.Value;
                                break;
                            case "dadd":
                                deviceInfo.DconAddress = int.Parse(XReader.Value);
                                break;

                            case "dtcpport":
                                deviceInfo.DconTcpPort = int.Parse(XReader.Value);
                                break;
                            case "dmaxc":
                                deviceInfo.DconMaxConn = int.Parse(XReader.Value);
                                break;
                            case "dmaxcd":
                                deviceInfo.DconMaxConnPerDev = int.Parse(XReader.Value);
                                break;
                            case "didle":
                                deviceInfo.DconIdleTimeout = int.Parse(XReader.Value);
                                break;
                            case "dcu":
                                deviceInfo.DconCounterUpdateDirection = int.Parse(XReader.Value);
                                break;
                            case "dcs":
                                deviceInfo.DconChecksum = int.Parse(XReader.Value);
                                break;
                            case "dia":
                                deviceInfo.DconInputActiveState = int.Parse(XReader.Value);
                                break;
                            case "doa":
                                deviceInfo.DconOutputActiveState = int.Parse(XReader.Value);
                                break;
                            case "dbaud":
                                deviceInfo.DconGatewayBaudRate = int.Parse(XReader.Value);
                                break;
                            case "dcmdto":
                                deviceInfo.DconGatewayTimeout = int.Parse(XReader.Value);
                                break;
                            case "iopv":
                                deviceInfo.IOLinesPowerOnValues = XReader.Value;
                                break;
                            case "iosv":
                                deviceInfo.IOLinesSafeValues = XReader.Value;
                                break;
                            case "ioev":
                                deviceInfo.IOLinesEStopValues = XReader.Value;
                                break;
                            case "ioel":
                                deviceInfo.IOLinesEStopLine = int.Parse(XReader.Value);
                                break;
                            case "ioed":
                                deviceInfo.IOLinesEStopLineEdgeDirection = int.Parse(XReader.Value);
                                break;
                            // Credential and allow-list elements are copied verbatim into the
                            // Security properties; no decoding or validation happens here.
                            case "adminun":
                                deviceInfo.SecurityAdminUserName = (XReader.Value);
                                break;
                            case "adminpass":
                                deviceInfo.SecurityAdminPassword = (XReader.Value);
                                break;
                            case "enableadmac":
                                deviceInfo.SecurityAdminMacEnabled = int.Parse(XReader.Value);
                                break;
                            case "adminmac1":
                                deviceInfo.SecurityAdminMac1 = (XReader.Value);
                                break;
                            case "adminmac2":
                                deviceInfo.SecurityAdminMac2 = (XReader.Value);
                                break;
                            case "adminmac3":
                                deviceInfo.SecurityAdminMac3 = (XReader.Value);
                                break;
                            case "adminmac4":
                                deviceInfo.SecurityAdminMac4 = (XReader.Value);
                                break;
                            case "adminmac5":
                                deviceInfo.SecurityAdminMac5 = (XReader.Value);
                                break;
                            case "adminmac6":
                                deviceInfo.SecurityAdminMac6 = (XReader.Value);
                                break;
                            case "username":
                                deviceInfo.SecurityUserName = (XReader.Value);
                                break;
                            case "password":
                                deviceInfo.SecurityPassword = (XReader.Value);
                                break;
                            // Stored as integers rather than booleans, so callers see the exact
                            // number the device reported.
                            case "enablemlist":
                                deviceInfo.SecurityMacListEnabled = int.Parse(XReader.Value);
                                break;
                            case "challenge":
                                deviceInfo.SecurityChallenge = int.Parse(XReader.Value);
                                break;
                            case "reset":
                                deviceInfo.SecurityReset = int.Parse(XReader.Value);
                                break;
                            // Elements mac0 to mac31 map one-to-one to SecurityMac0 to
                            // SecurityMac31; a higher-numbered element matches no case and is read
                            // past.
                            case "mac0":
                                deviceInfo.SecurityMac0 = (XReader.Value);
                                break;
                            case "mac1":
                                deviceInfo.SecurityMac1 = (XReader.Value);
                                break;
                            case "mac2":
                                deviceInfo.SecurityMac2 = (XReader.Value);
                                break;
                            case "mac3":
                                deviceInfo.SecurityMac3 = (XReader.Value);
                                break;
                            case "mac4":
                                deviceInfo.SecurityMac4 = (XReader.Value);
                                break;
                            case "mac5":
                                deviceInfo.SecurityMac5 = (XReader.Value);
                                break;
                            case "mac6":
                                deviceInfo.SecurityMac6 = (XReader.Value);
                                break;
                            case "mac7":
                                deviceInfo.SecurityMac7 = (XReader.Value);
                                break;
                            case "mac8":
                                deviceInfo.SecurityMac8 = (XReader.Value);
                                break;
                            case "mac9":
                                deviceInfo.SecurityMac9 = (XReader.Value);
                                break;
                            case "mac10":
                                deviceInfo.SecurityMac10 = (XReader.Value);
                                break;
                            case "mac11":
                                deviceInfo.SecurityMac11 = (XReader.Value);
                                break;
                            case "mac12":
                                deviceInfo.SecurityMac12 = (XReader.Value);
                                break;
                            case "mac13":
                                deviceInfo.SecurityMac13 = (XReader.Value);
                                break;
                            case "mac14":
                                deviceInfo.SecurityMac14 = (XReader.Value);
                                break;
                            case "mac15":
                                deviceInfo.SecurityMac15 = (XReader.Value);
                                break;
                            case "mac16":
                                deviceInfo.SecurityMac16 = (XReader.Value);
                                break;
                            case "mac17":
                                deviceInfo.SecurityMac17 = (XReader.Value);
                                break;
                            case "mac18":
                                deviceInfo.SecurityMac18 = (XReader.Value);
                                break;
                            case "mac19":
                                deviceInfo.SecurityMac19 = (XReader.Value);
                                break;
                            case "mac20":
                                deviceInfo.SecurityMac20 = (XReader.Value);
                                break;
                            case "mac21":
                                deviceInfo.SecurityMac21 = (XReader.Value);
                                break;
                            case "mac22":
                                deviceInfo.SecurityMac22 = (XReader.Value);
                                break;
                            case "mac23":
                                deviceInfo.SecurityMac23 = (XReader.Value);
                                break;
                            case "mac24":
                                deviceInfo.SecurityMac24 = (XReader.Value);
                                break;
                            case "mac25":
                                deviceInfo.SecurityMac25 = (XReader.Value);
                                break;
                            case "mac26":
                                deviceInfo.SecurityMac26 = (XReader.Value);
                                break;
                            case "mac27":
                                deviceInfo.SecurityMac27 = (XReader.Value);
                                break;
                            case "mac28":
                                deviceInfo.SecurityMac28 = (XReader.Value);
                                break;
                            case "mac29":
                                deviceInfo.SecurityMac29 = (XReader.Value);
                                break;
                            case "mac30":
                                deviceInfo.SecurityMac30 = (XReader.Value);
                                break;
                            case "mac31":
                                deviceInfo.SecurityMac31 = (XReader.Value);
                                break;
                        }
                    }
                }
                XReader.Close();
                webResponse.Close();
            }
            catch (Exception err)
            {
                // Any failure, from connecting to parsing, yields null.
                TraceLogger.LogWarning("Exception Throw while retriving description xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                TraceLogger.LogError(err, "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                return null;
            }
            finally
            {
                // Closing the response gives its connection back, also when reading failed.
                if (webResponse != null)
                    webResponse.Close();
            }
            TraceLogger.LogInfo("Retrieved description.xml for " + IPAddress + " from " + sURL + " successfully", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
            return deviceInfo;
        }

        public LineInfoXMLContent RetrieveLineInfoXmlContent(string IPAddress, string MacAddress,
                                                   int PortNumber,
                                                   int RequestTimeout)
        {
            LineInfoXMLContent lineInfo = new LineInfoXMLContent();
            string sURL =
                "http://" + IPAddress + ":" + PortNumber.ToString() + "/lineinfo.xml";
            TraceLogger.LogInfo("Retrieving devinfo.xml for " + IPAddress + " from " + sURL, "EDDeviceUtil", "RetrieveDescriptionXmlContent");
            // HttpWebRequest

            WebResponse webResponse = null;
            try
            {
                HttpWebRequest httpWebRequest = null;
                // A mismatching ARP entry is deleted before the request, as in the other readers.
                if (MacAddress != "" && MacAddress != "00:00:00:00:00:00")
                {
                    if (!CheckCorrectArpEntry(IPAddress, MacAddress))
                    {
                        RemoveIPAddressFromARP(IPAddress);
                    }
                }

                try
                {
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }
                catch (Exception)
                {
                    // Same proxy-clearing second attempt at creating the request.
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }

                if (httpWebRequest == null)
                {
                    TraceLogger.LogError("Error retriving devinfo.xml for " + IPAddress + " from " + sURL + " (create webrequest error).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                    return null;
                }
                httpWebRequest.UserAgent = "msie";
                httpWebRequest.Timeout = RequestTimeout;
                httpWebRequest.ReadWriteTimeout = RequestTimeout;

                httpWebRequest.KeepAlive = true;

                // Retrieve the content.
                // Getting Response.
                try
                {
                    webResponse = httpWebRequest.GetResponse();
                }
                catch (Exception)
                {
                    // Same single retry with a rebuilt request and no proxy.
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                    httpWebRequest.Proxy = null;
                    httpWebRequest.UserAgent = "msie";
                    httpWebRequest.Timeout = RequestTimeout;
                    httpWebRequest.ReadWriteTimeout = RequestTimeout;

                    httpWebRequest.KeepAlive = true;
                    webResponse = httpWebRequest.GetResponse();
                }


                if (webResponse == null)
                {
                    TraceLogger.LogWarning("Error retriving devinfo.xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                    return null;
                }

                XmlTextReader XReader = new XmlTextReader(webResponse.GetResponseStream());
                XReader.XmlResolver = null;
                string strLastTag = "";
                // Flat parse: only the elements named in the switch are kept, and everything else
                // is read past.
                while (XReader.Read())
                {
                    if (XReader.NodeType == XmlNodeType.Element)
                    {
                        strLastTag = XReader.Name;
                        continue;
                    }
                    if (XReader.NodeType == XmlNodeType.Text)
                    {
                        switch (strLastTag.ToLower())
                        {
                            case "va":
                                lineInfo.VA = XReader.Value;
                                break;
                            case "vb":
                                lineInfo.VB = XReader.Value;
                                break;
                            case "v5":
                                lineInfo.V5 = XReader.Value;
                                break;
                            case "v3v3":
                                lineInfo.V3V3 = XReader.Value;
                                break;
                            case "tc":
                                lineInfo.Tc = XReader.Value;
                                break;
                            case "nocon":
                                // This is the only numeric field on the page; a malformed value
                                // makes the method return null.
                                lineInfo.NoOfCurrentConnections = int.Parse(XReader.Value);
                                break;
                            case "conns":
                                lineInfo.ListOfCurrentConnections = XReader.Value;
                                break;
                        }
                    }
                }
                XReader.Close();
                webResponse.Close();
            }
            catch (Exception err)
            {
                TraceLogger.LogWarning("Exception Throw while retriving description xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                TraceLogger.LogError(err, "EDDeviceUtil", "RetrieveDescriptionXmlContent");
                return null;
            }
            finally
            {
                // Closing the response gives its connection back, also when reading failed.
                if (webResponse != null)
                    webResponse.Close();
            }
            TraceLogger.LogInfo("Retrieved description.xml for " + IPAddress + " from " + sURL + " successfully", "EDDeviceUtil", "RetrieveDescriptionXmlContent");
            return lineInfo;
        }

        /// <summary>
        /// Uses a three-second request timeout.
        /// </summary>
        public PortXMLContent RetrievePortXmlContent(string IPAddress, string MacAddress,
                                                    int ConfigPortNumber,
                                                    int SerialPortIndex)
        {
            return RetrievePortXmlContent(IPAddress, MacAddress, ConfigPortNumber, SerialPortIndex, 3000);
        }
        /// <summary>
        /// Reads the settings page of one serial port into a PortXMLContent. Unlike the other
        /// readers, each value is parsed in its own try, so a malformed value is logged and only
        /// that field keeps its default. The result is null on a connection or XML failure, or when
        /// the page reports a different port index.
        /// </summary>
        public PortXMLContent RetrievePortXmlContent(string IPAddress,
                                                     string MacAddress,
                                                    int ConfigPortNumber,
                                                    int SerialPortIndex,
                                                    int RequestTimeout)
        {
            PortXMLContent PortContent = new PortXMLContent();
            string sURL =
                "http://" + IPAddress + ":" + ConfigPortNumber.ToString() + "/p" + (SerialPortIndex + 1).ToString();
            TraceLogger.LogInfo("Retrieving port for " + IPAddress + " from " + sURL, "EDDeviceUtil", "RetrievePortXmlContent");
            WebResponse webResponse = null;
            try
            {
                HttpWebRequest httpWebRequest = null;
                if (MacAddress != "" && MacAddress != "00:00:00:00:00:00")
                {
                    if (!CheckCorrectArpEntry(IPAddress, MacAddress))
                    {
                        RemoveIPAddressFromARP(IPAddress);
                    }
                }

                try
                {
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }
                catch (Exception)
                {
                    // Same proxy-clearing second attempt at creating the request.
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                }

                if (httpWebRequest == null)
                {
                    TraceLogger.LogError("Error retriving port xml for " + IPAddress + " from " + sURL + " (error create webrequest).", "EDDeviceUtil", "RetrievePortXmlContent");
                    return null;
                }
                httpWebRequest.UserAgent = "msie";
                httpWebRequest.Timeout = RequestTimeout;
                httpWebRequest.ReadWriteTimeout = RequestTimeout;

                httpWebRequest.KeepAlive = true;

                // Retrieve the content.
                // Getting Response.
                try
                {
                    webResponse = httpWebRequest.GetResponse();
                }
                catch (Exception)
                {
                    // Same single retry with a rebuilt request and no proxy.
                    WebRequest.DefaultWebProxy = null;
                    httpWebRequest = (HttpWebRequest)WebRequest.Create(sURL);
                    httpWebRequest.Proxy = null;
                    httpWebRequest.UserAgent = "msie";
                    httpWebRequest.Timeout = RequestTimeout;
                    httpWebRequest.ReadWriteTimeout = RequestTimeout;

                    httpWebRequest.KeepAlive = true;
                    webResponse = httpWebRequest.GetResponse();
                }


                if (webResponse == null)
                {
                    TraceLogger.LogWarning("Error retriving port xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrievePortXmlContent");
                    return null;
                }

                XmlTextReader XReader = new XmlTextReader(webResponse.GetResponseStream());
                XReader.XmlResolver = null;
                string strLastTag = "";
                while (XReader.Read())
                {
                    if (XReader.NodeType == XmlNodeType.Element)
                    {
                        strLastTag = XReader.Name;
                        continue;
                    }
                    if (XReader.NodeType == XmlNodeType.Text)
                    {
                        // Per-value try: a FormatException or OverflowException from one element
                        // is logged by the catch below, and the loop goes on with the next node.
                        try
                        {
                            switch (strLastTag.ToLower())
                            {
                                case "portindex":
                                    // The page has to report the same zero-based index the caller
                                    // asked for, so /p1 must carry portindex 0. Any other number
                                    // returns null, and the finally block still closes the
                                    // response.
                                    if (SerialPortIndex != int.Parse(XReader.Value)) return null;
                                    PortContent.PortIndex = int.Parse(XReader.Value);
                                    break;

                                case "porttype":
                                    // Both porttype and portmode are cast to SerialPortType. Enum
                                    // casts accept any integer, so values outside the defined
                                    // members pass through unchanged.
                                    PortContent.PortType = (SerialPortType)int.Parse(XReader.Value);
                                    break;

                                case "portmode":
                                    PortContent.PortMode = (SerialPortType)int.Parse(XReader.Value);
                                    break;

                                case "override":
                                    // Zero gives false and any other integer gives true; the
                                    // line-support flags below instead require exactly 1.
                                    PortContent.Override = (int.Parse(XReader.Value) == 0 ? false : true);
                                    break;

                                case "baud":
                                    PortContent.BaudRate = int.Parse(XReader.Value);
                                    break;

                                case "datasize":
                                    PortContent.DataBits = int.Parse(XReader.Value);
                                    break;

                                case "parity":
                                    PortContent.Parity = (ParityType)int.Parse(XReader.Value);
                                    break;

                                case "stopbits":
                                    PortContent.StopBits = (StopBitsType)int.Parse(XReader.Value);
                                    break;

                                case "flowcontrol":
                                    PortContent.FlowControl = (FlowControlType)int.Parse(XReader.Value);
                                    break;

                                case "duplex":
                                    PortContent.DuplexMode = (DuplexModeType)int.Parse(XReader.Value);
                                    break;

                                case "state":
                                    PortContent.PortState = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "networkprotocol":
                                    PortContent.NetworkProtocol = (NetworkProtocolType)int.Parse(XReader.Value);
                                    break;

                                case "portno":
                                    // The uint fields reject negative text with OverflowException,
                                    // which the per-value catch logs before the field is skipped.
                                    PortContent.NetworkPortNumber = uint.Parse(XReader.Value);
                                    break;

                                case "timeout":
                                    PortContent.ConnectionIdleTimeout = uint.Parse(XReader.Value);
                                    break;

                                case "maxbaud":
                                    PortContent.MaximumBaudRate = uint.Parse(XReader.Value);
                                    break;

                                case "minbaud":
                                    PortContent.MinimumBaudRate = uint.Parse(XReader.Value);
                                    break;

                                case "dhcp":
                                    // Any non-zero value marks DHCP as used.
                                    PortContent.DhcpWasUsed = (uint.Parse(XReader.Value) == 0 ? false : true);
                                    break;

                                case "ctsline":
                                    PortContent.CtsLineSupported = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "rtsline":
                                    PortContent.RtsLineSupported = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "dtrline":
                                    PortContent.DtrLineSupported = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "dsrline":
                                    PortContent.DsrLineSupported = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "riline":
                                    PortContent.RiLineSupported = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "dcdline":
                                    PortContent.DcdLineSupported = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "supportedflowcontrol":
                                    PortContent.SupportedFlowControl = uint.Parse(XReader.Value);
                                    break;

                                case "halfduplexsupported":
                                    PortContent.HalfDuplexSupported = (int.Parse(XReader.Value) == 1 ? true : false);
                                    break;

                                case "txinterval":
                                    PortContent.TxInterval = uint.Parse(XReader.Value);
                                    break;

                                case "connectedtoip":
                                    PortContent.ConnectedIP = XReader.Value;
                                    break;

                                case "connectedtoport":
                                    PortContent.ConnectedPort = uint.Parse(XReader.Value);
                                    break;

                                case "rip":
                                    PortContent.TunnelDeviceIP = XReader.Value;
                                    break;

                                case "rport":
                                    PortContent.TunnelDevicePort = uint.Parse(XReader.Value);
                                    break;

                                case "tunnelmode":
                                    // Parsed as uint and cast to the enum with no range check.
                                    PortContent.TunnelMode = (TunnellingMode)uint.Parse(XReader.Value);
                                    break;
                            }
                        }
                        catch (Exception innerXmlException)
                        {
                            // We are only logging this. maybe something wrong in the content...
                            TraceLogger.LogWarning("Exception Throw while retriving port xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrievePortXmlContent");
                            TraceLogger.LogWarning(innerXmlException.Message, "EDDeviceUtil", "RetrievePortXmlContent");
                        }
                    }
                }
                XReader.Close();
                webResponse.Close();
            }
            catch (Exception err)
            {
                TraceLogger.LogWarning("Exception Throw while retriving port xml for " + IPAddress + " from " + sURL + " (No response).", "EDDeviceUtil", "RetrievePortXmlContent");
                TraceLogger.LogError(err, "EDDeviceUtil", "RetrievePortXmlContent");
                // Only failures outside the per-value try end up here, such as connection errors
                // or malformed XML, and they return null.
                return null;
            }
            finally
            {
                // Closing the response gives its connection back, also when reading failed.
                if (webResponse != null)
                    webResponse.Close();
            }
            // Fields whose elements were absent or malformed keep the defaults of the new
            // PortXMLContent.
            return PortContent;
        }

        #region "Utility functions"
        public static string ConvertIPAddressToString(IPAddress IP)
        {
            return IP.ToString();
        }

        public static long ConvertIPAddressToLong(IPAddress IP)
        {
            return EDDeviceUtil.ConvertIPAddressStringToLong(IP.ToString());
        }
        public static IPAddress ConvertIPAdressStringToIPAddress(string IPAddressString)
        {
            return new IPAddress(EDDeviceUtil.ConvertIPAddressStringToLongForWin32API(IPAddressString));
        }

        public static long ConvertIPAddressStringToLong(string IPAddressString)
        {
            string[] strBits = IPAddressString.Split('.');
            return
                ((long)(uint.Parse(strBits[0]) & 0xFF) << 24) |
                ((long)(uint.Parse(strBits[1]) & 0xFF) << 16) |
                ((long)(uint.Parse(strBits[2]) & 0xFF) << 8) |
                ((long)(uint.Parse(strBits[3]) & 0xFF) << 0);
        }
        public static long ConvertIPAddressStringToLongForWin32API(string IPAddressString)
        {
            string[] strBits = IPAddressString.Split('.');
            return
                ((long)(uint.Parse(strBits[3]) & 0xFF) << 24) |
                ((long)(uint.Parse(strBits[2]) & 0xFF) << 16) |
                ((long)(uint.Parse(strBits[1]) & 0xFF) << 8) |
                ((long)(uint.Parse(strBits[0]) & 0xFF) << 0);
        }
        /// <summary>
        /// Produces the same value as ConvertIPAddressStringToLong, with the first octet in the
        /// highest byte.
        /// </summary>
        public static long ConvertIPAddressStringToLongForDriver(string IPAddressString)
        {
            string[] strBits = IPAddressString.Split('.');
            return
                ((long)(uint.Parse(strBits[0]) & 0xFF) << 24) |
                ((long)(uint.Parse(strBits[1]) & 0xFF) << 16) |
                ((long)(uint.Parse(strBits[2]) & 0xFF) << 8) |
                ((long)(uint.Parse(strBits[3]) & 0xFF));
        }
        #endregion

        /// <summary>
        /// Inverse of ConvertIPAddressStringToLong: 0xC0A8010A gives 192.168.1.10. Bits above the
        /// low 32 are dropped by the masks.
        /// </summary>
        public static string ConvertLongToIPAddressString(long IP)
        {
            return string.Format("{0}.{1}.{2}.{3}", (int)((ulong)(IP >> 24) & 0xFF),
                                                 (int)((ulong)(IP >> 16) & 0xFF),
                                                 (int)((ulong)(IP >> 8) & 0xFF),
                                                 (int)((ulong)(IP & 0xFF)));
        }
        /// <summary>
        /// Expects the first octet in the lowest byte, as produced by
        /// ConvertIPAddressStringToLongForWin32API: 0x0A01A8C0 gives 192.168.1.10.
        /// </summary>
        public static IPAddress ConvertLongToIPAddress(long IP)
        {
            return new IPAddress(IP);
        }

        /// <summary>
        /// Four attempts of one second each.
        /// </summary>
        public bool Ping(string IPAddress)
        {
            return Ping(IPAddress, 4, 1000);
        }
        /// <summary>
        /// Sends ICMP echoes until one succeeds or MaxRetry attempts are used up. MaxRetry 0
        /// returns false without sending. A negative value still sends once, because the loop tests
        /// its condition after the first attempt. An unparsable address throws on every attempt, is
        /// logged each time, and ends in false.
        /// </summary>
        public bool Ping(string IPAddress, int MaxRetry, int TimeOut)
        {
            int iRetry = 0;
            bool bRetVal = false;

            if (MaxRetry == 0)
                return false;
            do
            {
                try
                {
                    Ping objPingSender = new Ping();
                    IPAddress objIPAddressToPing = System.Net.IPAddress.Parse(IPAddress);

                    PingReply objPingResults = objPingSender.Send(objIPAddressToPing, TimeOut);
                    // Only Success counts; a timeout or unreachable status leaves the flag false,
                    // so the loop tries again.
                    if (objPingResults.Status == IPStatus.Success)
                        bRetVal = true;
                    objPingSender.Dispose();
                }
                catch (System.Exception ex)
                {
                    TraceLogger.LogWarning(ex.Message, "EDDeviceUtil", "Ping");
                }
                finally
                {
                    // Counting in finally makes failed and throwing attempts both use up a retry.
                    iRetry++;
                }
            }
            while (iRetry < MaxRetry && bRetVal == false);

            return bRetVal;
        }
        /// <summary>
        /// Four attempts of one second each, with the ARP comparison after each reply.
        /// </summary>
        public bool Ping(string IPAddressString, string MacAddress)
        {
            return Ping(IPAddressString, MacAddress, 4, 1000);
        }
        /// <summary>
        /// Counts a ping as success only if ARP then agrees with MacAddress (case-insensitive) or
        /// has no entry for the address. A different MAC causes the ARP entry to be deleted and
        /// the next attempt to re-resolve.
        /// Returns false if all attempts fail or mismatch.
        /// </summary>
        public bool Ping(string IPAddressString, string MacAddress, int MaxRetry, int TimeOut)
        {
            int iRetry = 0;
            bool bRetVal = false;

            if (MaxRetry == 0)
                return false;
            do
            {
                try
                {
                    Ping objPingSender = new Ping();
                    IPAddress objIPAddressToPing = System.Net.IPAddress.Parse(IPAddressString);

                    PingReply objPingResults = objPingSender.Send(objIPAddressToPing, TimeOut);
                    if (objPingResults.Status == IPStatus.Success)
                    {
                        // The echo reply means the system has just resolved the address, so the
                        // ARP lookup that follows normally finds an entry to compare.
                        EDDeviceUtil cytavel = new EDDeviceUtil();
                        string ArpedMAC = cytavel.GetMACAddressFromARP(IPAddressString);
                        if (string.IsNullOrEmpty(ArpedMAC))
                        {
                            bRetVal = true;
                        }
                        else
                        {
                            if (MacAddress.ToLower() == ArpedMAC.ToLower())
                                bRetVal = true;
                            else
                                RemoveIPAddressFromARP(IPAddressString);
                        }
                    }
                    objPingSender.Dispose();
                }
                catch (System.Exception ex)
                {
                    TraceLogger.LogWarning(ex.Message, "EDDeviceUtil", "Ping");
                }
                finally
                {
                    iRetry++;
                }
            }
            while (iRetry < MaxRetry && bRetVal == false);

            return bRetVal;
        }
        /// <summary>
        /// Tells whether the system's ARP mapping for IPAddress agrees with MAC, ignoring case. The
        /// HTTP readers call it before each request and delete the ARP entry when it returns false.
        /// Being static, it creates its own instance for the lookups.
        /// </summary>
        public static bool CheckCorrectArpEntry(string IPAddress, string MAC)
        {
            bool bStatus = false;
            EDDeviceUtil cytavel = new EDDeviceUtil();
            string ArpedMAC = cytavel.GetMACAddressFromARP(IPAddress);
            TraceLogger.LogVerbose("IP:" + IPAddress + ", MAC to check:" + MAC + ", MAC in ARP:" + ArpedMAC, "EDDeviceUtil", "CheckCorrectArpEntry");
            // With no entry, one ping series of up to four one-second attempts is sent so the
            // system resolves the address, then the table is read again. If it is still empty, the
            // result is false.
            if (string.IsNullOrEmpty(ArpedMAC))
            {
                //Ping Check For Updating ARP Table in case Device is in the same network
                cytavel.Ping(IPAddress, 4, 1000);

                // Re Check
                ArpedMAC = cytavel.GetMACAddressFromARP(IPAddress);
                TraceLogger.LogVerbose("IP:" + IPAddress + ", MAC to check:" + MAC + ", MAC in ARP:" + ArpedMAC, "EDDeviceUtil", "CheckCorrectArpEntry");
                if (string.IsNullOrEmpty(ArpedMAC))
                {
                    return false;
                }
                bStatus = true;
            }

            if (MAC.ToLower() == ArpedMAC.ToLower())
                bStatus = true;

            // For a target outside the local subnets, an entry that carries the MAC of a local
            // card's gateway is also accepted.
            if (!bStatus && !IsSameNetworkSegment(IPAddress) && ArpedMAC != null)
            {
                if (IsThisGatewayMacAddress(ArpedMAC))
                    bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// True only for a non-empty string that IPAddress.TryParse accepts; it checks each
        /// argument before the argument goes onto an arp or route command line.
        /// </summary>
        private static bool IsValidIPAddressArgument(string Address)
        {
            System.Net.IPAddress parsedAddress;
            return !string.IsNullOrEmpty(Address) && System.Net.IPAddress.TryParse(Address, out parsedAddress);
        }

        /// <summary>
        /// Starts arp.exe -d for the address in a hidden window and returns without waiting, so the
        /// entry may still exist when the caller's next packet goes out. Invalid input and start
        /// failures are only logged.
        /// </summary>
        public static void RemoveIPAddressFromARP(string IPAddress)
        {
            try
            {
                if (!IsValidIPAddressArgument(IPAddress))
                {
                    TraceLogger.LogWarning("Invalid IP address for ARP removal: " + IPAddress, "EDDeviceUtil", "Ping");
                    return;
                }
                ProcessStartInfo objPsi = new ProcessStartInfo();
                objPsi.UseShellExecute = true;
                objPsi.WindowStyle = ProcessWindowStyle.Hidden;
                objPsi.FileName = "arp.exe";
                objPsi.Arguments = "-d " + IPAddress;
                Process.Start(objPsi);

            }
            catch (System.Exception ex)
            {
                TraceLogger.LogWarning(ex.Message, "EDDeviceUtil", "Ping");
            }
        }
        /// <summary>
        /// Returns the MAC as six upper-case hex pairs joined by colons, for example
        /// 00:1A:2B:3C:4D:5E, or an empty string when nothing is found. The cached ARP table is
        /// read first. SendARP, which resolves the address on the network and blocks until it gets
        /// an answer or fails, is called only when the table has no entry.
        /// </summary>
        public string GetMACAddressFromARP(string IPAddress)
        {
            string Mac = _GetArpTable(IPAddress);
            if (string.IsNullOrEmpty(Mac))
            {
                byte[] Mac_addr = new byte[6];
                // hLen goes in as the buffer size and comes back as the number of bytes actually
                // written, which sets how many pairs are joined below.
                uint hLen = (uint)Mac_addr.Length;

                // A non-zero result from SendARP means no answer, reported as an empty string.
                if (xDeviceToolsLib.Win32API.SendARP((int)EDDeviceUtil.ConvertIPAddressStringToLongForWin32API(IPAddress),
                                                0, Mac_addr, ref hLen) != 0)
                    return "";
                string[] addressArray = new string[(int)hLen];
                for (int i = 0; i < hLen; i++)
                    addressArray[i] = Mac_addr[i].ToString("X2");
                Mac = string.Join(":", addressArray);
            }

            TraceLogger.LogVerbose(IPAddress + " MAC is " + Mac, "edDeviceUtil", "GetMACAddressFromARP");
            return Mac;
        }

        /// <summary>
        /// Searches the IPv4 ARP table with the two-call GetIpNetTable pattern. The first call asks
        /// only for the size, and the second fills a buffer of that size. Returns the MAC of the
        /// first matching row, or an empty string.
        /// </summary>
        private string _GetArpTable(string IPAddress)
        {
            // Win32 error 122 means the call wrote the required buffer size into buflen.
            const int ERROR_INSUFFICIENT_BUFFER = 122;
            int buflen = 0;
            string Macresult = "";
            int retval;
            _ArpTableMutex.WaitOne();

            retval = xDeviceToolsLib.Win32API.GetIpNetTable(IntPtr.Zero, ref buflen, false);
            // Any other result from the size query ends the lookup with an empty string; the mutex
            // is released before each early return.
            if (retval != ERROR_INSUFFICIENT_BUFFER)
            {
                _ArpTableMutex.ReleaseMutex();
                return "";
            }

            IntPtr buffer = IntPtr.Zero;

            try
            {
                // The buffer from AllocCoTaskMem is freed in finally, on every path through the
                // try.
                buffer = Marshal.AllocCoTaskMem(buflen);
                retval = xDeviceToolsLib.Win32API.GetIpNetTable(buffer, ref buflen, false);
                if (retval != 0)
                {
                    _ArpTableMutex.ReleaseMutex();
                    return "";
                }

                // Buffer layout: a 32-bit entry count followed by that many MIB_IPNETROW
                // structures. Each row is read at the count's size plus index times the structure
                // size.
                int entries = Marshal.ReadInt32(buffer);
                IntPtr currentBuffer = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(typeof(int)));
                xDeviceToolsLib.Win32API.MIB_IPNETROW[] table = new xDeviceToolsLib.Win32API.MIB_IPNETROW[entries];

                for (int index = 0; index < entries; index++)
                {
                    table[index] = (xDeviceToolsLib.Win32API.MIB_IPNETROW)Marshal.PtrToStructure(new IntPtr(currentBuffer.ToInt64() + (index * Marshal.SizeOf(typeof(xDeviceToolsLib.Win32API.MIB_IPNETROW)))), typeof(xDeviceToolsLib.Win32API.MIB_IPNETROW));
                }
                uint ip = (uint)EDDeviceUtil.ConvertIPAddressStringToLongForWin32API(IPAddress);
                for (int index = 0; index < entries; index++)
                {
                    if (table[index].dwAddr == (int)ip)
                    {
                        // Formats the first six bytes of the physical address; X2 gives upper-case
                        // pairs, the same form the SendARP path produces.
                        Macresult = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", table[index].bPhysAddr[0],
                            table[index].bPhysAddr[1], table[index].bPhysAddr[2], table[index].bPhysAddr[3],
                            table[index].bPhysAddr[4], table[index].bPhysAddr[5]);
                        break;
                    }
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
            }
            _ArpTableMutex.ReleaseMutex();
            return Macresult;
        }

        /// <summary>
        /// Sends without inspecting any reply.
        /// </summary>
        public bool SendCgiToDevice(string IPAddress, int WebServerPort, string CgiCommand)
        {
            return SendCgiToDevice(IPAddress, WebServerPort, CgiCommand, false);
        }
        /// <summary>
        /// Writes CgiCommand as ASCII over a fresh TCP connection to the device's web port. It
        /// returns true unless something throws or, with bCheckResponse, the reply looks like an
        /// error. The text is sent byte for byte, so it has to hold the complete request line and
        /// headers. Without the response check, true only means the bytes were handed to the
        /// socket.
        /// </summary>
        public bool SendCgiToDevice(string IPAddress, int WebServerPort, string CgiCommand, bool bCheckResponse)
        {
            bool bRetVal = false;
            // The endpoint is built before the try, so an unparsable IPAddress throws
            // FormatException to the caller instead of returning false.
            IPEndPoint cgiep = new IPEndPoint(System.Net.IPAddress.Parse(IPAddress), WebServerPort);
            try
            {
                using (TcpClient cgiclient = new TcpClient())
                {
                    // One-second send and receive timeouts; an expiry throws, and the catch turns
                    // it into false.
                    cgiclient.ReceiveTimeout = 1000;
                    cgiclient.SendTimeout = 1000;
                    cgiclient.Connect(cgiep);
                    if (cgiclient.Connected)
                    {
                        using (NetworkStream cgi_stream = cgiclient.GetStream())
                        {
                            if (cgi_stream.CanWrite)
                            {
                                byte[] CGI_Command = System.Text.Encoding.ASCII.GetBytes(CgiCommand);
                                cgi_stream.Write(CGI_Command, 0, CGI_Command.Length);

                                if (bCheckResponse)
                                {
                                    // Read Response. 
                                    byte[] buf = new byte[1024];
                                    // A single read of at most 1024 bytes is inspected, so a reply
                                    // split across packets is judged by its first part only. A
                                    // read of zero bytes means the device closed the connection
                                    // without answering.
                                    int len = cgi_stream.Read(buf, 0, buf.Length);
                                    if (len == 0)
                                    {
                                        return false;
                                    }
                                    string Response = System.Text.Encoding.ASCII.GetString(buf, 0, buf.Length);
                                    if (!string.IsNullOrEmpty(Response))
                                    {
                                        Response = Response.ToLower();
                                    }
                                    // A 404 or 403 status line, the words fail or forbidden
                                    // anywhere, or the word error without a 200 status line all
                                    // count as failure, in any letter case. Example: a 200 page
                                    // whose body says error passes, while a page saying failed
                                    // does not.
                                    if (Response.Contains("http/1.1 404") ||
                                         Response.Contains("http/1.0 404") ||
                                         Response.Contains("http/1.1 403") ||
                                         Response.Contains("http/1.0 403") ||
                                         Response.Contains("fail") ||
                                         Response.Contains("forbidden") ||
                                         (Response.Contains("error") && (!Response.Contains("http/1.1 200") && !Response.Contains("http/1.0 200")))
                                         )
                                    {
                                        TraceLogger.LogError("Error setting cgi command to the device: " + CgiCommand, "EDDeviceUtil", "SendCgiToDevice");
                                        return false;
                                    }
                                }
                            }
                            // Increase Timeout...
                            cgi_stream.Close(15);
                        }
                    }
                    bRetVal = true;
                }
            }
            catch (Exception)
            {
                bRetVal = false;
            }

            return bRetVal;
        }
        /// <summary>
        /// Works like SendCgiToDevice with the response check always on, but sorts the outcomes
        /// into return codes. An empty reply and exceptions after connecting give Error. An
        /// error-looking reply gives Failed, or AccessDenied for a 403 status. A socket error gives
        /// Offline. Receive timeout is two seconds and send timeout one.
        /// </summary>
        public CgiReturnCode SendCgiToDeviceWithReturnCode(string IPAddress, int WebServerPort, string CgiCommand)
        {
            CgiReturnCode RetVal = CgiReturnCode.Failed; // by default.
            // Parsed before the try, so a malformed address throws to the caller instead of
            // producing a return code.
            IPEndPoint cgiep = new IPEndPoint(System.Net.IPAddress.Parse(IPAddress), WebServerPort);
            try
            {
                using (TcpClient cgiclient = new TcpClient())
                {
                    try
                    {
                        cgiclient.ReceiveTimeout = 2000;
                        cgiclient.SendTimeout = 1000;
                        cgiclient.Connect(cgiep);
                        if (cgiclient.Connected)
                        {
                            using (NetworkStream cgi_stream = cgiclient.GetStream())
                            {
                                if (cgi_stream.CanWrite)
                                {
                                    byte[] CGI_Command = System.Text.Encoding.ASCII.GetBytes(CgiCommand);
                                    cgi_stream.Write(CGI_Command, 0, CGI_Command.Length);

                                    // Read Response. 
                                    byte[] buf = new byte[1024];
                                    int len = cgi_stream.Read(buf, 0, buf.Length);
                                    if (len == 0)
                                    {
                                        return CgiReturnCode.Error;
                                    }
                                    string Response = System.Text.Encoding.ASCII.GetString(buf, 0, buf.Length);
                                    if (!string.IsNullOrEmpty(Response))
                                    {
                                        Response = Response.ToLower();
                                    }
                                    if (Response.Contains("http/1.1 404") ||
                                         Response.Contains("http/1.0 404") ||
                                         Response.Contains("http/1.1 403") ||
                                         Response.Contains("http/1.0 403") ||
                                         Response.Contains("fail") ||
                                         Response.Contains("forbidden") ||
                                         (Response.Contains("error") && (!Response.Contains("http/1.1 200") && !Response.Contains("http/1.0 200"))))
                                    {
                                        TraceLogger.LogError("Error setting cgi command to the device: " + CgiCommand, "EDDeviceUtil", "SendCgiToDevice");
                                        // The 403 status is tested again to separate AccessDenied
                                        // from the other failure patterns, which all give Failed.
                                        if (Response.Contains("http/1.1 403") ||
                                            Response.Contains("http/1.0 403"))
                                        {
                                            return CgiReturnCode.AccessDenied;
                                        }
                                        return CgiReturnCode.Failed;
                                    }
                                }
                            }
                        }
                        RetVal = CgiReturnCode.Success;

                    }
                    catch (System.Exception inner)
                    {
                        // Every exception inside the connection block sets Error and is rethrown
                        // as it is, so a socket error (no connection) still reaches the
                        // SocketException handler below and gives Offline.
                        RetVal = CgiReturnCode.Error;
                        throw;
                    }
                }
            }
            catch (SocketException)
            {
                //Added to ensure Offline...
                RetVal = CgiReturnCode.Offline;
            }
            catch (Exception)
            {
            }

            // Example outcomes: a refused connection throws SocketException and gives Offline. A
            // receive timeout surfaces from the stream as IOException, so RetVal keeps the Error
            // set by the inner catch.
            return RetVal;
        }

        public static bool IsPrivateAddressRange(string IPAddress)
        {
            int iAddr = (int)ConvertIPAddressStringToLong(IPAddress);
            int PrivateMask16 = (int)ConvertIPAddressStringToLong("255.255.0.0");
            int PrivateNetwork16 = (int)ConvertIPAddressStringToLong("192.168.0.0");
            int PrivateMask12 = (int)ConvertIPAddressStringToLong("255.240.0.0");
            int PrivateNetwork12 = (int)ConvertIPAddressStringToLong("172.16.0.0");
            int PrivateMask8 = (int)ConvertIPAddressStringToLong("255.0.0.0");
            int PrivateNetwork8 = (int)ConvertIPAddressStringToLong("10.0.0.0");

            if ((iAddr & PrivateMask16) == PrivateNetwork16)
                return true;
            if ((iAddr & PrivateMask12) == PrivateNetwork12)
                return true;
            if ((iAddr & PrivateMask8) == PrivateNetwork8)
                return true;
            return false;
        }

        public static bool IsSameNetworkSegment(string IPAddress)
        {
            if (IsPrivateAddressRange(IPAddress) == false)
                return false; // this is not private network, this is the case mostly internet.. forcing to go to http with non localized network segment.

            int iAddr = (int)ConvertIPAddressStringToLong(IPAddress);
            try
            {
                foreach (xDeviceToolsLib.NetworkCard card in xDeviceToolsLib.NetworkUtil.GetIPEnabledNetworkCards())
                {
                    TraceLogger.LogVerbose("Local: " + card.IP4Address + " " + card.NetworkMask + " ( against-" + IPAddress + ")", "EDDeviceUtil", "IsSameNetworkSegment");
                    if (card.IP4Address == "0.0.0.0")
                        continue;
                    int iIP = (int)ConvertIPAddressStringToLong(card.IP4Address);
                    if (card.NetworkMask == "0.0.0.0")
                        continue;
                    int iMask = (int)ConvertIPAddressStringToLong(card.NetworkMask);
                    if (iIP != 0 && iMask != 0) // Just to be safe
                    {
                        if ((iIP & iMask) == (iAddr & iMask)) // Found
                            return true;
                    }
                }
            }
            catch (Exception Err)
            {
                TraceLogger.LogError(Err, "EDDeviceUtil", "IsSameNetworkSegment");
                return false;
            }
            TraceLogger.LogInfo(IPAddress + " is not same network segment", "EDDeviceUtil", "IsSameNetworkSegment");
            return false;
        }

        /// <summary>
        /// Compares MacAddress, ignoring case, with the ARP-resolved MAC of each card's gateway,
        /// and returns true on the first match. A new instance is made per card for the lookup, and
        /// any exception gives false.
        /// </summary>
        public static bool IsThisGatewayMacAddress(string MacAddress)
        {
            try
            {
                foreach (NetworkCard card in NetworkUtil.GetIPEnabledNetworkCards())
                {
                    EDDeviceUtil cytaVel = new EDDeviceUtil();
                    string GatewayMac = cytaVel.GetMACAddressFromARP(card.NetworkGateway);
                    if (GatewayMac == null)
                    {
                        // Ping once to update ARP table.
                        cytaVel.Ping(card.NetworkGateway, 4, 500);
                        GatewayMac = cytaVel.GetMACAddressFromARP(card.NetworkGateway);
                        if (GatewayMac == null)
                            continue;
                    }
                    if (GatewayMac.ToUpper() == MacAddress.ToUpper())
                    {
                        return true;
                    }
                }
            }
            catch (Exception Err)
            {
                TraceLogger.LogError(Err, "EDDeviceUtil", "IsSameNetworkSegment");
                return false;
            }
            return false;
        }

        public static bool IsThisLocalIP(string IPAddress)
        {
            int iAddr = (int)ConvertIPAddressStringToLong(IPAddress);
            try
            {
                foreach (xDeviceToolsLib.NetworkCard card in xDeviceToolsLib.NetworkUtil.GetIPEnabledNetworkCards())
                {
                    TraceLogger.LogVerbose("Local: " + card.IP4Address + " " + card.NetworkMask + " ( against-" + IPAddress + ")", "EDDeviceUtil", "IsSameNetworkSegment");
                    if (card.IP4Address == "0.0.0.0")
                        continue;
                    if (card.NetworkMask == "0.0.0.0")
                        continue;
                    if (card.IP4Address == IPAddress)
                        return true;
                }
            }
            catch (Exception Err)
            {
                TraceLogger.LogError(Err, "EDDeviceUtil", "IsThisLocalIP");
                return false;
            }
            TraceLogger.LogInfo(IPAddress + " is not local address", "EDDeviceUtil", "IsThisLocalIP");
            return false;
        }

        public bool AddRoute(string IPAddress)
        {
            bool RetVal = false;
            // Public addresses are not routed here at all.
            if (IsPrivateAddressRange(IPAddress) == false)
            {
                return false;
            }

            // A target on a local subnet already has a direct path.
            if (IsSameNetworkSegment(IPAddress))
            {
                return false;
            }

            try
            {
                // Collects cards whose address and mask are both set; a card that throws while
                // being read is logged and left out.
                List<CardIPList> IPList = new List<CardIPList>();

                foreach (NetworkCard card in xDeviceToolsLib.NetworkUtil.GetIPEnabledNetworkCards())
                {


                    string strCardIP = "0.0.0.0";
                    string strCardMask = "0.0.0.0";
                    string strCardGateway = "0.0.0.0";
                    CardIPList TempIP = new CardIPList();
                    try
                    {
                        if (card.IP4Address == "0.0.0.0")
                            continue;
                        strCardIP = card.IP4Address;
                        TraceLogger.LogInfo("Local IP:" + strCardIP, "EDDeviceUtil", "AddRoute");

                        if (card.NetworkMask == "0.0.0.0")
                            continue;
                        strCardMask = card.NetworkMask;
                        TraceLogger.LogInfo("Local Subnet:" + strCardMask, "EDDeviceUtil", "AddRoute");

                        // just to be the better later...
                        strCardGateway = card.NetworkGateway;
                        TraceLogger.LogInfo("Local Getway:" + strCardGateway, "EDDeviceUtil", "AddRoute");


                        // Add to IPList
                        TempIP.IP = strCardIP;
                        TempIP.Mask = strCardMask;
                        IPList.Add(TempIP);

                    }
                    catch (Exception inner)
                    {
                        TraceLogger.LogError(inner, "AddRoute");
                    }
                }

                // With no usable card there is nothing to try, and the method reports true.
                if (IPList.Count == 0)
                    return true;
                bool bReached = false;
                // The target and the card values below share the first-octet-highest layout, so
                // the masks line up.
                uint ip = (uint)ConvertIPAddressStringToLong(IPAddress);
                // First pass: cards whose subnet contains the target, with each route deleted
                // again when its ping fails.
                foreach (CardIPList listTemp in IPList)
                {
                    try
                    {
                        if (listTemp.IP == "0.0.0.0" || listTemp.IP == "")
                            continue;
                        TraceLogger.LogInfo("CardIP List: " + listTemp.IP + " " + listTemp.Mask + "-> " + IPAddress);
                        uint ip_adds = (uint)ConvertIPAddressStringToLong(listTemp.IP);
                        uint mask = (uint)ConvertIPAddressStringToLong(listTemp.Mask);
                        if (ip_adds != 0 && mask != 0)
                        {
                            TraceLogger.LogInfo("checking mask");
                            if ((ip_adds & mask) == (ip & mask)) // Found
                            {
                                TraceLogger.LogInfo("Match...");
                                // Each attempt adds the route, waits for the route command to
                                // exit, then pings with up to four one-second tries.
                                CallAddRoute(IPAddress, "255.255.255.255", listTemp.IP);
                                if (Ping(IPAddress) == false)
                                {
                                    TraceLogger.LogInfo("Can't Ping......");
                                    CallRemoveRoute(IPAddress);
                                    continue;
                                }
                                else
                                {
                                    bReached = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception inner)
                    {
                        TraceLogger.LogError(inner, "EDDeviceUtil", "AddRoute");
                    }
                }

                // Second pass: every usable card in list order. The first card whose route answers
                // the ping is kept and ends the search. Failed routes are deleted, so at most one
                // added route stays.
                if (bReached == false)
                {
                    foreach (CardIPList it in IPList)
                    {
                        if (it.IP == "0.0.0.0" || it.IP == "")
                            continue;
                        TraceLogger.LogInfo("CardIP List: " + it.IP + " " + it.Mask + "-> " + IPAddress);
                        CallAddRoute(IPAddress, "255.255.255.255", it.IP);
                        if ((Ping(IPAddress) == false))
                        {
                            // How to retry local gateway? very hard. we don't know where is the local gateway...
                            TraceLogger.LogInfo("Can't Ping......");
                            CallRemoveRoute(IPAddress);
                            continue;
                        }
                        else
                        {
                            RetVal = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                TraceLogger.LogError(Err, "EDDeviceUtil", "AddRoute");
            }

            // True after the empty-card case or a second-pass success; false otherwise, including
            // the early returns and any caught exception.
            return RetVal;
        }


        public bool AddRouteForPrivateRange()
        {
            AddRouteForPrivateRange("10.0.0.0", "255.0.0.0");
            AddRouteForPrivateRange("172.16.0.0", "255.240.0.0");
            AddRouteForPrivateRange("192.168.0.0", "255.255.0.0");

            return true;
        }
        public bool RemoveRouteForPrivateRange()
        {
            CallRemoveRoute("10.0.0.0");
            CallRemoveRoute("172.16.0.0");
            CallRemoveRoute("192.168.0.0");

            // To Override 192.168.1.0
            AddRouteForPrivateRange("192.168.0.0", "255.255.255.0");
            return true;
        }

        public bool AddRouteForPrivateRange(string IPAddress, string Mask)
        {
            try
            {
                List<CardIPList> IPList = new List<CardIPList>();

                foreach (NetworkCard card in xDeviceToolsLib.NetworkUtil.GetIPEnabledNetworkCards())
                {


                    string strCardIP = "0.0.0.0";
                    string strCardMask = "0.0.0.0";
                    string strCardGateway = "0.0.0.0";
                    CardIPList TempIP = new CardIPList();
                    try
                    {
                        if (card.IP4Address == "0.0.0.0")
                            continue;
                        strCardIP = card.IP4Address;

                        // Unlike AddRoute, a zero mask is kept in the list here; the mask != 0
                        // test below filters it out.
                        strCardMask = card.NetworkMask;

                        // just to be the better later...
                        strCardGateway = card.NetworkGateway;

                        // Add to IPList
                        TempIP.IP = strCardIP;
                        TempIP.Mask = strCardMask;
                        IPList.Add(TempIP);

                    }
                    catch (Exception inner)
                    {
                        TraceLogger.LogError(inner, "AddRoute");
                    }
                }


                // Same first-octet-highest layout as the card values, so the masks compare
                // directly.
                uint ip = (uint)ConvertIPAddressStringToLong(IPAddress);
                foreach (CardIPList listTemp in IPList)
                {
                    if (listTemp.IP == "0.0.0.0")
                        continue;
                    uint ip_adds = (uint)ConvertIPAddressStringToLong(listTemp.IP);
                    uint mask = (uint)ConvertIPAddressStringToLong(listTemp.Mask);
                    if (ip_adds != 0 && mask != 0)
                    {
                        if ((ip_adds & mask) == (ip & mask)) // Found
                        {
                            CallAddRoute(IPAddress, Mask, listTemp.IP);
                            break;
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                TraceLogger.LogError(Err, "EDDeviceUtil", "AddRoute");
                return false;
            }


            return true;
        }

        public void CallAddRoute(string IPAddress, string Mask, string Gateway)
        {
            try
            {
                if (!IsValidIPAddressArgument(IPAddress) || !IsValidIPAddressArgument(Mask) || !IsValidIPAddressArgument(Gateway))
                {
                    TraceLogger.LogWarning("Invalid route arguments: " + IPAddress + " " + Mask + " " + Gateway, "EDDeviceUtil", "CallAddRoute");
                    return;
                }
                ProcessStartInfo objPsi = new ProcessStartInfo();
                objPsi.UseShellExecute = true;
                objPsi.WindowStyle = ProcessWindowStyle.Hidden;
                objPsi.FileName = "route";
                objPsi.Arguments = "ADD "
                   						+ IPAddress //place here the ipadress
                   						+ " MASK " + Mask
                   						+ " " + Gateway //place here the gatway
                   						+ " METRIC 100";
                TraceLogger.LogInfo("Adding Route-" + objPsi.Arguments, "EDDeviceUtil", "CallAddRoute");
                Process ps = Process.Start(objPsi);
                ps.WaitForExit();
            }
            catch (System.Exception ex)
            {
                TraceLogger.LogWarning(ex.Message, "EDDeviceUtil", "CallAddRoute");
            }

        }

        /// <summary>
        /// Runs route.exe DELETE with the destination alone and waits for it to exit. As in
        /// CallAddRoute, the command's outcome is not checked and errors are only logged.
        /// </summary>
        public void CallRemoveRoute(string IPAddress)
        {
            try
            {
                if (!IsValidIPAddressArgument(IPAddress))
                {
                    TraceLogger.LogWarning("Invalid route argument: " + IPAddress, "EDDeviceUtil", "CallRemoveRoute");
                    return;
                }
                ProcessStartInfo objPsi = new ProcessStartInfo();
                objPsi.UseShellExecute = true;
                objPsi.WindowStyle = ProcessWindowStyle.Hidden;
                objPsi.FileName = "route.exe";
                objPsi.Arguments = "DELETE "
                   						+ IPAddress; //place here the ipadress
                TraceLogger.LogInfo("Removing Route for" + IPAddress, "EDDeviceUtil", "CallRemoveRoute");
                Process ps = Process.Start(objPsi);
                ps.WaitForExit();

            }
            catch (System.Exception ex)
            {
                TraceLogger.LogWarning(ex.Message, "EDDeviceUtil", "CallAddRoute");
            }
        }

        /// <summary>
        /// Waits up to five seconds for one UDP datagram on the port, from any interface. The
        /// result is true only if it came from remoteIPAddress and its ASCII payload equals
        /// MacAddress exactly, letter case included. The first datagram decides: one from another
        /// sender returns false without waiting for more.
        /// </summary>
        public bool ReceiveBroadcastUDP(string remoteIPAddress, int port, string MacAddress)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
            UdpClient rw = new UdpClient();
            // Address reuse and non-exclusive use are set before Bind, which they must precede, so
            // another socket can listen on the same port. Setup and Bind sit outside the try, so a
            // bind failure throws to the caller.
            rw.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.ReuseAddress,
                        true);
            rw.ExclusiveAddressUse = false;
            rw.Client.ReceiveTimeout = 5000;
            rw.Client.Bind(ep);
            IPEndPoint RemoteEP = null;
            try
            {
                // A timeout throws SocketException, which is logged and gives false.
                byte[] retVal = rw.Receive(ref RemoteEP);
                string strRemoteIPAddress = RemoteEP.Address.ToString();
                if (remoteIPAddress != strRemoteIPAddress)
                    return false;
                string strMessage = System.Text.Encoding.ASCII.GetString(retVal, 0, retVal.Length);
                if (MacAddress != strMessage)
                    return false;
            }
            catch (Exception err)
            {
                TraceLogger.LogError(err.Message + "\r\n" + err.StackTrace, "edDeviceUtil", "ReceiveBroadcastUDP");
                return false;
            }
            finally
            {
                rw.Close();
            }
            return true;
        }

        /// <summary>
        /// Same receive-and-compare check as ReceiveBroadcastUDP; only the log category differs.
        /// </summary>
        public bool ReceiveUnicastUDP(string remoteIPAddress, int port, string MacAddress)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
            UdpClient rw = new UdpClient();
            rw.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.ReuseAddress,
                        true);
            rw.ExclusiveAddressUse = false;
            rw.Client.ReceiveTimeout = 5000;
            rw.Client.Bind(ep);
            IPEndPoint RemoteEP = null;
            try
            {
                byte[] retVal = rw.Receive(ref RemoteEP);
                string strRemoteIPAddress = RemoteEP.Address.ToString();
                if (remoteIPAddress != strRemoteIPAddress)
                    return false;
                string strMessage = System.Text.Encoding.ASCII.GetString(retVal, 0, retVal.Length);
                if (MacAddress != strMessage)
                    return false;
            }
            catch (Exception err)
            {
                TraceLogger.LogError(err.Message + "\r\n" + err.StackTrace, "edDeviceUtil", "ReceiveUnicastUDP");
                return false;
            }
            finally
            {
                rw.Close();
            }
            return true;
        }


        /// <summary>
        /// Sends the ASCII text of MacAddress to remoteIPAddress:port and expects the same text
        /// back from that address within two seconds. The client is never bound explicitly, so Send
        /// binds it to an ephemeral local port, and the reply has to be addressed to that port.
        /// </summary>
        public bool SendAndReceiveUnicastUDP(string remoteIPAddress, int port, string MacAddress)
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(remoteIPAddress), port);
            UdpClient rw = new UdpClient();
            rw.Client.SetSocketOption(
                        SocketOptionLevel.Socket,
                        SocketOptionName.ReuseAddress,
                        true);
            rw.ExclusiveAddressUse = false;
            rw.Client.ReceiveTimeout = 2000;
            rw.Client.SendTimeout = 2000;
            IPEndPoint RemoteEP = null;
            try
            {
                byte[] Message = System.Text.Encoding.ASCII.GetBytes(MacAddress);
                int iSent = rw.Send(Message, Message.Length, ep);
                // A send that writes fewer bytes than the message counts as failure.
                if (iSent != Message.Length)
                    return false;

                byte[] retVal = rw.Receive(ref RemoteEP);
                string strRemoteIPAddress = RemoteEP.Address.ToString();
                if (remoteIPAddress != strRemoteIPAddress)
                    return false;
                string strMessage = System.Text.Encoding.ASCII.GetString(retVal, 0, retVal.Length);
                if (MacAddress != strMessage)
                    return false;
            }
            catch (Exception err)
            {
                TraceLogger.LogError(err.Message + "\r\n" + err.StackTrace, "edDeviceUtil", "SendAndReceiveUnicastUDP");
                return false;
            }
            finally
            {
                rw.Close();
            }
            return true;
        }


        /// <summary>
        /// Formats exactly six bytes as upper-case hex pairs with colons, so
        /// {0x00,0x1A,0x2B,0x3C,0x4D,0x5E} gives 00:1A:2B:3C:4D:5E. Any other length returns false
        /// and leaves the string empty; a null array throws.
        /// </summary>
        public static bool ConvertMacByteArrayToString(byte[] Mac, out string strMac)
        {
            strMac = "";
            if (Mac.Length != 6) // meaning not proper MAC Address
                return false;
            for (int i = 0; i < Mac.Length; i++)
            {
                strMac += Mac[i].ToString("X2"); // HEX
                if (i != (Mac.Length - 1))
                    strMac += ":";
            }
            return true;
        }

        /// <summary>
        /// Splits on colons or hyphens and needs exactly six parts, so 00-1A-2B-3C-4D-5E gives
        /// {0x00,0x1A,0x2B,0x3C,0x4D,0x5E}. A wrong part count returns false with a null array, but
        /// a part that is not hex throws FormatException. Each part keeps only its low byte, so 1FF
        /// becomes 0xFF.
        /// </summary>
        public static bool ConvertMacStringotByteArray(string strMac, out byte[] barrMac)
        {
            barrMac = null;
            string[] strBits = strMac.Split(new char[] { ':', '-' });
            if (strBits.Length != 6) return false;
            barrMac = new byte[strBits.Length];
            barrMac[0] = (byte)(uint.Parse(strBits[0], System.Globalization.NumberStyles.HexNumber) & 0xff);
            barrMac[1] = (byte)(uint.Parse(strBits[1], System.Globalization.NumberStyles.HexNumber) & 0xff);
            barrMac[2] = (byte)(uint.Parse(strBits[2], System.Globalization.NumberStyles.HexNumber) & 0xff);
            barrMac[3] = (byte)(uint.Parse(strBits[3], System.Globalization.NumberStyles.HexNumber) & 0xff);
            barrMac[4] = (byte)(uint.Parse(strBits[4], System.Globalization.NumberStyles.HexNumber) & 0xff);
            barrMac[5] = (byte)(uint.Parse(strBits[5], System.Globalization.NumberStyles.HexNumber) & 0xff);
            return true;
        }

        /// <summary>
        /// Returns a local IPv4 address, first octet highest, chosen in four widening passes over
        /// the host's DNS addresses. The passes try an exact match of NetworkNumber under
        /// NetworkMask, then the top 16 bits, then the top 8 bits, and finally take the first IPv4
        /// address. Returns 0 only when the host has no IPv4 address.
        /// </summary>
        public static uint GetLocalIP(uint NetworkNumber, uint NetworkMask)
        {
            string strHostName = Dns.GetHostName();
            foreach (IPAddress ipAddress in Dns.GetHostAddresses(strHostName))
            {
                if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                uint uiLocalIP;
                byte[] bIP = ipAddress.GetAddressBytes(); // Working
                uiLocalIP =
                        ((uint)(bIP[0] & 0xFF) << 24) |
                        ((uint)(bIP[1] & 0xFF) << 16) |
                        ((uint)(bIP[2] & 0xFF) << 8) |
                        ((uint)(bIP[3] & 0xFF) << 0);
                if ((uiLocalIP & NetworkMask) == NetworkNumber)
                    return uiLocalIP;
            }

            // Try to see if it is in 16 Bit network
            foreach (IPAddress ipAddress in Dns.GetHostAddresses(strHostName))
            {
                if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                uint uiLocalIP;
                byte[] bIP = ipAddress.GetAddressBytes(); // Working
                uiLocalIP =
                        ((uint)(bIP[0] & 0xFF) << 24) |
                        ((uint)(bIP[1] & 0xFF) << 16) |
                        ((uint)(bIP[2] & 0xFF) << 8) |
                        ((uint)(bIP[3] & 0xFF) << 0);
                // Only the upper two octets of mask and network count here, so a 24-bit mask acts
                // as a 16-bit one.
                if ((uiLocalIP & (NetworkMask & 0xFFFF0000)) == (NetworkNumber & 0xFFFF0000))
                    return uiLocalIP;
            }

            // Try to see if it is in 24 bit network
            foreach (IPAddress ipAddress in Dns.GetHostAddresses(strHostName))
            {
                if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                uint uiLocalIP;
                byte[] bIP = ipAddress.GetAddressBytes(); // Working
                uiLocalIP =
                        ((uint)(bIP[0] & 0xFF) << 24) |
                        ((uint)(bIP[1] & 0xFF) << 16) |
                        ((uint)(bIP[2] & 0xFF) << 8) |
                        ((uint)(bIP[3] & 0xFF) << 0);
                if ((uiLocalIP & (NetworkMask & 0xFF000000)) == (NetworkNumber & 0xFF000000))
                    return uiLocalIP;
            }


            // Last pass: the first IPv4 address in DNS order, whatever its network.
            foreach (IPAddress ipAddress in Dns.GetHostAddresses(strHostName))
            {
                if (ipAddress.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                uint uiLocalIP;
                byte[] bIP = ipAddress.GetAddressBytes(); // Working
                uiLocalIP =
                        ((uint)(bIP[0] & 0xFF) << 24) |
                        ((uint)(bIP[1] & 0xFF) << 16) |
                        ((uint)(bIP[2] & 0xFF) << 8) |
                        ((uint)(bIP[3] & 0xFF) << 0);
                return uiLocalIP;
            }

            return 0;
        }

        #region "AutoUpdate"
        /// <summary>
        /// True when CheckDeviceFirmwareUpdate parses as true, or when it parses as false and
        /// LocalFirmwareUpdateFile is non-empty. A missing or non-boolean CheckDeviceFirmwareUpdate
        /// throws in bool.Parse before the second test and gives false.
        /// </summary>
        public static bool IsCheckDeviceFirmwareUpdate()
        {
            try
            {
                return (bool.Parse(getAppSetting("CheckDeviceFirmwareUpdate"))
                        || !String.IsNullOrEmpty(getAppSetting("LocalFirmwareUpdateFile")));
            }
            catch (Exception)
            {
                return false;
            }

        }
        /// <summary>
        /// A missing or unparsable CheckBoostIOUpdate setting counts as false.
        /// </summary>
        public static bool IsCheckBoostIOUpdate()
        {
            try
            {
                return bool.Parse(getAppSetting("CheckBoostIOUpdate"));
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        public static string LocalFirmwareUpdateFile()
        {
            return getAppSetting("LocalFirmwareUpdateFile");
        }
        /// <summary>
        /// Opens the entry assembly's configuration file on every call, so changes saved by
        /// setAppSetting are seen at once. A missing key returns null.
        /// </summary>
        private static string getAppSetting(string key)
        {
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetEntryAssembly().Location);

            if (config.AppSettings.Settings[key] == null)
                return null;
            return config.AppSettings.Settings[key].Value;
        }
        /// <summary>
        /// Replaces the key by removing and adding it again, then saves only modified sections to
        /// the entry assembly's configuration file, which the process must be able to write.
        /// </summary>
        private static void setAppSetting(string key, string value)
        {
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetEntryAssembly().Location);
            if (config.AppSettings.Settings[key] != null)
                config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
        }
        #endregion

        /// <summary>
        /// Downloads the UpdateUrl JSON and deserializes it into edUpdateInfo. Null means both
        /// checks are switched off or no URL is configured. A download or JSON failure instead
        /// returns an empty edUpdateInfo, so callers can tell the two cases apart.
        /// </summary>
        public edUpdateInfo GetLastestUpdateInfo()
        {
            if ((!IsCheckBoostIOUpdate()) && (!IsCheckDeviceFirmwareUpdate()))
            {
                return null;
            }

            // Read through ConfigurationManager.AppSettings, which is loaded once per process,
            // whereas getAppSetting reopens the file on each call.
            string strUpdateLink = ConfigurationManager.AppSettings["UpdateUrl"];

            if (string.IsNullOrEmpty(strUpdateLink))
            {
                TraceLogger.LogWarning("There is no UpdateUrl to check latest update.", "GetLatestUpdateInfo");
                return null;
            }

            TraceLogger.LogInfo("Latest update url is " + strUpdateLink + ".", "GetLatestUpdateInfo");
            try
            {
                TraceLogger.LogInfo("downloading update from " + strUpdateLink + ".", "GetLatestUpdateInfo");
                Random rnd = new Random();
                // A random query value makes each request URL different, so an intermediate cache
                // cannot return an earlier copy: UpdateUrl becomes UpdateUrl?random= followed by a
                // number.
                string strUpdateLinkWithRandString = strUpdateLink + "?random=" + rnd.Next().ToString();
                // WebClient uses the process default proxy unless told otherwise, and the HTTP
                // readers above may have cleared that proxy.
                string json = (new System.Net.WebClient()).DownloadString(strUpdateLinkWithRandString);
                TraceLogger.LogVerbose("Update information json file is:\r\n" + json, "GetLatestUpdateInfo");
                return Newtonsoft.Json.JsonConvert.DeserializeObject<edUpdateInfo>(json);
            }
            catch (Exception err)
            {
                TraceLogger.LogError("Error retrieving Update Info from " + strUpdateLink + ".", "GetLatestUpdateInfo");
                TraceLogger.LogError(err, "GetLatestUpdateInfo");
                return new edUpdateInfo();
            }
        }

        /// <summary>
        /// Extracts from the firmware zip the first entry whose name matches the device's model and
        /// firmware type, places it in a fixed folder under the temp path, and returns its full
        /// path. False means no entry matched or an exception occurred; FirmwareFileFullPath is
        /// then empty.
        /// </summary>
        public static bool GetFirmwareFileFromFW(string fwFilePath, EDDevice ed, out string FirmwareFileFullPath)
        {


            FirmwareFileFullPath = "";
            TraceLogger.LogUpgrade("Extrating fw file. path:" + fwFilePath, "edDeviceUtil::GetFirmwareFileFromFW");
            ZipFile zip_fw = null;
            string OutputPath = System.IO.Path.GetTempPath();
            OutputPath += "\\BoostIO\\";
            try
            {
                try
                {
                    // An existing folder is deleted together with any files extracted earlier, and
                    // a missing one is created; failures in this step are ignored.
                    if (Directory.Exists(OutputPath))
                        Directory.Delete(OutputPath, true);
                    else
                        Directory.CreateDirectory(OutputPath);
                }
                catch (Exception) { }

                zip_fw = ZipFile.Read(fwFilePath);
                // Example: an entry named ABC-123-FW1.02X.bin yields product ABC, prodcode 123 and
                // type X. It is picked when ModelNumber plus ModelVariant equals ABC-123 and
                // FirmwareType equals X. The pattern is not anchored, so a match inside a longer
                // entry path also counts.
                Regex reg = new System.Text.RegularExpressions.Regex(@"(?<product>[a-zA-Z]+)-(?<prodcode>\d+)-FW(?<major>\d+)\.(?<minor>\d+)(?<type>[a-zA-Z]*)");
                string strDeviceName = ed.ModelNumber + ed.ModelVariant;
                foreach (ZipEntry zip_entry in zip_fw)
                {
                    // get or find right FW for this Device.
                    Match match = reg.Match(zip_entry.FileName);
                    if (match.Success)
                    {
                        string product = match.Groups["product"].Value;
                        string prodcode = match.Groups["prodcode"].Value;
                        string fwtype = match.Groups["type"].Value;

                        if (strDeviceName == (product + "-" + prodcode))
                        {
                            if (ed.FirmwareType == fwtype)
                            {
                                // An entry whose resolved path would leave the output folder, for
                                // example through .. segments, is skipped and the search goes on.
                                if (!IsEntryInsideFolder(OutputPath, zip_entry.FileName))
                                {
                                    TraceLogger.LogUpgrade("Skipping fw entry outside output folder: " + zip_entry.FileName, "edDeviceUtil::GetFirmwareFileFromFW");
                                    continue;
                                }
                                zip_entry.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
                                zip_entry.Extract(OutputPath, ExtractExistingFileAction.OverwriteSilently);
                                FirmwareFileFullPath = OutputPath + "\\" + zip_entry.FileName;
                                return true;

                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The archive is disposed on every exit, including the return right after
                // extraction.
                if (zip_fw != null)
                    zip_fw.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Resolves the entry against the base folder with Path.GetFullPath, then requires the
        /// result to start with the base path plus a trailing separator, ignoring case. Example:
        /// base C:\Temp\Out and entry ..\other.bin resolve to C:\Temp\other.bin, which fails. The
        /// trailing separator also stops C:\Temp\Out2 from passing. Names that GetFullPath rejects
        /// give false.
        /// </summary>
        private static bool IsEntryInsideFolder(string baseFolder, string entryName)
        {
            try
            {
                string basePath = Path.GetFullPath(baseFolder);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath += Path.DirectorySeparatorChar;
                string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
                return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

}
