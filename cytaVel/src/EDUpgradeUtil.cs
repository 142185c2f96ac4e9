/*
 * Pushes a .efw firmware file to a device through a native upgrade library and reports its
 * progress. Upgrade checks the MAC, addresses and file, picks a local address, starts a watchdog
 * timer and then blocks in StartBOOTPUpdate. While it blocks, the native code calls
 * UpgradeProgressReport, which forwards status through OnUpgradeProgress and OnMessage and rearms
 * the watchdog, or starts a one-second countdown when the device reports nothing. The watchdog
 * expiry, the countdown reaching zero and AbortUpdate each call AbortBOOTPUpdate. The returned
 * code becomes ErrorMessage, m_bFirmwareDidNotMatchDevice and the bool result.
 */
using System;
using cytaVel;
using System.Windows.Forms;
using System.Net;
using System.Management;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Newtonsoft.Json;

namespace cytaVel
{
    internal  class EDUpgradeUtil
    {
        #region DLL Export
        /// <summary>
        /// Takes the six MAC bytes, the local and remote addresses as uint, the firmware path as a
        /// wide string and the progress callback. Upgrade maps its return code to ErrorMessage.
        /// </summary>
        [DllImport("EDUpgrade.DLL", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern uint StartBOOTPUpdate([MarshalAs(UnmanagedType.LPArray)]byte[] pucMACAddr, uint ulLocalAddr, uint ulRemoteAddr, [MarshalAs(UnmanagedType.LPWStr)]string pcFileName, [MarshalAs(UnmanagedType.FunctionPtr)]UpdateCallBackDelegate UpdateCallback);

        /// <summary>
        /// Called from AbortUpdate, from the countdown reaching zero and from the watchdog expiry,
        /// to end a StartBOOTPUpdate that is still running.
        /// </summary>
        [DllImport("EDUpgrade.DLL", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern void AbortBOOTPUpdate();

        /// <summary>
        /// A nonzero result counts as a match in IsCorrectFirmwareFile.
        /// </summary>
        [DllImport("EDUpgrade.DLL", SetLastError = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        private static extern uint CheckIfCorrectFirmwareFile([MarshalAs(UnmanagedType.LPWStr)]string pcFileName, [MarshalAs(UnmanagedType.LPWStr)]string pcModel);
        #endregion
        #region Delegate
        /// <summary>
        /// Shape of the callback the native code invokes with status text and a percentage.
        /// </summary>
        public delegate void UpdateCallBackDelegate([MarshalAs(UnmanagedType.LPWStr)]string Info, uint ulPercent);
        #endregion

        #region Fields
        /// <summary>
        /// No-response watchdog: 120 s while waiting, 60 s after real progress, 2 s once it has
        /// expired.
        /// </summary>
        private System.Timers.Timer _CheckTimer;
        /// <summary>
        /// Ticks once a second while the device reports no progress.
        /// </summary>
        private System.Timers.Timer _CountDownTimer;
        /// <summary>
        /// Seconds left before the countdown aborts; set to 120 by a silent callback and
        /// decremented on each tick.
        /// </summary>
        private int _CountDownValue;
        private UInt32 _ProgressPercent;
        /// <summary>
        /// Status text of the last zero-percent callback without text, used as the prefix of the
        /// countdown messages.
        /// </summary>
        private string _LastInfo;
        /// <summary>
        /// Set only by AbortUpdate and cleared by Upgrade, so result 6 can be reported as a user
        /// abort.
        /// </summary>
        private bool _UserAborted;

		/// <summary>
		/// Rewritten after every native upgrade call; true only when the result code was 5.
		/// </summary>
		public bool m_bFirmwareDidNotMatchDevice = false;
        #endregion

        #region Events
        /// <summary>
        /// Raised on every progress callback with the raw text and percentage.
        /// </summary>
        public event OnUpgradeProgressHandler OnUpgradeProgress;
        public delegate void OnUpgradeProgressHandler(string Info, UInt32 ulPercent);

        /// <summary>
        /// Carries readable status lines, including the countdown text and the abort notices.
        /// </summary>
        public event OnMessageHandler OnMessage;
        public delegate void OnMessageHandler(string strMsg);
        #endregion

        #region Constructors
        /// <summary>
        /// Both timers start disabled; Upgrade enables the watchdog and only the progress callback
        /// starts the countdown.
        /// </summary>
        public EDUpgradeUtil()
        {
            _CheckTimer = new System.Timers.Timer();
            _CheckTimer.Enabled = false;
            _CheckTimer.Interval = 120000;
            _CheckTimer.Elapsed += new System.Timers.ElapsedEventHandler(_CheckTimer_Elapsed);

            _CountDownTimer = new System.Timers.Timer();
            _CountDownTimer.Enabled = false;
            _CountDownTimer.Interval = 1000;
            _CountDownTimer.Elapsed += new System.Timers.ElapsedEventHandler(_CountDownTimer_Elapsed);
        }

        /// <summary>
        /// Example: a silent callback sets 120, so the first tick shows 119 and the 120th tick
        /// reaches 0 and aborts the native upgrade.
        /// </summary>
        private void _CountDownTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _CountDownValue--;
            if(OnMessage!=null)
            {
                OnMessage(_LastInfo + "... (Aborting in " + _CountDownValue.ToString() + " seconds)");
            }
            if(_CountDownValue==0)
            {
                if (OnMessage != null)
                {
                    OnMessage("Abort upgrade process due to counting down timer timeout. (No response from device)");
                }
                AbortBOOTPUpdate();
            }
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// An empty model string accepts any file without calling the native check.
        /// </summary>
        static public bool IsCorrectFirmwareFile(string FileName, string ModelNumberWithFirmwareType)
        {
            if (ModelNumberWithFirmwareType == "")
            {
                return true;
            }
            return CheckIfCorrectFirmwareFile(FileName, ModelNumberWithFirmwareType) != 0;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns true only when the native call returns 0. Every check that fails before the
        /// native call logs the reason and returns false without touching ErrorMessage.
        /// </summary>
        public bool Upgrade(ref byte[] MACAddress, uint RemoteIpAddress, uint RemoteIpMask, string FileName)
        {
            uint Result=0;
            uint LocalIpAddress = 0;
            _CurrentMAC = "";
            string strMAC="";
            if(!EDDeviceUtil.ConvertMacByteArrayToString(MACAddress, out strMAC))
            {
                TraceLogger.LogError("ConvertMacByteArrayToString() return error.", "cytaVel", "EDUpgradeUtil");
                return false;
            }

            TraceLogger.LogInfo("Upgrade called with MAC:" + strMAC + " remoteIP:" + EDDeviceUtil.ConvertIPAddressToString(new IPAddress(RemoteIpAddress)) + " remoteMask:" + EDDeviceUtil.ConvertIPAddressToString(new IPAddress(RemoteIpMask)) + " FileName: " + FileName, "cytaVel", "EDUpgradeUtil");
            
            // A device in the local segment, or one the ARP check matches to this MAC, gets a
            // local address from the network part (remote & mask). Any other device is taken to be
            // routed and is refused.
            if (EDDeviceUtil.IsSameNetworkSegment(EDDeviceUtil.ConvertLongToIPAddressString(RemoteIpAddress)))
            {
                LocalIpAddress = EDDeviceUtil.GetLocalIP((RemoteIpAddress & RemoteIpMask), RemoteIpMask);
             }
            else
            {
                if (EDDeviceUtil.CheckCorrectArpEntry(EDDeviceUtil.ConvertLongToIPAddressString(RemoteIpAddress), strMAC))
                {
                    LocalIpAddress = EDDeviceUtil.GetLocalIP((RemoteIpAddress & RemoteIpMask), RemoteIpMask);
                }
                else
                {
                    TraceLogger.LogError("Device might be behind router. Cannot do upgrade.", "cytaVel", "EDUpgradeUtil");
                    return false;
                }
            }
            // Also builds _CurrentMAC as uppercase hex without separators, e.g. bytes 0x00, 0x0A,
            // 0xFF give "000AFF".
            byte[] MAC = new byte[MACAddress.Length];
            for (int i = 0; i < MAC.Length; i++)
            {
                MAC[i] = MACAddress[i];
               
                _CurrentMAC += MACAddress[i].ToString("X2");
            }

            // A local address of zero is treated as no usable interface.
            if (LocalIpAddress == 0)
            {
                TraceLogger.LogError("Error Getting local IP address or Remote Device is in differnet network.", "EDUpgradeUtil", "Upgrade");
                return false;
            }
            if (MAC.Length != 6)
            {
                TraceLogger.LogError("Invalid MAC Address.", "EDUpgradeUtil", "Upgrade");
                return false;
            }
            if (RemoteIpAddress == 0)
            {
                TraceLogger.LogError("Invalid remote IP address.", "EDUpgradeUtil", "Upgrade");
                return false;
            }
            // The extension compare is case-sensitive, so "fw.EFW" is rejected.
            if (!File.Exists(FileName) || Path.GetExtension(FileName) != ".efw")
            {
                
                TraceLogger.LogError("Invalid firmware File name.", "EDUpgradeUtil", "Upgrade");
                return false;
            }

            // Per-run state is reset so a flag or percent left by an earlier run cannot leak into
            // this one.
            _ProgressPercent = 0;
            _UserAborted = false;

            // Starts the no-response watchdog before the blocking native call; if no progress
            // callback arrives within 120 s the upgrade is aborted. The interval is set again,
            // since an expiry of an earlier upgrade left it at 2 s.
            _CheckTimer.Interval = 120000;
            _CheckTimer.Enabled = true;

            UpdateCallBackDelegate cb = new UpdateCallBackDelegate(UpgradeProgressReport);

            if (OnMessage != null)
            {
                OnMessage("Waiting for device ...");
            }

			TraceLogger.LogUpgrade(_CurrentMAC + ": Upgrade File Name - " + FileName);
			
			// Blocks until the native upgrade ends; progress callbacks and timer expiries run
			// while it waits.
			Result = StartBOOTPUpdate(MAC, LocalIpAddress, RemoteIpAddress, FileName, cb);

			TraceLogger.LogUpgrade(_CurrentMAC + ": Update return with result code " + Result.ToString() + " (0 means success)");
			// Codes other than 0 to 6 leave ErrorMessage as it was after the previous call.
			switch (Result)
            {
                case 0:
                    this.ErrorMessage = "Upgraded successfully";
                    break;
                case 1:
                    this.ErrorMessage = "firmware file error";
                    break;
                case 2:
                    this.ErrorMessage = "BOOTP protocol error";
                    break;
                case 3:
                    this.ErrorMessage = "TFTP protocol error";
                    break;
                case 4:
                    this.ErrorMessage = "Magic packet error";
                    break;
				case 5:
					this.ErrorMessage = "The selected firmware does not match the device you intended to upgrade";
					break;
                case 6:
                    // Result 6 covers both a user cancel and a watchdog abort; _UserAborted tells
                    // them apart. It is cleared at the start of each upgrade.
                    this.ErrorMessage = _UserAborted ? "User aborted" : "Time out occurred due no communication with ED device";
                    break;
                default:

                    break;
            }
            if (Result != 0)
            {
                TraceLogger.LogUpgrade(_CurrentMAC + " - Error: " + this.ErrorMessage + ".", "Upgrade");
            }
            else
            {
                TraceLogger.LogUpgrade(_CurrentMAC + " - Upgraded Successfully.", "Upgrade");
            }

			m_bFirmwareDidNotMatchDevice = (Result == 5);

			// Both timers are stopped so neither can call AbortBOOTPUpdate against a later
			// upgrade.
			_CheckTimer.Enabled = false;
			_CountDownTimer.Enabled = false;
			TraceLogger.LogInfo("Upgrade finish.", "EDUpgradeUtil", "Upgrade");
            if (Result != 0)
            {
                return false;
            }
            return true;
        }

		/// <summary>
		/// Text for the last mapped result code; null until the native call has returned once.
		/// </summary>
		public string ErrorMessage
		{
			get;
			set;
		}

        /// <summary>
        /// The watchdog is disabled first so it does not also fire. The flag is set before the
        /// abort so the pending upgrade reports "User aborted".
        /// </summary>
        public void AbortUpdate()
        {
            _CheckTimer.Enabled = false;
            TraceLogger.LogUpgrade("Abort Upgrade process!!", "EDUpgradeUtil");
            _UserAborted = true;
            AbortBOOTPUpdate();
        }

        /// <summary>
        /// Any callback first stops the watchdog. A percent above zero or any text counts as
        /// progress: the text is forwarded, the countdown stops and the watchdog waits 60 s. A
        /// zero-percent callback with no text starts the countdown from 120 s; e.g. ("", 0) shows
        /// "... (Aborting in 120 seconds)". Exceptions are logged and not passed back into the
        /// native caller.
        /// </summary>
        private void UpgradeProgressReport([MarshalAs(UnmanagedType.LPWStr)]string Info, UInt32 ulPercent)
        {
            try
            {
                TraceLogger.LogVerbose("Upgrading....." + ulPercent.ToString() + "%", "EDUpgradeUtil", "UpgradeProgressReport");
                _CheckTimer.Enabled = false;
                _ProgressPercent = ulPercent;
                if (OnUpgradeProgress != null)
                {
                    OnUpgradeProgress(Info, ulPercent);
                }
                if (ulPercent > 0 || !string.IsNullOrEmpty(Info))
                {
                    if (OnMessage != null)
                    {
                        OnMessage(Info);
                    }
                    _CountDownTimer.Enabled = false;
                    _CheckTimer.Interval = 60000;
                }
                else
                {
                    _LastInfo = Info;
                    _CheckTimer.Interval = 120000;
                    // Repeated silent callbacks restart the count at 120 but announce it only when
                    // the countdown was not already running.
                    _CountDownValue = 120;

                    if(OnMessage != null && !_CountDownTimer.Enabled)
                    {
                        OnMessage(_LastInfo + "... (Aborting in " + _CountDownValue.ToString() + " seconds)");
                    }
                    _CountDownTimer.Enabled = true;
                    

                }
                // Re-enabling after the disable above restarts the watchdog's full interval from
                // this callback.
                _CheckTimer.Enabled = true;
            }
            catch (Exception ex)
            {
                TraceLogger.LogError(ex, "EDUpgradeUtil", "UpgradeProgressReport");
            }
        }

        private string _CurrentMAC = "";
        #endregion
        #region Event Handler
        /// <summary>
        /// Watchdog expiry: stops the countdown and aborts the native upgrade. The 2 s interval
        /// makes it keep re-aborting every 2 s until progress or Upgrade disables it; the next
        /// Upgrade sets 120 s again.
        /// </summary>
        private void _CheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _CountDownTimer.Enabled = false;
            _CheckTimer.Interval = 2000;
            // Lowers the priority of the timer thread that runs this handler before the abort
            // call.
            System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
            AbortBOOTPUpdate();
        }
        #endregion

        private IPAddress GetLocalIPAddress()
        {
            string strHostName = Dns.GetHostName();
            IPAddress[] addr = Dns.GetHostAddresses(strHostName);
            for (int n = 0; n < addr.Length; n++)
            {
                return addr[n];
            }
            return new IPAddress(new byte[4] );
        }
    }
}
