/*
 * Formats log lines and writes them through System.Diagnostics.Trace, gated by trace switches read
 * again on each call, or through a named TraceSource for upgrade entries. Each level method reads
 * one switch property (TraceError, TraceWarning, TraceInfo or TraceVerbose) and passes it as a
 * bool to WriteEntry, which stamps the time, thread id and type onto the line. When a function
 * name is given, it is joined to the module as "module::function()"; MonitorStuckInUpgrade logs
 * this way. LogSystemInfo queries WMI and the network helper for machine details and writes them
 * whatever the switch level. The only shared state is the static UpgradeTrace source and Trace's
 * global indent level.
 */
#region Namespace Declarations
using System;
using System.Diagnostics;
using System.Threading;
using System.Management;
using System.Windows.Forms;

using xDeviceToolsLib;
#endregion

namespace cytaVel
{
    public static class TraceLogger
    {
        /// <summary>
        /// Built once per process under this name, so its level and listeners come from the
        /// configuration entry with that name, not from the two trace switches.
        /// </summary>
        public static readonly TraceSource UpgradeTrace = new TraceSource("cytaVel.UpgradeTrace");

        #region Private Functions
        /// <summary>
        /// A new TraceSwitch is built on every log call, so level changes in configuration are read
        /// again each time.
        /// </summary>
        private static TraceSwitch GetTraceSwitch()
        {
            return new TraceSwitch("TraceLevelSwitch", "Application Switch");
        }
        private static TraceSwitch GetExceptionTraceSwitch()
        {
            // A separate switch name lets exception details be set to a different level than
            // ordinary messages.
            return new TraceSwitch("ExceptionTraceLevelSwitch", "Application Switch");
        }

        public static void LogError(string message, string module)
        {
            // TraceError is true at Error, Warning, Info and Verbose levels; for example, with the
            // switch at Warning, errors and warnings are written but info and verbose lines are
            // not.
            WriteEntry(GetTraceSwitch().TraceError, message, "Error", module);
        }

        public static void LogError(string message, string module, string function)
        {
            // With "MonitorStuckInUpgrade" and "Stop", the module column reads
            // "MonitorStuckInUpgrade::Stop()".
            WriteEntry(GetTraceSwitch().TraceError, message, "Error", module + "::" + function + "()");
        }

        /// <summary>
        /// Exception overloads with only a module use the separate exception switch; the overloads
        /// that take a function use the normal switch.
        /// </summary>
        public static void LogError(Exception ex, string module)
        {
            // The message and the stack trace go out as two separate lines with the same prefix,
            // and each line builds its own switch; ex must not be null, or the first line throws
            // before anything is written.
            WriteEntry(GetExceptionTraceSwitch().TraceError, ex.Message, "Error", module);
            WriteEntry(GetExceptionTraceSwitch().TraceError, ex.StackTrace, "Error", module);
        }

        public static void LogError(Exception ex, string module, string function)
        {
            // Unlike the two-argument overload, this one is gated by the ordinary switch, so its
            // output follows TraceLevelSwitch.
            WriteEntry(GetTraceSwitch().TraceError, ex.Message, "Error", module + "::" + function + "()");
            WriteEntry(GetTraceSwitch().TraceError, ex.StackTrace, "Error", module + "::" + function + "()");
        }

        public static void LogWarning(string message, string module)
        {
            // TraceWarning is true at Warning, Info and Verbose levels.
            WriteEntry(GetTraceSwitch().TraceWarning, message, "Warning", module);
        }

        public static void LogWarning(string message, string module, string function)
        {
            WriteEntry(GetTraceSwitch().TraceWarning, message, "Warning", module + "::" + function + "()");
        }

        public static void LogInfo(string message, string module)
        {
            WriteEntry(GetTraceSwitch().TraceInfo, message, "Info", module);
        }

        public static void LogInfo(string message)
        {
            // Writes the bare message, with no time, thread, type or module prefix.
            System.Diagnostics.Trace.WriteLineIf(GetTraceSwitch().TraceInfo, message);
        }

        /// <summary>
        /// Writes regardless of switch level; used by the system dump so it always reaches the
        /// listeners.
        /// </summary>
        public static void LogInfoIgnoreTraceSwitch(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }

        public static void LogInfoIgnoreTraceSwitch(string message, string module)
        {
            // Passing true gives the full WriteEntry prefix with no switch check.
            WriteEntry(true, message, "Info", module);
        }

        public static void LogInfo(string message, string module, string function)
        {
            WriteEntry(GetTraceSwitch().TraceInfo, message, "Info", module + "::" + function + "()");
        }

        public static void LogVerbose(string message, string module)
        {
            // TraceVerbose is true only when the switch is at Verbose, the most detailed level.
            WriteEntry(GetTraceSwitch().TraceVerbose, message, "Verbose", module);
        }

        public static void LogVerbose(string message, string module, string function)
        {
            WriteEntry(GetTraceSwitch().TraceVerbose, message, "Verbose", module + "::" + function + "()");
        }

        /// <summary>
        /// Line format: "yyyy-MM-dd HH:mm:ss- threadId - type - module - message", e.g. "2000-01-01
        /// 12:00:00- 7 - Info - M::F() - text".
        /// </summary>
        private static void WriteEntry(bool level, string message, string type, string module)
        {
            // The line is built before WriteLineIf is called, so formatting runs even when level
            // is false and nothing is written.
            Trace.WriteLineIf(level, string.Format("{0}- {1} - {2} - {3} - {4}", 
                                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                        Thread.CurrentThread.ManagedThreadId.ToString(),
                                        type, 
                                        module, 
                                        message ));
        }

