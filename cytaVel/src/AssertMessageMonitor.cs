#region Namespace Declarations

using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

#endregion

namespace cytaVel
{
    /// <summary>
    /// Listens for the crash reports devices send and raises OnAssertMessage for each. A report is
    /// one UDP datagram to port 13634 (devices broadcast it on their subnet) whose whole payload is
    /// the message text in ASCII. It carries no hardware address, so the MAC is looked up from the
    /// sender's address in the ARP table, as the TFTP listener of MonitorStuckInUpgrade does.
    /// </summary>
    public class AssertMessageMonitor
    {
        #region Public Events Members

        public delegate void OnAssertMessageHandler(string IPAddress, string MacAddress, string Message);

        public event OnAssertMessageHandler OnAssertMessage;

        #endregion

        #region Private Data Members

        private const int _AssertPort = 13634;

        private System.Threading.Thread _MonitorAssertThread = null;

        private Socket _AssertSocket = null;

        private bool _bStarted;

        #endregion

        #region Public Functions

        /// <summary>
        /// Starts the listener thread only if it is not already running.
        /// </summary>
        public void Start()
        {
            this._bStarted = true;

            if (this._MonitorAssertThread == null)
            {
                this._MonitorAssertThread = new System.Threading.Thread(this._MonitorAssertThreadFunction);
                this._MonitorAssertThread.Name = "AssertMessageMonitor Thread";
                this._MonitorAssertThread.IsBackground = true;
                this._MonitorAssertThread.Start();
            }
        }

        /// <summary>
        /// Clears the flag so the loop exits, closes the socket to break a blocked receive and gives
        /// the thread 500 ms to finish.
        /// </summary>
        public void Stop()
        {
            this._bStarted = false;

            try
            {
                if (this._AssertSocket != null)
                {
                    this._AssertSocket.Close();
                    this._AssertSocket = null;
                }
            }
            catch (Exception)
            {
            }

            if (this._MonitorAssertThread != null)
            {
                this._MonitorAssertThread.Join(500);
                this._MonitorAssertThread = null;
            }
        }

        #endregion

        #region Private Functions

        private void _MonitorAssertThreadFunction()
        {
            try
            {
                this._AssertSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

                IPEndPoint ipep = new IPEndPoint(IPAddress.Any, _AssertPort);
                this._AssertSocket.ReceiveTimeout = 1000;
                // allow multiple sockets use the same port number
                this._AssertSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                this._AssertSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
                this._AssertSocket.Bind(ipep);
                EndPoint endpoint = ipep;

                TraceLogger.LogInfo("Ready to receive (Assert)...", "AssertMessageMonitor", "_MonitorAssertThreadFunction");

                while (this._bStarted == true)
                {
                    byte[] data = new byte[1024];
                    int recv;
                    try
                    {
                        recv = this._AssertSocket.ReceiveFrom(data, ref endpoint);
                    }
                    catch (SocketException ex)
                    {
                        if (ex.SocketErrorCode == SocketError.TimedOut)
                        {
                            continue;
                        }
                        throw;
                    }

                    string ipAddress = ((IPEndPoint)endpoint).Address.ToString();
                    string message = Encoding.ASCII.GetString(data, 0, recv);

                    TraceLogger.LogInfo("Assert from " + ipAddress + ": " + message, "AssertMessageMonitor", "_MonitorAssertThreadFunction");

                    // Senders with no ARP entry, or not of the vendor's prefix, are skipped.
                    string macAddress = new EDDeviceUtil().GetMACAddressFromARP(ipAddress);
                    if (macAddress.StartsWith("00:0A:4F:", StringComparison.OrdinalIgnoreCase) == false)
                    {
                        continue;
                    }

                    try
                    {
                        if (this.OnAssertMessage != null)
                        {
                            this.OnAssertMessage(ipAddress, macAddress, message);
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.LogError(ex, "AssertMessageMonitor", "_MonitorAssertThreadFunction");
                    }
                }
            }
            catch (Exception ex)
            {
                // Stop closing the socket ends the receive with an exception too; only other
                // failures (the port cannot be bound) are logged.
                if (this._bStarted == true)
                {
                    TraceLogger.LogError(ex, "AssertMessageMonitor", "_MonitorAssertThreadFunction");
                }
            }
            finally
            {
                if (this._AssertSocket != null)
                {
                    this._AssertSocket.Close();
                    this._AssertSocket = null;
                }
            }
        }

        #endregion
    }
}
