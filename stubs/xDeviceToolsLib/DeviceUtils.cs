// Stand-in: replaces DeviceUtils, DeviceRegistryInfo, COMPortUtil, PortUtil and DeviceNotification
// of the Windows-only xDeviceToolsLib (a wrapper of SetupAPI, the configuration manager, the
// device registry keys, msports' COM name database and RegisterDeviceNotification).
// Windows' device manager is not here. Until a device store is added, no device node exists:
// device info sets are empty, lookups find nothing, changes fail and no notification is raised.
// GetHwIdFromInfFile does its real work: it parses the INF file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace xDeviceToolsLib
{
    public class DeviceUtils
    {
        public enum DeviceDriverStatusType
        {
            DEVICE_DISABLED,
            DriverStatus_Disabled,
            DriverStatus_HardwareError,
            DriverStatus_Working,
            DriverStatus_NotPresent,
        }

        private static readonly object _SetLock = new object();
        private static readonly HashSet<ulong> _OpenSets = new HashSet<ulong>();
        private static ulong _NextSet = 0x10000;

        /// <summary>
        /// SetupDiGetClassDevs: returns the handle of a new device info set holding the device
        /// nodes that match Flags (none exist here). Release it with
        /// Win32API.SetupDiDestroyDeviceInfoList.
        /// </summary>
        public UIntPtr CreateDeviceInfoSet(Win32API.DIGCF Flags)
        {
            lock (DeviceUtils._SetLock)
            {
                ulong handle = DeviceUtils._NextSet;
                DeviceUtils._NextSet += 0x10;
                DeviceUtils._OpenSets.Add(handle);
                return new UIntPtr(handle);
            }
        }

        internal static bool ReleaseDeviceInfoSet(UIntPtr DeviceInfoSet)
        {
            lock (DeviceUtils._SetLock)
            {
                return DeviceUtils._OpenSets.Remove(DeviceInfoSet.ToUInt64());
            }
        }

        /// <summary>
        /// The nodes of the set whose hardware IDs include HardwareID; a new list each call.
        /// </summary>
        public List<Win32API.DEVINFO_DATA> FindDeviceByHardwareID(UIntPtr DeviceInfoSet, string HardwareID)
        {
            return new List<Win32API.DEVINFO_DATA>();
        }

        /// <summary>
        /// Removes the node (DIF_REMOVE); false when it does not exist.
        /// </summary>
        public bool RemoveDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            return false;
        }

        public UInt32 GetNoOfChildDevices(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            return 0;
        }

        /// <summary>
        /// The device instance ID of the Index-th child of the node; "" when there is none.
        /// </summary>
        public string GetChildHardwareID(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData, uint Index)
        {
            return "";
        }

        /// <summary>
        /// SetupDiOpenDeviceInfo: fills DeviceInfoData (DevInst among others) for the node with
        /// that instance ID; false when there is none.
        /// </summary>
        public bool GetDeviceInfoDataFromDevInstId(UIntPtr DeviceInfoSet, ref string DeviceInstanceID, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            return false;
        }

        public DeviceDriverStatusType GetDeviceNodeStatus(Win32API.DEVINFO_DATA DeviceInfoData)
        {
            return this.GetDeviceNodeStatus(DeviceInfoData.DevInst);
        }

        /// <summary>
        /// CM_Get_DevNode_Status for the DevInst number; DriverStatus_NotPresent when no such
        /// node exists.
        /// </summary>
        public DeviceDriverStatusType GetDeviceNodeStatus(uint DevInst)
        {
            return DeviceDriverStatusType.DriverStatus_NotPresent;
        }

        /// <summary>
        /// Disables the node (DICS_DISABLE); false when it does not exist. The spelling is the
        /// library's.
        /// </summary>
        public bool DisbleDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            return false;
        }

        public bool EnableDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            return false;
        }

        /// <summary>
        /// The hardware IDs the INF file's model sections name: for each entry of [Manufacturer]
        /// ("%Mfg% = Models, NTamd64"), the lines of [Models] and of each decorated section
        /// ([Models.NTamd64]) are "description = install-section, hw-id[, compatible-id...]";
        /// every field after the install section is collected, %tokens% expanded from [Strings],
        /// in file order, without duplicates (compared case-insensitively). An unreadable or
        /// missing file gives an empty list.
        /// </summary>
        public List<string> GetHwIdFromInfFile(string InfFilePath)
        {
            List<string> ids = new List<string>();
            Dictionary<string, List<string>> sections = InfFile.Read(InfFilePath);
            if (sections == null)
            {
                return ids;
            }

            Dictionary<string, string> strings = InfFile.StringTable(sections);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in InfFile.Section(sections, "Manufacturer"))
            {
                string key;
                List<string> fields = InfFile.Fields(InfFile.ValueOf(line, out key), strings);
                if (fields.Count == 0 || fields[0].Length == 0)
                {
                    continue;
                }

                List<string> modelSections = new List<string>();
                modelSections.Add(fields[0]);
                for (int i = 1; i < fields.Count; i++)
                {
                    if (fields[i].Length > 0)
                    {
                        modelSections.Add(fields[0] + "." + fields[i]);
                    }
                }

                foreach (string modelSection in modelSections)
                {
                    foreach (string modelLine in InfFile.Section(sections, modelSection))
                    {
                        string description;
                        List<string> modelFields = InfFile.Fields(InfFile.ValueOf(modelLine, out description), strings);
                        if (description == null)
                        {
                            continue;
                        }
                        for (int i = 1; i < modelFields.Count; i++)
                        {
                            if (modelFields[i].Length > 0 && seen.Add(modelFields[i]))
                            {
                                ids.Add(modelFields[i]);
                            }
                        }
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Plain INF reading: sections by name (case-insensitive, repeated sections joined), lines
        /// without comments (';' outside quotes), joined where a line ends in '\', blank lines
        /// dropped.
        /// </summary>
        private static class InfFile
        {
            public static Dictionary<string, List<string>> Read(string path)
            {
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(path);
                }
                catch (Exception)
                {
                    return null;
                }

                Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                List<string> current = null;
                StringBuilder pending = new StringBuilder();
                foreach (string raw in lines)
                {
                    string line = InfFile.StripComment(raw).Trim();
                    if (line.EndsWith("\\"))
                    {
                        pending.Append(line.Substring(0, line.Length - 1));
                        continue;
                    }
                    pending.Append(line);
                    line = pending.ToString().Trim();
                    pending.Length = 0;

                    if (line.Length == 0)
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.IndexOf(']') > 0)
                    {
                        string name = line.Substring(1, line.IndexOf(']') - 1).Trim();
                        if (!sections.TryGetValue(name, out current))
                        {
                            current = new List<string>();
                            sections.Add(name, current);
                        }
                        continue;
                    }
                    if (current != null)
                    {
                        current.Add(line);
                    }
                }
                return sections;
            }

            public static List<string> Section(Dictionary<string, List<string>> sections, string name)
            {
                List<string> lines;
                if (sections.TryGetValue(name, out lines))
                {
                    return lines;
                }
                return new List<string>();
            }

            public static Dictionary<string, string> StringTable(Dictionary<string, List<string>> sections)
            {
                Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in InfFile.Section(sections, "Strings"))
                {
                    string key;
                    string value = InfFile.ValueOf(line, out key);
                    if (key != null && !strings.ContainsKey(key))
                    {
                        strings.Add(key, InfFile.Unquote(value));
                    }
                }
                return strings;
            }

            /// <summary>
            /// The part after the first '=' outside quotes, with the trimmed part before it in
            /// key; the whole line and a null key when there is no '='.
            /// </summary>
            public static string ValueOf(string line, out string key)
            {
                int at = InfFile.IndexOutsideQuotes(line, '=', 0);
                if (at < 0)
                {
                    key = null;
                    return line;
                }
                key = InfFile.Unquote(line.Substring(0, at));
                return line.Substring(at + 1);
            }

            /// <summary>
            /// The comma-separated fields of a value, trimmed, unquoted and %token%-expanded.
            /// </summary>
            public static List<string> Fields(string value, Dictionary<string, string> strings)
            {
                List<string> fields = new List<string>();
                int start = 0;
                while (true)
                {
                    int comma = InfFile.IndexOutsideQuotes(value, ',', start);
                    string field = comma < 0 ? value.Substring(start) : value.Substring(start, comma - start);
                    fields.Add(InfFile.Expand(InfFile.Unquote(field), strings));
                    if (comma < 0)
                    {
                        break;
                    }
                    start = comma + 1;
                }
                return fields;
            }

            private static string Expand(string text, Dictionary<string, string> strings)
            {
                StringBuilder result = new StringBuilder();
                int i = 0;
                while (i < text.Length)
                {
                    int end = text[i] == '%' ? text.IndexOf('%', i + 1) : -1;
                    if (end < 0)
                    {
                        result.Append(text[i]);
                        i++;
                        continue;
                    }
                    string token = text.Substring(i + 1, end - i - 1);
                    string replacement;
                    if (token.Length == 0)
                    {
                        result.Append('%');
                    }
                    else if (strings.TryGetValue(token, out replacement))
                    {
                        result.Append(replacement);
                    }
                    else
                    {
                        result.Append(text, i, end - i + 1);
                    }
                    i = end + 1;
                }
                return result.ToString();
            }

            private static string Unquote(string text)
            {
                text = text.Trim();
                if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
                {
                    return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
                }
                return text;
            }

            private static string StripComment(string line)
            {
                int at = InfFile.IndexOutsideQuotes(line, ';', 0);
                return at < 0 ? line : line.Substring(0, at);
            }

            private static int IndexOutsideQuotes(string text, char wanted, int start)
            {
                bool quoted = false;
                for (int i = start; i < text.Length; i++)
                {
                    if (text[i] == '"')
                    {
                        quoted = !quoted;
                    }
                    else if (text[i] == wanted && !quoted)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }
    }

    /// <summary>
    /// The parameters of one device node (its Device Parameters registry key and sub-keys such as
    /// "UI1", "UI2"...). Values are boxed UInt32 (REG_DWORD) or string (REG_SZ).
    /// </summary>
    public class DeviceRegistryInfo
    {
        private UIntPtr _DeviceInfoSet;
        private Win32API.DEVINFO_DATA _DeviceInfoData;

        public DeviceRegistryInfo(UIntPtr DeviceInfoSet, Win32API.DEVINFO_DATA DeviceInfoData)
        {
            this._DeviceInfoSet = DeviceInfoSet;
            this._DeviceInfoData = DeviceInfoData;
        }

        /// <summary>
        /// SPDRP_HARDWAREID of the node; empty when the node does not exist.
        /// </summary>
        public string[] HardwareIDs
        {
            get { return new string[0]; }
        }

        /// <summary>
        /// The value Name under SubKey ("" for the key itself); null when the node or the value
        /// does not exist.
        /// </summary>
        public object m_GetDeviceParameter(string Name, string SubKey)
        {
            return null;
        }

        /// <summary>
        /// Writes Value (UInt32 or string) as Name under SubKey; false when the node does not
        /// exist.
        /// </summary>
        public bool m_SetDeviceParameter(string Name, string SubKey, object Value)
        {
            return false;
        }
    }

    public class COMPortUtil
    {
        private UIntPtr _DeviceInfoSet;
        private Win32API.DEVINFO_DATA _DeviceInfoData;

        public COMPortUtil(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            this._DeviceInfoSet = DeviceInfoSet;
            this._DeviceInfoData = DeviceInfoData;
        }

        /// <summary>
        /// Renames the port node's COM name to NewPortName (PortName parameter and COM name
        /// database); Interactive lets it show messages owned by Owner. False when the port node
        /// does not exist or the change fails.
        /// </summary>
        public bool m_ChangeComNumber(string NewPortName, bool Interactive, IWin32Window Owner)
        {
            return false;
        }
    }

    /// <summary>
    /// The COM name database (ComDBOpen / ComDBGetCurrentPortUsage / ComDBClose).
    /// </summary>
    public class PortUtil
    {
        private const int _ComDBSize = 256;
        private const string _InUse = " (in use)";
        private bool _IsOpen;

        public bool OpenComDB()
        {
            this._IsOpen = true;
            return true;
        }

        /// <summary>
        /// "COM1".."COM256" in number order, each name claimed in the database followed by
        /// " (in use)"; CurrentPortName is listed even when outside that range. Empty when the
        /// database is not open. The database here holds no claims.
        /// </summary>
        public List<string> GetPortList(string CurrentPortName)
        {
            List<string> ports = new List<string>();
            if (!this._IsOpen)
            {
                return ports;
            }

            int current = PortUtil.PortNumber(CurrentPortName);
            for (int n = 1; n <= PortUtil._ComDBSize; n++)
            {
                ports.Add("COM" + n.ToString() + (this.IsClaimed(n) ? PortUtil._InUse : ""));
            }
            if (current > PortUtil._ComDBSize)
            {
                ports.Add("COM" + current.ToString() + (this.IsClaimed(current) ? PortUtil._InUse : ""));
            }
            return ports;
        }

        public void CloseComDB()
        {
            this._IsOpen = false;
        }

        private bool IsClaimed(int number)
        {
            return false;
        }

        private static int PortNumber(string portName)
        {
            int number;
            if (portName != null && portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(portName.Substring(3), out number))
            {
                return number;
            }
            return 0;
        }
    }

    /// <summary>
    /// RegisterDeviceNotification for device node changes. No device node changes here, so
    /// OnDeviceNodeChange is not raised.
    /// </summary>
    public class DeviceNotification
    {
        public delegate void OnDeviceNodeChangeHandler();

        public event OnDeviceNodeChangeHandler OnDeviceNodeChange;

        private IntPtr _WindowHandle = IntPtr.Zero;

        /// <summary>
        /// Registers the window that receives the notifications; true when registered.
        /// </summary>
        public bool Register(IntPtr WindowHandle)
        {
            this._WindowHandle = WindowHandle;
            return true;
        }

        internal void RaiseDeviceNodeChange()
        {
            OnDeviceNodeChangeHandler handler = this.OnDeviceNodeChange;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