        public static void LogSystemInfo()
        {
            // Numbers processors from 1 in the order WMI returns them.
            int nProcessor = 1;

            LogInfoIgnoreTraceSwitch("---------- System Infomation ------------------");

            try
            {
                ObjectQuery osQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectSearcher osSearcher = new ManagementObjectSearcher(osQuery);
                foreach (ManagementObject os in osSearcher.Get())
                {
                    // If either property is null, the runtime's version string is written instead
                    // of the WMI values.
                    if (os["Name"] != null && os["OSArchitecture"] != null)
                    {
                        // The WMI Name value holds the OS caption before the first '|'; the
                        // architecture is appended right after it with no separator.
                        LogInfoIgnoreTraceSwitch(string.Format("Operating System: {0}{1}",
                        os["Name"].ToString().Split('|')[0],
                        os["OSArchitecture"].ToString()));
                    }
                    else
                    {
                        LogInfoIgnoreTraceSwitch(string.Format("Operating System: {0}",
                        System.Environment.OSVersion.ToString()));
                    }
                }
            }
            catch (Exception)
            {
                // Falls back to the runtime's version string if the WMI query fails.
                LogInfoIgnoreTraceSwitch(string.Format("Operating System: {0}",
                    System.Environment.OSVersion.ToString()));
            }

            // Saved so the catch below can restore the indent level if an exception skips the
            // Unindent.
            int nIndentLevel = Trace.IndentLevel;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    LogInfoIgnoreTraceSwitch(string.Format("Processor {0}:", nProcessor.ToString()));
                    Trace.Indent();
                    // Prints lines such as "Processor 1: <name> (<speed>MHz) "; placeholder {2}
                    // takes the processor number.
                    LogInfoIgnoreTraceSwitch(string.Format("Processor {2}: {0} ({1}MHz) ",
                        queryObj["Name"].ToString(),
                        queryObj["MaxClockSpeed"].ToString(),
                        nProcessor.ToString(),
                        nProcessor.ToString()));

                    // A missing WMI property makes ToString throw, which ends the loop, so later
                    // processors are not logged.
                    LogInfoIgnoreTraceSwitch(string.Format("No of Core {1}: {0}",
                        queryObj["NumberOfCores"].ToString(), nProcessor.ToString()));
                    LogInfoIgnoreTraceSwitch(string.Format("No of Logical Processors {1}: {0}",
                        queryObj["NumberOfLogicalProcessors"].ToString(), nProcessor.ToString()));
                    Trace.Unindent();
                    ++nProcessor;
                }
            }
            catch (Exception)
            {
                // A value that could not be read skipped the Unindent above.
                Trace.IndentLevel = nIndentLevel;
            }


            try
            {
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

                foreach (ManagementObject mo in searcher.Get())
                {
                    
                    // Integer division by 1048576 (2^20) converts bytes to whole megabytes before
                    // the value is widened to double, e.g. 8589934592 bytes becomes 8192.
                    double physicalMemory = ulong.Parse(mo["totalphysicalmemory"].ToString()) / 1048576UL;
                    // The "0,0" format groups thousands by the current culture, so 8192 prints as
                    // "8,192" in a culture that uses comma grouping; any parse or WMI failure
                    // skips the line without a message.
                    LogInfoIgnoreTraceSwitch(string.Format("Total Physical Memory: {0:0,0} MB",
                       physicalMemory));
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The counter is reused to number network cards, starting again at 1.
                nProcessor = 1;
                // Each card gets a numbered header and then indented details; any exception ends
                // the listing, and the remaining cards are not logged.
                foreach (NetworkCard nic in NetworkUtil.GetIPEnabledNetworkCards())
                {
                    LogInfoIgnoreTraceSwitch(string.Format("NeworkCard: {0}", nProcessor.ToString()));
                    Trace.Indent();
                    LogInfoIgnoreTraceSwitch(string.Format("NeworkCard: {0}", nic.FriendlyName));
                    LogInfoIgnoreTraceSwitch(string.Format("MAC: {0}", nic.MacAddress));
                    LogInfoIgnoreTraceSwitch(string.Format("IP Address: {0}", nic.IP4Address));
                    LogInfoIgnoreTraceSwitch(string.Format("Subnet Mask: {0}", nic.NetworkMask));
                    LogInfoIgnoreTraceSwitch(string.Format("Default GateWay: {0}", nic.NetworkGateway));
                    Trace.Unindent();
                    ++nProcessor;
                }
            }
            catch (Exception)
            {
            }
            
            // The closing rule is written even if every section above failed.
            LogInfoIgnoreTraceSwitch("-----------------------------------------");
        }
        #endregion

        #region Upgrade TraceSource functions
        public static void LogUpgrade(string message)
        {
            // An empty module leaves that column blank, giving "... - Info -  - message".
            WriteUpgradeLogEntry(message, "Info", "");
        }

        public static void LogUpgrade(string message, string module)
        {
            WriteUpgradeLogEntry(message, "Info", module);
        }

        public static void LogUpgrade(string message, string module, string function)
        {
            WriteUpgradeLogEntry(message, "Info", module + "::" + function + "()");
        }

        /// <summary>
        /// Uses the same line format as WriteEntry, but always writes through the UpgradeTrace
        /// source rather than the trace switches.
        /// </summary>
        private static void WriteUpgradeLogEntry(string message, string type, string module)
        {
            // Written at Information level through the source, so it reaches only the listeners
            // set up for UpgradeTrace, and only if that source's level allows Information.
            UpgradeTrace.TraceInformation
            (
                string.Format("{0}- {1} - {2} - {3} - {4}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Thread.CurrentThread.ManagedThreadId.ToString(),
                type,
                module,
                message
                )
            );
        }
        
        #endregion
    }    
}
