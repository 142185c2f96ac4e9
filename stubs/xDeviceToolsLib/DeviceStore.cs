// Stand-in: the store behind the device-manager stand-in (DeviceUtils, DeviceRegistryInfo,
// COMPortUtil, PortUtil, DeviceNotification). It replaces what Windows keeps for them: the device
// tree (device nodes with instance IDs, DevInst numbers, hardware IDs, status and presence), each
// node's Device Parameters registry key with its sub-keys, and msports' COM name database.
// It is one XML file whose path the environment variable EDMANAGER_DEVICE_STORE names (default
// EDManager-devices.xml in the temp folder). Every access holds an in-process lock and an fcntl
// lock on "<store>.lock", so several threads and processes may share the file; a write goes to a
// temporary file that then replaces the store, and bumps the root's Generation attribute, which
// DeviceNotification watches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;

namespace xDeviceToolsLib
{
    internal static class DeviceStore
    {
        public const string PathVariable = "EDMANAGER_DEVICE_STORE";

        private static readonly object _ProcessLock = new object();

        public static string StorePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(DeviceStore.PathVariable);
                if (string.IsNullOrEmpty(path))
                {
                    path = Path.Combine(Path.GetTempPath(), "EDManager-devices.xml");
                }
                return path;
            }
        }

        /// <summary>
        /// Runs reader on the store's root element under the locks; nothing is written.
        /// </summary>
        public static T Read<T>(Func<XmlElement, T> reader)
        {
            T result = default(T);
            DeviceStore.Use(root =>
            {
                result = reader(root);
                return false;
            });
            return result;
        }

        /// <summary>
        /// Runs writer on the store's root element under the locks; when it returns true the store
        /// is saved with the next Generation. Returns what writer returned.
        /// </summary>
        public static bool Change(Func<XmlElement, bool> writer)
        {
            return DeviceStore.Use(writer);
        }

        private static bool Use(Func<XmlElement, bool> action)
        {
            string path = DeviceStore.StorePath;
            lock (DeviceStore._ProcessLock)
            {
                using (FileStream lockFile = DeviceStore.LockFile(path))
                {
                    try
                    {
                        XmlDocument doc = DeviceStore.Load(path);
                        if (!action(doc.DocumentElement))
                        {
                            return false;
                        }
                        long generation = DeviceStore.Generation(doc.DocumentElement) + 1;
                        doc.DocumentElement.SetAttribute("Generation", generation.ToString(CultureInfo.InvariantCulture));
                        string temp = path + ".tmp";
                        doc.Save(temp);
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        File.Move(temp, path);
                        return true;
                    }
                    finally
                    {
                        lockFile.Unlock(0, 1);
                    }
                }
            }
        }

        private static FileStream LockFile(string path)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            FileStream lockFile = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            while (true)
            {
                try
                {
                    lockFile.Lock(0, 1);
                    return lockFile;
                }
                catch (IOException)
                {
                    Thread.Sleep(20);
                }
            }
        }

        private static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(path))
            {
                doc.Load(path);
            }
            else
            {
                doc.AppendChild(doc.CreateElement("DeviceStore"));
            }
            return doc;
        }

        public static long Generation(XmlElement root)
        {
            long generation;
            long.TryParse(root.GetAttribute("Generation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out generation);
            return generation;
        }

        public static IEnumerable<XmlElement> Nodes(XmlElement root)
        {
            foreach (XmlElement node in root.SelectNodes("Node"))
            {
                yield return node;
            }
        }

        public static XmlElement NodeByDevInst(XmlElement root, uint devInst)
        {
            string text = devInst.ToString(CultureInfo.InvariantCulture);
            foreach (XmlElement node in DeviceStore.Nodes(root))
            {
                if (node.GetAttribute("DevInst") == text)
                {
                    return node;
                }
            }
            return null;
        }

        public static XmlElement NodeByInstanceId(XmlElement root, string instanceId)
        {
            foreach (XmlElement node in DeviceStore.Nodes(root))
            {
                if (string.Equals(node.GetAttribute("InstanceId"), instanceId, StringComparison.OrdinalIgnoreCase))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// The child nodes of node in the order the bus reported them.
        /// </summary>
        public static List<XmlElement> Children(XmlElement root, XmlElement node)
        {
            List<XmlElement> children = new List<XmlElement>();
            string parent = node.GetAttribute("InstanceId");
            foreach (XmlElement child in DeviceStore.Nodes(root))
            {
                if (string.Equals(child.GetAttribute("Parent"), parent, StringComparison.OrdinalIgnoreCase))
                {
                    children.Add(child);
                }
            }
            return children;
        }

        public static List<string> HardwareIds(XmlElement node)
        {
            List<string> ids = new List<string>();
            foreach (XmlElement id in node.SelectNodes("HardwareId"))
            {
                ids.Add(id.InnerText);
            }
            return ids;
        }

        public static uint DevInst(XmlElement node)
        {
            return uint.Parse(node.GetAttribute("DevInst"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A new node: the next DevInst number, the given instance ID, parent and hardware ID;
        /// Present says whether it is in the device tree (false: registered only, a phantom).
        /// </summary>
        public static XmlElement AddNode(XmlElement root, string instanceId, string parent, string hardwareId, bool present, string status)
        {
            long next;
            if (!long.TryParse(root.GetAttribute("NextDevInst"), NumberStyles.Integer, CultureInfo.InvariantCulture, out next) || next < 1)
            {
                next = 1;
            }
            root.SetAttribute("NextDevInst", (next + 1).ToString(CultureInfo.InvariantCulture));

            XmlElement node = root.OwnerDocument.CreateElement("Node");
            node.SetAttribute("InstanceId", instanceId);
            node.SetAttribute("DevInst", next.ToString(CultureInfo.InvariantCulture));
            node.SetAttribute("Parent", parent);
            node.SetAttribute("Present", present ? "true" : "false");
            node.SetAttribute("Status", status);
            XmlElement id = root.OwnerDocument.CreateElement("HardwareId");
            id.InnerText = hardwareId;
            node.AppendChild(id);
            root.AppendChild(node);
            return node;
        }

        /// <summary>
        /// Removes node and its children; the COM names their PortName held go back to the COM
        /// name database (as the ports class installer does on DIF_REMOVE).
        /// </summary>
        public static void RemoveNode(XmlElement root, XmlElement node)
        {
            foreach (XmlElement child in DeviceStore.Children(root, node))
            {
                DeviceStore.RemoveNode(root, child);
            }
            string portName = DeviceStore.GetValue(node, "PortName", "") as string;
            if (portName != null)
            {
                DeviceStore.ReleaseComName(root, portName);
            }
            root.RemoveChild(node);
        }

        /// <summary>
        /// A boxed UInt32 (REG_DWORD) or string (REG_SZ); null when there is no such value.
        /// </summary>
        public static object GetValue(XmlElement node, string name, string subKey)
        {
            XmlElement value = DeviceStore.FindValue(node, name, subKey);
            if (value == null)
            {
                return null;
            }
            if (value.GetAttribute("Type") == "REG_DWORD")
            {
                return uint.Parse(value.InnerText, CultureInfo.InvariantCulture);
            }
            return value.InnerText;
        }

        public static void SetValue(XmlElement node, string name, string subKey, object data)
        {
            XmlElement value = DeviceStore.FindValue(node, name, subKey);
            if (value == null)
            {
                value = node.OwnerDocument.CreateElement("Value");
                value.SetAttribute("Key", subKey);
                value.SetAttribute("Name", name);
                node.AppendChild(value);
            }
            if (data is uint)
            {
                value.SetAttribute("Type", "REG_DWORD");
                value.InnerText = ((uint)data).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                value.SetAttribute("Type", "REG_SZ");
                value.InnerText = (string)data;
                value.IsEmpty = ((string)data).Length == 0;
            }
        }

        private static XmlElement FindValue(XmlElement node, string name, string subKey)
        {
            foreach (XmlElement value in node.SelectNodes("Value"))
            {
                if (string.Equals(value.GetAttribute("Name"), name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(value.GetAttribute("Key"), subKey ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// The COM names claimed in the COM name database.
        /// </summary>
        public static List<string> ClaimedComNames(XmlElement root)
        {
            List<string> names = new List<string>();
            foreach (XmlElement claim in root.SelectNodes("ComName"))
            {
                names.Add(claim.InnerText);
            }
            return names;
        }

        public static bool IsComNameClaimed(XmlElement root, string name)
        {
            return DeviceStore.ClaimedComNames(root).Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }

        public static void ClaimComName(XmlElement root, string name)
        {
            if (!DeviceStore.IsComNameClaimed(root, name))
            {
                XmlElement claim = root.OwnerDocument.CreateElement("ComName");
                claim.InnerText = name;
                root.AppendChild(claim);
            }
        }

        public static void ReleaseComName(XmlElement root, string name)
        {
            List<XmlElement> claims = new List<XmlElement>();
            foreach (XmlElement claim in root.SelectNodes("ComName"))
            {
                if (string.Equals(claim.InnerText, name, StringComparison.OrdinalIgnoreCase))
                {
                    claims.Add(claim);
                }
            }
            claims.ForEach(claim => root.RemoveChild(claim));
        }
    }
}
