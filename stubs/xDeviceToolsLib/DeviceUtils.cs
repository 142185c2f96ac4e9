// Stand-in: replaces DeviceUtils, DeviceRegistryInfo, COMPortUtil, PortUtil and DeviceNotification
// of the Windows-only xDeviceToolsLib (a wrapper of SetupAPI, the configuration manager, the
// device registry keys, msports' COM name database and RegisterDeviceNotification), and the
// virtual COM bus driver whose nodes they handle. Windows' device manager is not here: the nodes,
// their parameters and the COM name database live in the file-backed DeviceStore (path from the
// environment variable EDMANAGER_DEVICE_STORE). GetHwIdFromInfFile parses the INF file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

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

        private const string _Started = "Started";
        private const string _Disabled = "Disabled";
        private const string _Problem = "Problem";

        private static readonly object _SetLock = new object();
        private static readonly Dictionary<ulong, Win32API.DIGCF> _OpenSets = new Dictionary<ulong, Win32API.DIGCF>();
        private static ulong _NextSet = 0x10000;

        /// <summary>
        /// SetupDiGetClassDevs: returns the handle of a new device info set over the store's
        /// nodes; with DIGCF_PRESENT it holds only nodes present in the device tree. Release it
        /// with Win32API.SetupDiDestroyDeviceInfoList.
        /// </summary>
        public UIntPtr CreateDeviceInfoSet(Win32API.DIGCF Flags)
        {
            lock (DeviceUtils._SetLock)
            {
                ulong handle = DeviceUtils._NextSet;
                DeviceUtils._NextSet += 0x10;
                DeviceUtils._OpenSets.Add(handle, Flags);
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

        private static bool PresentOnly(UIntPtr DeviceInfoSet)
        {
            lock (DeviceUtils._SetLock)
            {
                Win32API.DIGCF flags;
                return DeviceUtils._OpenSets.TryGetValue(DeviceInfoSet.ToUInt64(), out flags) && (flags & Win32API.DIGCF.DIGCF_PRESENT) != 0;
            }
        }

        private static Win32API.DEVINFO_DATA InfoData(XmlElement node)
        {
            Win32API.DEVINFO_DATA data = new Win32API.DEVINFO_DATA(true);
            data.DevInst = DeviceStore.DevInst(node);
            return data;
        }

        /// <summary>
        /// The nodes of the set whose hardware IDs include HardwareID (case-insensitive); a new
        /// list each call.
        /// </summary>
        public List<Win32API.DEVINFO_DATA> FindDeviceByHardwareID(UIntPtr DeviceInfoSet, string HardwareID)
        {
            bool presentOnly = DeviceUtils.PresentOnly(DeviceInfoSet);
            return DeviceStore.Read(root =>
            {
                List<Win32API.DEVINFO_DATA> found = new List<Win32API.DEVINFO_DATA>();
                foreach (XmlElement node in DeviceStore.Nodes(root))
                {
                    if ((!presentOnly || node.GetAttribute("Present") == "true")
                        && DeviceStore.HardwareIds(node).Exists(id => string.Equals(id, HardwareID, StringComparison.OrdinalIgnoreCase)))
                    {
                        found.Add(DeviceUtils.InfoData(node));
                    }
                }
                return found;
            });
        }

        /// <summary>
        /// SetupDiCreateDeviceInfo (DICD_GENERATE_ID) with SPDRP_HARDWAREID set to HardwareID, then
        /// DIF_REGISTERDEVICE: a new root-enumerated node "ROOT\&lt;ID&gt;\0000" (the first free
        /// number) that is registered but not present until InstallDevice. Added for EDDriverUtil.
        /// </summary>
        public bool CreateDevice(UIntPtr DeviceInfoSet, string HardwareID, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            if (string.IsNullOrEmpty(HardwareID))
            {
                return false;
            }
            string name = HardwareID.ToUpperInvariant();
            name = name.StartsWith(@"ROOT\") ? name.Substring(5) : name;
            string prefix = @"ROOT\" + name.Replace('\\', '_') + @"\";
            XmlElement created = null;
            DeviceStore.Change(root =>
            {
                int number = 0;
                while (DeviceStore.NodeByInstanceId(root, prefix + number.ToString("0000")) != null)
                {
                    number++;
                }
                created = DeviceStore.AddNode(root, prefix + number.ToString("0000"), "", HardwareID, false, DeviceUtils._Started);
                return true;
            });
            DeviceInfoData.DevInst = DeviceStore.DevInst(created);
            return true;
        }

        /// <summary>
        /// DIF_INSTALLDEVICE: the node joins the device tree and its driver starts. The virtual COM
        /// bus driver starts only when its "UI1" key holds MACAddress1, MACAddress2 and
        /// AddressToConnect; otherwise the node has a problem (CM_PROB_FAILED_START). False when the
        /// node does not exist. Added for EDDriverUtil.
        /// </summary>
        public bool InstallDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            uint devInst = DeviceInfoData.DevInst;
            return DeviceStore.Change(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                if (node == null)
                {
                    return false;
                }
                node.SetAttribute("Present", "true");
                node.SetAttribute("Status", DeviceUtils.StartStatus(node));
                return true;
            });
        }

        private static string StartStatus(XmlElement node)
        {
            if (node.GetAttribute("Parent") == "")
            {
                foreach (string name in new string[] { "MACAddress1", "MACAddress2", "AddressToConnect" })
                {
                    if (DeviceStore.GetValue(node, name, "UI1") == null)
                    {
                        return DeviceUtils._Problem;
                    }
                }
            }
            return DeviceUtils._Started;
        }

        /// <summary>
        /// What the bus driver does when a port is plugged into it: a started bus node reports a
        /// new child node (instance ID "&lt;HardwareID&gt;\&lt;bus number&gt;&amp;&lt;nn&gt;"), and the ports class
        /// installer claims the lowest free name in the COM name database for it and writes it as
        /// the child's PortName. False when the parent is missing, not started, or no name is
        /// free. Added for EDDriverUtil.
        /// </summary>
        public bool CreateChildDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA ParentInfoData, string HardwareID, ref Win32API.DEVINFO_DATA ChildInfoData)
        {
            uint parentInst = ParentInfoData.DevInst;
            XmlElement created = null;
            DeviceStore.Change(root =>
            {
                XmlElement parent = DeviceStore.NodeByDevInst(root, parentInst);
                if (parent == null || parent.GetAttribute("Present") != "true" || parent.GetAttribute("Status") != DeviceUtils._Started)
                {
                    return false;
                }
                string portName = PortUtil.FirstFreeName(root);
                if (portName == null)
                {
                    return false;
                }
                string parentId = parent.GetAttribute("InstanceId");
                string prefix = HardwareID.ToUpperInvariant() + @"\" + parentId.Substring(parentId.LastIndexOf('\\') + 1) + "&";
                int number = DeviceStore.Children(root, parent).Count + 1;
                while (DeviceStore.NodeByInstanceId(root, prefix + number.ToString("00")) != null)
                {
                    number++;
                }
                created = DeviceStore.AddNode(root, prefix + number.ToString("00"), parentId, HardwareID, true, DeviceUtils._Started);
                DeviceStore.ClaimComName(root, portName);
                DeviceStore.SetValue(created, "PortName", "", portName);
                return true;
            });
            if (created == null)
            {
                return false;
            }
            ChildInfoData.DevInst = DeviceStore.DevInst(created);
            return true;
        }

        /// <summary>
        /// Removes the node and its children (DIF_REMOVE); their COM names are released. False
        /// when it does not exist.
        /// </summary>
        public bool RemoveDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            uint devInst = DeviceInfoData.DevInst;
            return DeviceStore.Change(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                if (node == null)
                {
                    return false;
                }
                DeviceStore.RemoveNode(root, node);
                return true;
            });
        }

        public UInt32 GetNoOfChildDevices(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            uint devInst = DeviceInfoData.DevInst;
            return DeviceStore.Read(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                return node == null ? 0u : (uint)DeviceStore.Children(root, node).Count;
            });
        }

        /// <summary>
        /// The device instance ID of the Index-th child of the node; "" when there is none.
        /// </summary>
        public string GetChildHardwareID(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData, uint Index)
        {
            uint devInst = DeviceInfoData.DevInst;
            return DeviceStore.Read(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                if (node == null)
                {
                    return "";
                }
                List<XmlElement> children = DeviceStore.Children(root, node);
                return Index < children.Count ? children[(int)Index].GetAttribute("InstanceId") : "";
            });
        }

        /// <summary>
        /// SetupDiOpenDeviceInfo: fills DeviceInfoData (DevInst among others) for the node with
        /// that instance ID, present or not; false when there is none.
        /// </summary>
        public bool GetDeviceInfoDataFromDevInstId(UIntPtr DeviceInfoSet, ref string DeviceInstanceID, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            string instanceId = DeviceInstanceID;
            XmlElement node = DeviceStore.Read(root => DeviceStore.NodeByInstanceId(root, instanceId));
            if (node == null)
            {
                return false;
            }
            DeviceInfoData.DevInst = DeviceStore.DevInst(node);
            return true;
        }

        public DeviceDriverStatusType GetDeviceNodeStatus(Win32API.DEVINFO_DATA DeviceInfoData)
        {
            return this.GetDeviceNodeStatus(DeviceInfoData.DevInst);
        }

        /// <summary>
        /// CM_Get_DevNode_Status for the DevInst number: DEVICE_DISABLED for a disabled node
        /// (CM_PROB_DISABLED), DriverStatus_HardwareError for a node with another problem,
        /// DriverStatus_Working for a started one, DriverStatus_NotPresent when no such node is in
        /// the device tree.
        /// </summary>
        public DeviceDriverStatusType GetDeviceNodeStatus(uint DevInst)
        {
            return DeviceStore.Read(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, DevInst);
                if (node == null || node.GetAttribute("Present") != "true")
                {
                    return DeviceDriverStatusType.DriverStatus_NotPresent;
                }
                switch (node.GetAttribute("Status"))
                {
                    case DeviceUtils._Disabled:
                        return DeviceDriverStatusType.DEVICE_DISABLED;
                    case DeviceUtils._Problem:
                        return DeviceDriverStatusType.DriverStatus_HardwareError;
                    default:
                        return DeviceDriverStatusType.DriverStatus_Working;
                }
            });
        }

        /// <summary>
        /// Disables the node (DICS_DISABLE); false when it does not exist. The spelling is the
        /// library's.
        /// </summary>
        public bool DisbleDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            uint devInst = DeviceInfoData.DevInst;
            return DeviceStore.Change(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                if (node == null)
                {
                    return false;
                }
                node.SetAttribute("Status", DeviceUtils._Disabled);
                return true;
            });
        }

        /// <summary>
        /// Enables the node (DICS_ENABLE): its driver starts again, by the rule InstallDevice
        /// tells; false when it does not exist.
        /// </summary>
        public bool EnableDevice(UIntPtr DeviceInfoSet, ref Win32API.DEVINFO_DATA DeviceInfoData)
        {
            uint devInst = DeviceInfoData.DevInst;
            return DeviceStore.Change(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                if (node == null)
                {
                    return false;
                }
                node.SetAttribute("Status", DeviceUtils.StartStatus(node));
                return true;
            });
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
            get
            {
                uint devInst = this._DeviceInfoData.DevInst;
                return DeviceStore.Read(root =>
                {
                    XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                    return node == null ? new string[0] : DeviceStore.HardwareIds(node).ToArray();
                });
            }
        }

        /// <summary>
        /// The value Name under SubKey ("" for the key itself); null when the node or the value
        /// does not exist.
        /// </summary>
        public object m_GetDeviceParameter(string Name, string SubKey)
        {
            uint devInst = this._DeviceInfoData.DevInst;
            return DeviceStore.Read(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                return node == null ? null : DeviceStore.GetValue(node, Name, SubKey);
            });
        }

        /// <summary>
        /// Writes Value (UInt32, a non-negative Int32 or string) as Name under SubKey; false when
        /// the node does not exist or the value is of another type.
        /// </summary>
        public bool m_SetDeviceParameter(string Name, string SubKey, object Value)
        {
            uint devInst = this._DeviceInfoData.DevInst;
            if (Value is int && (int)Value >= 0)
            {
                Value = (uint)(int)Value;
            }
            if (!(Value is uint) && !(Value is string))
            {
                return false;
            }
            return DeviceStore.Change(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                if (node == null)
                {
                    return false;
                }
                DeviceStore.SetValue(node, Name, SubKey, Value);
                return true;
            });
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
        /// Renames the port node's COM name to NewPortName ("COM1".."COM256"): the old name is
        /// released in the COM name database, the new one claimed and written as PortName. A name
        /// that another port node holds is refused (Windows would ask; no dialog is shown here, so
        /// Interactive and Owner are not used). False when the port node does not exist, the name
        /// is not valid or is held by another port.
        /// </summary>
        public bool m_ChangeComNumber(string NewPortName, bool Interactive, IWin32Window Owner)
        {
            uint devInst = this._DeviceInfoData.DevInst;
            int number = PortUtil.PortNumber(NewPortName);
            if (number < 1 || number > PortUtil.ComDBSize)
            {
                return false;
            }
            string newName = "COM" + number.ToString(CultureInfo.InvariantCulture);
            return DeviceStore.Change(root =>
            {
                XmlElement node = DeviceStore.NodeByDevInst(root, devInst);
                string oldName = node == null ? null : DeviceStore.GetValue(node, "PortName", "") as string;
                if (oldName == null)
                {
                    return false;
                }
                foreach (XmlElement other in DeviceStore.Nodes(root))
                {
                    if (other != node && string.Equals(DeviceStore.GetValue(other, "PortName", "") as string, newName, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                DeviceStore.ReleaseComName(root, oldName);
                DeviceStore.ClaimComName(root, newName);
                DeviceStore.SetValue(node, "PortName", "", newName);
                return true;
            });
        }
    }

    /// <summary>
    /// The COM name database (ComDBOpen / ComDBGetCurrentPortUsage / ComDBClaimNextFreePort /
    /// ComDBClose) over the store's claimed names.
    /// </summary>
    public class PortUtil
    {
        internal const int ComDBSize = 256;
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
        /// database is not open.
        /// </summary>
        public List<string> GetPortList(string CurrentPortName)
        {
            List<string> ports = new List<string>();
            if (!this._IsOpen)
            {
                return ports;
            }

            List<string> claimed = DeviceStore.Read(root => DeviceStore.ClaimedComNames(root));
            int current = PortUtil.PortNumber(CurrentPortName);
            for (int n = 1; n <= PortUtil.ComDBSize; n++)
            {
                ports.Add(PortUtil.ListName(n, claimed));
            }
            if (current > PortUtil.ComDBSize)
            {
                ports.Add(PortUtil.ListName(current, claimed));
            }
            return ports;
        }

        public void CloseComDB()
        {
            this._IsOpen = false;
        }

        private static string ListName(int number, List<string> claimed)
        {
            string name = "COM" + number.ToString(CultureInfo.InvariantCulture);
            bool inUse = claimed.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return name + (inUse ? PortUtil._InUse : "");
        }

        /// <summary>
        /// ComDBClaimNextFreePort's choice: the lowest unclaimed name; null when all are claimed.
        /// </summary>
        internal static string FirstFreeName(XmlElement root)
        {
            for (int n = 1; n <= PortUtil.ComDBSize; n++)
            {
                string name = "COM" + n.ToString(CultureInfo.InvariantCulture);
                if (!DeviceStore.IsComNameClaimed(root, name))
                {
                    return name;
                }
            }
            return null;
        }

        internal static int PortNumber(string portName)
        {
            int number;
            if (portName != null && portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(portName.Substring(3), NumberStyles.None, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return 0;
        }
    }

    /// <summary>
    /// RegisterDeviceNotification for device node changes (WM_DEVICECHANGE, DBT_DEVNODES_CHANGED).
    /// Once registered, the store is looked at every second; when its Generation has moved (a
    /// change by this or another process), OnDeviceNodeChange is raised once on the registered
    /// window's thread, as a window message would arrive. A window that no longer exists gets
    /// nothing; with no window (IntPtr.Zero) the event is raised on a pool thread.
    /// </summary>
    public class DeviceNotification
    {
        public delegate void OnDeviceNodeChangeHandler();

        public event OnDeviceNodeChangeHandler OnDeviceNodeChange;

        private IntPtr _WindowHandle = IntPtr.Zero;
        private string _LastSeen;
        private System.Threading.Timer _Timer;

        /// <summary>
        /// Registers the window that receives the notifications; true when registered.
        /// </summary>
        public bool Register(IntPtr WindowHandle)
        {
            this._WindowHandle = WindowHandle;
            this._LastSeen = DeviceNotification.StoreState();
            if (this._Timer == null)
            {
                this._Timer = new System.Threading.Timer(this.Poll, null, 1000, 1000);
            }
            return true;
        }

        private static string StoreState()
        {
            try
            {
                return DeviceStore.StorePath + "#" + DeviceStore.Read(root => DeviceStore.Generation(root)).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void Poll(object state)
        {
            string now = DeviceNotification.StoreState();
            if (now == this._LastSeen)
            {
                return;
            }
            this._LastSeen = now;

            if (this._WindowHandle == IntPtr.Zero)
            {
                this.RaiseDeviceNodeChange();
                return;
            }
            Control window = Control.FromHandle(this._WindowHandle);
            if (window == null || window.IsDisposed || !window.IsHandleCreated)
            {
                this._Timer.Dispose();
                return;
            }
            try
            {
                window.BeginInvoke(new MethodInvoker(this.RaiseDeviceNodeChange));
            }
            catch (Exception)
            {
                // the window went away meanwhile
            }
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
