/*
 * Reads an update manifest whose JSON keys map onto a BoostIo section (an application release) and
 * a Firmware section (device firmware names and one archive link), with edUpdateInfo as the root.
 * For a given EDDevice, IsFirmwareUpdateAvailable first accepts a local firmware file and
 * otherwise compares the version names in the manifest with the device's current version.
 * IsBoostIOUpdateAvailable compares the manifest version with the running assembly's version.
 * GetFirmwareFile builds on the firmware check and returns either the local path or an entry
 * extracted from the downloaded archive. GetBoostIOSetupFile downloads and unpacks the setup
 * archive. Both download methods clear and reuse the same temp folder, so calling one discards
 * files left by the other, and most failures come back as false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Ionic.Zip;
using Newtonsoft.Json;

namespace cytaVel
{
    /// <summary>
    /// IsBoostIOUpdateAvailable reads Version as three dotted numbers, and GetBoostIOSetupFile
    /// reads Url as the link to a zip archive.
    /// </summary>
    public class BoostIo
    {
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("last-update")]
        public DateTime LastUpdate {get; set;}

        [JsonProperty("readme")]
        public string ReadMe {get;set;}
    }

    /// <summary>
    /// Each Versions entry is a firmware name that is matched by model prefix and type suffix; Url
    /// is a single archive expected to hold one .efw entry per name.
    /// </summary>
    public class Firmware
    {
        [JsonProperty("versions")]
        public List<string> Versions { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("lastupdate")]
        public DateTime LastUpdate { get; set; }

        [JsonProperty("readme")]
        public string ReadMe { get; set; }

    }

    /// <summary>
    /// Either section may be absent from the manifest and then stays null, which the availability
    /// checks treat as no update.
    /// </summary>
    public class edUpdateInfo
    {
        [JsonProperty("boost.io")]
        public BoostIo BoostIo { get; set; }

        [JsonProperty("firmware")]
        public Firmware Firmware { get; set; }

        /// <summary>
        /// On true, FirmwareFileName is either an existing local path or a bare version name from
        /// the manifest; GetFirmwareFile tells the two apart with File.Exists.
        /// </summary>
        public bool IsFirmwareUpdateAvailable(EDDevice ed, out string FirmwareFileName)
        {
            FirmwareFileName = "";

            // check there is any local file first(only one file is acceptable for now, since multiple files
            // might cause conflict in operation )

            string firmwarePath = EDDeviceUtil.LocalFirmwareUpdateFile();
            // A local file is checked before the manifest and regardless of
            // IsCheckDeviceFirmwareUpdate.
            if (!String.IsNullOrEmpty(firmwarePath) && File.Exists(firmwarePath))
            {
                // The string comparison is case-sensitive, so a ".FW" file takes the else branch.
                if (Path.GetExtension(firmwarePath) == ".fw")
                {
                    // If no matching file comes out of the .fw package, the method goes on to the
                    // manifest check instead of returning false.
                    if (EDDeviceUtil.GetFirmwareFileFromFW(firmwarePath, ed, out FirmwareFileName))
                        return true;
                }
                else
                {
                    // since EDUpgradeUtil does not support model extension
                    // so we have to make some changes
                    string model = ed.ModelNumber;

                    // 560, 582 and 593 are different from others, they only have T type
                    if (ed.ModelNumber.ToUpper() == "ED-560" || ed.ModelNumber.ToUpper() == "ED-582" || ed.ModelNumber.ToUpper() == "ED-593")
                        model = model + "T";
                    // is ED does not have T type, convert it to default type (R3)
                    else if (ed.FirmwareType == "T")
                        model = model + "R3";

                    // For example, "ED-560" is checked as "ED-560T", while another model whose
                    // FirmwareType is "T" is checked with "R3" appended.
                    if (EDUpgradeUtil.IsCorrectFirmwareFile(firmwarePath,model))
                    {
                        FirmwareFileName = firmwarePath;
                        return true;
                    }
                }
            }

            if (this.Firmware == null)
                return false;

            // This setting turns off only the manifest lookup; the local file check above still
            // runs.
            if (!EDDeviceUtil.IsCheckDeviceFirmwareUpdate())
                return false;

            // check if there is any firmware update file available

            try
            {
                // The first qualifying name in list order is returned, even if a later name is
                // newer; a null Versions list throws and ends in false.
                foreach (string name in this.Firmware.Versions)
                {
                    if (name.StartsWith(ed.ModelNumber + ed.ModelVariant))
                    {
                        int newMajor = 0;
                        int newMinor = 0;

                        int currentMajor = 0;
                        int currentMinor = 0;

                        // The firmware type must be the exact suffix; an empty FirmwareType
                        // matches every name.
                        if (name.EndsWith(ed.FirmwareType))
                        {
                            // For a name such as "ED-560-FW10.6T", major is 10, minor is 6 and
                            // type is "T".
                            System.Text.RegularExpressions.Regex reEDs = new System.Text.RegularExpressions.Regex(@"(?<product>[a-zA-Z]+)-(?<prodcode>\d+)-FW(?<major>\d+)\.(?<minor>\d+)(?<type>[a-zA-Z]*)");
                            System.Text.RegularExpressions.Match mEDs = reEDs.Match(name);

                            // A name that does not fit the pattern keeps 0.0 and can never count
                            // as newer.
                            if (mEDs.Success)
                            {
                                newMajor = int.Parse(mEDs.Groups["major"].Value);
                                newMinor = int.Parse(mEDs.Groups["minor"].Value);
                            }

                            // 10.6RP

                            System.Text.RegularExpressions.Regex reCurrent = new System.Text.RegularExpressions.Regex(@"(?<major>\d+)\.(?<minor>\d+)(?<type>[a-zA-Z]*)");
                            // The pattern can match anywhere in the string, so "10.6RP" gives 10
                            // and 6; a device version with no match counts as 0.0, so any parsed
                            // candidate above 0.0 is newer.
                            System.Text.RegularExpressions.Match mCurrent = reCurrent.Match(ed.FirmwareVersion);

                            if (mCurrent.Success)
                            {
                                currentMajor = int.Parse(mCurrent.Groups["major"].Value);
                                currentMinor = int.Parse(mCurrent.Groups["minor"].Value);
                            }

                            // The comparison is numeric: with current 10.6, candidate 10.12 is
                            // newer (12 > 6) and 9.20 is not.
                            if (newMajor > currentMajor || (newMajor == currentMajor && newMinor > currentMinor))
                            {
                                FirmwareFileName = name;
                                return true;
                            }
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse overflow from very long digit runs, a null FirmwareType or a null
                // FirmwareVersion all end here as "no update".
                return false;
            }

            return false;
        }

        public bool IsBoostIOUpdateAvailable(out string UpdateFileName)
        {
            UpdateFileName = "";

            if (this.BoostIo == null)
                return false;

            int major = 0;
            int minor = 0;
            int build = 0;

            try
            {
                System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"(?<cdmajor>\d+)\.(?<cdminor>\d+)\.(?<build>\d+)");
                System.Text.RegularExpressions.Match m = re.Match(this.BoostIo.Version);

                // A version string that does not match stays 0.0.0 and never beats the assembly
                // version.
                if (m.Success)
                {
                    major = int.Parse(m.Groups["cdmajor"].Value);
                    minor = int.Parse(m.Groups["cdminor"].Value);
                    build = int.Parse(m.Groups["build"].Value);
                }

                 // Compares major, then minor, then build; manifest 2.1.0 against assembly 2.0.15
                 // is newer because 1 > 0. The revision number is ignored.
                 if (major > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major ||
                    (major == System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major &&
                    minor > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor) ||
                    (major == System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major &&
                    minor == System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor  &&
                    build > System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build))
                 {
                     // The out value is the download URL, not a file name.
                     UpdateFileName = this.BoostIo.Url;
                     return true;
                 }
            }
            catch(Exception ex)
            {
                return false;
            }

            return false;
        }

        // This method needs a internet to work;
        public bool GetFirmwareFile(EDDevice ed, out string FirmwareFileFullPath)
        {
            FirmwareFileFullPath = "";
            string FirmwareFileName;

            // When the result is not a local file, the name is a manifest entry, and the archive
            // is searched for that name plus ".efw".
            if (IsFirmwareUpdateAvailable(ed, out FirmwareFileName))
            {
                if (File.Exists(FirmwareFileName))
                {
                    TraceLogger.LogInfoIgnoreTraceSwitch("Firmware file. Path:" + FirmwareFileName, "edUpdateInfo::GetFirmwareFile");
                    FirmwareFileFullPath = FirmwareFileName;
                    return true;
                }
                else
                {
                    TraceLogger.LogInfoIgnoreTraceSwitch("Downloading firmware file. url:" + Firmware.Url, "edUpdateInfo::GetFirmwareFile");

                    // For example, "ED-560-FW10.6T" becomes "ED-560-FW10.6T.efw"; it must equal an
                    // entry's full name exactly, including any folder prefix.
                    FirmwareFileName += ".efw";

                    ZipFile zip = null;
                    string path = System.IO.Path.GetTempPath();
                    path += "\\BoostIO\\";

                    try
                    {
                        // Errors while clearing the folder are ignored, so the download still runs
                        // even if older files remain.
                        try
                        {
                            if (System.IO.Directory.Exists(path))
                                System.IO.Directory.Delete(path, true);
                            System.IO.Directory.CreateDirectory(path);
                        }
                        catch (Exception ex)
                        { }

                        using (WebClient wc = new WebClient())
                        {
                            // The whole archive is downloaded on every call, whichever entry is
                            // needed.
                            wc.DownloadFile(Firmware.Url, path + "firmware.fw");
                        }

                        // The archive is disposed in finally, and this also happens on the early
                        // return from inside the loop.
                        zip = ZipFile.Read(path + "firmware.fw");

                        foreach (ZipEntry z in zip)
                        {
                            TraceLogger.LogInfoIgnoreTraceSwitch("firmware file got: " + z.FileName);

                            if (z.FileName == FirmwareFileName)
                            {
                                TraceLogger.LogInfoIgnoreTraceSwitch("Found require firmware file.");
                                z.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
                                z.Extract(path, ExtractExistingFileAction.OverwriteSilently);

                                // If no entry matches, the loop ends and the method falls through
                                // to return false with an empty path.
                                FirmwareFileFullPath = path + "\\" + FirmwareFileName;

                                return true;
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        return false;
                    }
                    finally
                    {
                        if (zip != null)
                            zip.Dispose();
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Expects BoostIo to be set, as it is after IsBoostIOUpdateAvailable returns true; the log
        /// line reads BoostIo.Url before the try block.
        /// </summary>
        public bool GetBoostIOSetupFile(out string SetupFileFullPath)
        {
            ZipFile zip = null;
            SetupFileFullPath = "";

            TraceLogger.LogInfoIgnoreTraceSwitch("Downloading firmware file. url:" + BoostIo.Url, "edUpdateInfo::GetBoostIOSetupFile");

            string path = System.IO.Path.GetTempPath();
            path += "\\BoostIO\\";

            try
            {
                try
                {
                    if (System.IO.Directory.Exists(path))
                        System.IO.Directory.Delete(path, true);
                    System.IO.Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {}

                using (WebClient wc = new WebClient())
                {
                    wc.DownloadFile(BoostIo.Url, path + "BoostIOSetup.zip");
                }

                zip = ZipFile.Read(path + "BoostIOSetup.zip");

                // Every entry is extracted into the shared folder, and files with the same name
                // are overwritten.
                foreach(ZipEntry z in zip)
                {
                        z.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
                        z.Extract(path, ExtractExistingFileAction.OverwriteSilently);
                }

                // The path is built, not looked up: true means the download and extraction
                // finished, and the caller relies on the archive holding Setup.exe at its root.
                SetupFileFullPath = path + "Setup.exe";

            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                if (zip != null)
                    zip.Dispose();
            }

            return true;
        }

    }

}
