/*
 * Sends periodic printer telemetry in a single run. It reads a JSON device list from a registry
 * value and picks the entries that are due. Each due entry is matched to enumerated printers and
 * local print queues, and a text record is appended to WebgenDataManager.TelemetryDataString.
 * Device XML documents are added only when the matched printer answers a ping, and then
 * PostDataToPepto is called. After the loop, each due entry's date and count move forward, entries
 * with three sends are dropped, the list is written back or the value and scheduled task are
 * deleted, and the task start moves to the earliest remaining date. Every exit goes through
 * EndProcess, which waits one minute and then ends the process.
 */
using Ini;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Net;
using HPDiagnosticCoreLib;
using System.Text;
using System.Security.Cryptography;
using System.Xml;

namespace PSDrTelemetryWatch
{
    class Program
    {
        static void Main(string[] args)
        {
            // Initiate never returns normally, because every path through it ends in EndProcess,
            // which calls Environment.Exit.
            TelemetryWatch.Initiate();
        }
    }
}

namespace Ini
{
    /// <summary>
    /// Reads and writes ini values through the kernel32 profile-string calls, finding the file by
    /// searching a NetworkDevices folder under C:\ProgramData whose path contains modelName.
    /// </summary>
    public class IniFile
    {
        public string modelName;
        /// <summary>
        /// FindFirstFile returns this handle value of -1 when nothing matches the search pattern.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private IntPtr intSearchHandler = INVALID_HANDLE_VALUE;
        public IniFile(string ModelName)
        {
            modelName = ModelName;
        }

        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [System.Runtime.InteropServices.DllImport("kernel32", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// On success, FindFirstFile fills cFileName with the bare file name only, without the
        /// folder.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindFirstFile(string pFileName, ref PSDrTelemetryWatch.WIN32_FIND_DATA pFindFileData);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);


        public void IniWriteValue(string Section, string Key, string Value)
        {
            // Writes to the file that IniReadValue reads, or to the path modelName itself when
            // the NetworkDevices folder holds no *.ini file.
            string filePath = modelName;
            EnumerateFiles(modelName, ref filePath);
            // The profile API creates the file, section or key when absent, and a null Value
            // deletes the key instead of writing it.
            WritePrivateProfileString(Section, Key, Value, filePath);
        }

        public string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);
            string filePath = string.Empty;

            // The value is read from the first *.ini file that FindFirstFile returns under the
            // folder for this model. When no file is found, the method returns an empty string.
            bool fileFound = EnumerateFiles(modelName, ref filePath);
            if (fileFound)
            {
                // With a buffer size of 255, values longer than 254 characters come back cut
                // short, and a missing key yields the empty default.
                GetPrivateProfileString(Section, Key, "", temp, 255, filePath);
            }

            return temp.ToString();
        }

        /// <summary>
        /// Only the first match is used, so when the folder holds several *.ini files, which one is
        /// chosen depends on the order the file system returns them in.
        /// </summary>
        private bool EnumerateFiles(string modelName, ref string filePath)
        {
            PSDrTelemetryWatch.WIN32_FIND_DATA output = new PSDrTelemetryWatch.WIN32_FIND_DATA();
            IntPtr intSearchHandler = FindFirstFile(String.Format(@"C:\ProgramData\HP\{0}\NetworkDevices\*.ini", modelName), ref output);
            if (intSearchHandler == INVALID_HANDLE_VALUE)
            {
                return false;
            }
            // The folder is rebuilt around cFileName because the find data holds no directory
            // part.
            filePath = String.Format(@"C:\ProgramData\HP\{0}\NetworkDevices\{1}", modelName, output.cFileName);
            // The handle is closed only on the success path, because a failed search returns no
            // handle to close.
            FindClose(intSearchHandler);
            return true;
        }

    }
}

namespace PSDrTelemetryWatch
{
    public static class TelemetryWatch
    {
        /// <summary>
        /// Holds the full registry list, including entries that are not due, so
        /// UpdateRegistryDevice writes the untouched entries back along with the updated ones.
        /// </summary>
        private static List<TelemetryData> patchAppliedDevices = new List<TelemetryData>();
        public static void Initiate()
        {
            // This call must run first, because it also fills patchAppliedDevices, which the end
            // of this method updates and reschedules.
            List<TelemetryData> periodicTelemetryReqDevices = GetPeriodicTelemetryRequiredDeviceCollection();
            // Without internet access the task is kept, so a later scheduled run can try again;
            // only an empty due list removes the task.
            if (!DevicePing.IsInternetConnected() || !periodicTelemetryReqDevices.Any())
            {
                if (!periodicTelemetryReqDevices.Any())
                {
                    DeleteScheduler();
                }
                EndProcess();
            }

            // The queue list is read once and reused for port lookup and icon counts for every
            // device.
            List<PrintQueue> printQueueCollection = GetPrintQueueCollection();
            DeviceCollection collection = HPDeviceEnumerator.EnumerateHpPrinters();
            // The collection is null when enumeration threw on its first attempt in this process.
            if (null == collection)
            {
                EndProcess();
            }
            bool isRegistryUpdateNeeded = false;

            foreach (TelemetryData deviceData in periodicTelemetryReqDevices)
            {
                string periodicTelReqDeviceName = deviceData.DeviceName;
                string cachedSerialNo = deviceData.SerialNumber;
                string cachedQueueInstanceId = deviceData.QueueInstanceId;
                // Each device record opens with a version tag and the OS ReleaseId, which is empty
                // when the registry lookup fails.
                WebgenDataManager.TelemetryDataString.Append("Version 1.0.0.4 @ os_version_from_registry:" + RegistryReader.GetOSVersion() + " @");

                string deviceIp = string.Empty;
                IDevice deviceToUpdate = null;
                // The collection is indexed from 1, so the loop runs from 1 through Count
                // inclusive.
                for (int i = 1; i <= collection.Count; i++)
                {
                    IDevice device = (IDevice)collection[i];
                    String HpPrinterfriendlyName = device.FriendlyName;
                    String HpDeviceNameFromAutoTracker = GetNameOnlyFromPrinterName(HpPrinterfriendlyName);
                    string deviceQueueInstanceId = RegistryReader.GetQueueInstanceID(HpPrinterfriendlyName);

                    // A queue whose cleaned name contains FAX in any letter case is skipped before
                    // matching.
                    if (HpDeviceNameFromAutoTracker.ToUpper().Contains("FAX"))
                    {
                        continue;
                    }

                    // The match is by substring of the cleaned name, or by an equal queue instance
                    // ID when the cached entry has one. Several queues can match one cached device,
                    // so each match appends another line, and the last match becomes deviceToUpdate.
                    if (periodicTelReqDeviceName.Contains(HpDeviceNameFromAutoTracker) || (cachedQueueInstanceId != null && cachedQueueInstanceId == deviceQueueInstanceId))
                    {
                        deviceToUpdate = device;
                        // The print queue is found by exact FriendlyName; when none matches, the
                        // port falls back to device.Port.
                        PrintQueue printQueue = printQueueCollection.Where(x => x.Name == device.FriendlyName).FirstOrDefault();
                        string HPdeviceFriendlyName = !string.IsNullOrEmpty(device.ModelName) ? device.ModelName : device.FriendlyName;
                        string deviceportName = printQueue != null ? printQueue.QueuePort.Name : device.Port;
                        // When the device reports no ContainerID, it is read from the registry
                        // using the queue instance ID; with a null ID, that lookup gives null.
                        string containerID = !string.IsNullOrEmpty(device.ContainerID) ? device.ContainerID : RegistryReader.GetContainerId(deviceQueueInstanceId);
                        string hardwareID = !string.IsNullOrEmpty(device.HardwareID) ? device.HardwareID : RegistryReader.GetHardWareId(HpDeviceNameFromAutoTracker);
                        // The label is WSD, TCP_IPV6 or TCP_IPV4, or empty when there is no port
                        // name.
                        string typeOfIpAddress = DevicePing.CheckIpAddressType(deviceportName);
                        // deviceIp keeps the address of the last match and stays empty when
                        // nothing matched; Ping then returns false, so AddDeviceData is not called
                        // with a null device.
                        deviceIp = device.IPAddress;
                        WebgenDataManager.TelemetryDataString.Append("Printer Name: " + HPdeviceFriendlyName + " ,Port: " + typeOfIpAddress + " ,HardwareId: " + hardwareID + " ,ContainerId: " + containerID + ",QueueInstanceId:" + deviceQueueInstanceId + "# ");
                    }
                }
                int noOfIconsInPPM = 0;
                int noOfPrintNodes = RegistryReader.GetNoOfIconsForDeviceInRegistry(periodicTelReqDeviceName);
                // Counts local queues whose name contains the cleaned cached name, which can
                // include scan-only and copy queues.
                noOfIconsInPPM = printQueueCollection.Where(x => x.Name.Contains(GetNameOnlyFromPrinterName(periodicTelReqDeviceName))).Count();
                int noOfScanNodes = 0;
                if (noOfIconsInPPM > 0)
                {
                    // Example: 3 icons and 2 print nodes give 3 − 2 + 1 = 2 scan nodes; with 0
                    // icons, the count stays 0 whatever the print-node count is.
                    noOfScanNodes = noOfIconsInPPM - noOfPrintNodes + 1;
                }
                // NoOfUpdates + 1 is the send number that this run will record once
                // UpdateRegistryDevice increments the count.
                WebgenDataManager.TelemetryDataString.Append("@DataSentCount:" + (deviceData.NoOfUpdates + 1) + " @Number Of Icons: " + noOfIconsInPPM + " @Number Of Print Nodes:" + noOfPrintNodes + "  @Number of Scan Nodes:" + noOfScanNodes);
                WebgenDataManager.TelemetryDataString.Append("@Cached QueueName:" + periodicTelReqDeviceName + "@Cached SN:" + cachedSerialNo + "@Cached QueueInstanceId: " + cachedQueueInstanceId);

                if (DevicePing.Ping(deviceIp))
                {
                    HPDeviceEnumerator.AddDeviceData(deviceToUpdate);
                }
                // A post happens for every due entry, even when no printer matched it and only the
                // cached fields were appended.
                WebgenDataManager.PostDataToPepto();
                isRegistryUpdateNeeded = true;
            }

            if (isRegistryUpdateNeeded)
            {
                // UpdateRegistryDevice runs first, so ReSchedule sees the new dates and no longer
                // sees entries that reached three sends.
                UpdateRegistryDevice(patchAppliedDevices);
                ReSchedule(patchAppliedDevices);
            }
            EndProcess();
        }


        /// <summary>
        /// Example: an entry last updated on day 0 with NoOfUpdates of 2 becomes due on day 15,
        /// because only dates are compared; with NoOfUpdates of 3 it is never picked. Entries at
        /// DateTime.MinValue are never due.
        /// </summary>
        private static List<TelemetryData> GetPeriodicTelemetryRequiredDeviceCollection()
        {
            List<TelemetryData> list = new List<TelemetryData>();
            patchAppliedDevices = RegistryReader.GetPatchAppliedDevices();
            foreach (TelemetryData obj in patchAppliedDevices)
            {
                DateTime updateTime = obj.LastUpdatedTime;
                if (updateTime == DateTime.MinValue)
                {
                    continue;
                }

                if (updateTime.AddDays(15).Date <= DateTime.Now.Date && obj.NoOfUpdates < 3)
                {
                    list.Add(obj);
                }
            }
            return list;
        }

        /// <summary>
        /// Example: "Scan Only - Office 123 (Network)" becomes " Office 123 ", since surrounding
        /// spaces are kept. This runs the same steps as RegistryReader.GetNameOnlyFromPrinterName.
        /// </summary>
        public static string GetNameOnlyFromPrinterName(string printername)
        {
            printername = printername.Replace("Scan Only -", "");
            printername = printername.Replace("-DO NOT DELETE", "");
            printername = printername.Replace("DO NOT DELETE - Needed for", "");
            printername = printername.Replace("(NET)", "");
            printername = printername.Replace("(Network)", "");
            // Only a single digit matches, so "(Copy 1)" is removed while "(Copy 12)" is kept.
            printername = Regex.Replace(printername, @"\(Copy [0-9]\)", "");
            return printername;
        }

        public static List<PrintQueue> GetPrintQueueCollection()
        {
            // Returns a snapshot of the queues that the local print server lists at the time of
            // the call.
            LocalPrintServer localPrintServer = new LocalPrintServer();
            return new List<PrintQueue>(localPrintServer.GetPrintQueues());
        }

        /// <summary>
        /// Returns true for the first matching entry that is at least 15 days old and copies its
        /// NoOfUpdates into iTelemetrySentCount; unlike the due-list filter, it does not check the
        /// three-send limit. On false, iTelemetrySentCount is left unchanged.
        /// </summary>
        public static bool IsUpdateNeededForDevice(List<TelemetryData> PatchAppliedDevices, String FriendlyName, ref int iTelemetrySentCount)
        {
            if (PatchAppliedDevices.Any(x => x.DeviceName.Contains(FriendlyName)))
            {
                foreach (TelemetryData obj in PatchAppliedDevices.Where(x => x.DeviceName.Contains(FriendlyName)))
                {
                    DateTime updateTime = obj.LastUpdatedTime;
                    if (updateTime == DateTime.MinValue)
                    {
                        continue;
                    }
                    if (updateTime.AddDays(15).Date <= DateTime.Now.Date)
                    {
                        iTelemetrySentCount = obj.NoOfUpdates;
                        return true;
                    }
                }
            }
            return false;
        }

        public static void DeleteScheduler()
        {
            TaskService taskService = new TaskService();
            // FindTask searches all folders, but the deletion targets the root folder.
            if (taskService.FindTask(Constants.PSDr_TELEMETRYWATCH_SCHEDULER, true) != null)
            {
                taskService.GetFolder("\\").DeleteTask(Constants.PSDr_TELEMETRYWATCH_SCHEDULER, true);
            }
        }

        /// <summary>
        /// The trigger start is set to the earliest LastUpdatedTime itself, with no 15 days added.
        /// Example: entries dated day 3 and day 10 give a start boundary of day 3.
        /// </summary>
        public static void ReSchedule(List<TelemetryData> PatchAppliedDevices)
        {
            if (!PatchAppliedDevices.Any())
            {
                return;
            }
            DateTime minDate = PatchAppliedDevices.Min(x => x.LastUpdatedTime);

            TaskService ts = new TaskService();

            var mytask = ts.FindTask(Constants.PSDr_TELEMETRYWATCH_SCHEDULER, true);
            if (mytask == null)
            {
                // When the task no longer exists, nothing is created, so rescheduling only adjusts
                // an existing registration.
                return;
            }
            TaskDefinition td = mytask.Definition;

            // Only the first trigger of the task definition is changed.
            td.Triggers.FirstOrDefault().StartBoundary = minDate;

            // The definition is registered again in the root folder with no stored credentials or
            // logon type.
            ts.GetFolder("\\").RegisterTaskDefinition(Constants.PSDr_TELEMETRYWATCH_SCHEDULER, td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.None, null);
        }

        /// <summary>
        /// Example: a due entry with NoOfUpdates of 2 gets today's date and a count of 3, so the
        /// RemoveAll below drops it. Entries that are not yet due keep their values.
        /// </summary>
        public static void UpdateRegistryDevice(List<TelemetryData> PatchAppliedDevices)
        {
            foreach (TelemetryData obj in PatchAppliedDevices)
            {
                DateTime updateTime = obj.LastUpdatedTime;
                if (updateTime == DateTime.MinValue)
                {
                    continue;
                }
                if (updateTime.AddDays(15).Date <= DateTime.Now.Date)
                {
                    obj.LastUpdatedTime = DateTime.Now.Date;
                    obj.NoOfUpdates += 1;
                }
            }

            // The removal applies to every entry, not only the ones updated here.
            PatchAppliedDevices.RemoveAll(x => x.NoOfUpdates >= 3);

            // With no entries left, both the task and the registry value are removed, so a later
            // run finds nothing due.
            if (!PatchAppliedDevices.Any())
            {
                DeleteScheduler();
                RegistryReader.DeleteRegName(Registry.LocalMachine, Constants.REGPATH_NAME, Constants.PSDr_TELEMETRY_PATCH_APPLIED_DEVICES);
            }
            else
            {
                RegistryReader.SetPatchAppliedDevices(PatchAppliedDevices);
            }
        }

        public static void EndProcess()
        {
            // Every exit path waits one minute before ending the process with code 0.
            Thread.Sleep(new TimeSpan(0, 1, 0));
            Environment.Exit(0);
        }
    }

    public static class HPDeviceEnumerator
    {
        /// <summary>
        /// Keeps the result of the last successful enumeration; a failed attempt leaves the
        /// previous value in place.
        /// </summary>
        public static DeviceCollection DeviceCollection
        {
            get;
            set;
        }

        public static DeviceCollection EnumerateHpPrinters()
        {
            IHPDeviceEnumerator hpDeviceEnumerator = new HPDeviceEnumeratorClass();
            try
            {
                DeviceCollection = hpDeviceEnumerator.StartEnumeration();
            }

            catch (Exception ex)
            {
                // Enumeration errors are only written to the console, and the method still returns
                // the property's current value.
                Console.Write(ex.Message);
            }
            return DeviceCollection;
        }


        /// <summary>
        /// Created on the first AddDeviceData call and reused for later devices in the same
        /// process.
        /// </summary>
        private static IHardwareDiagnosticCore _hardwareDiagnose;
        public static void AddDeviceData(IDevice device)
        {
            String response = string.Empty;
            if (_hardwareDiagnose == null)
            {
                _hardwareDiagnose = new CoHardwareDiagnosticCoreClass();
            }
            // Any exception stops the remaining document requests, while the dictionary entries
            // added before it stay in place.
            try
            {
                _hardwareDiagnose.GetAdvancedPrinterData(device, AdvInfoActionType.AdvInfoActionAll);
                // response is reused for each document, so each dictionary entry gets the text of
                // the call just made.
                _hardwareDiagnose.GetDeviceXml(Constants.ProdConfigXmlPath, device, out response);
                // The product fields are parsed from the configuration document before the raw
                // text and its hash are stored.
                ParseProductInfo(response);
                WebgenDataManager._ledmDict.Add("dev_ledm_productconfigdyn", response);
                WebgenDataManager._ledmDict.Add("dev_ledm_productconfigdyn_sha1", SHA1Encryption(response));
                _hardwareDiagnose.GetDeviceXml(Constants.ProdUsageXmlPath, device, out response);
                WebgenDataManager._ledmDict.Add("dev_ledm_productusagedyn", response);
                WebgenDataManager._ledmDict.Add("dev_ledm_productusagedyn_sha1", SHA1Encryption(response));
                _hardwareDiagnose.GetDeviceXml(Constants.ConsumableConfigXmlPath, device, out response);
                WebgenDataManager._ledmDict.Add("dev_ledm_consumableconfigdyn", response);
                WebgenDataManager._ledmDict.Add("dev_ledm_consumableconfigdyn_sha1", SHA1Encryption(response));
                _hardwareDiagnose.GetDeviceXml(Constants.ProdLogXmlPath, device, out response);
                WebgenDataManager._ledmDict.Add("dev_ledm_productlogsdyn", response);
                WebgenDataManager._ledmDict.Add("dev_ledm_productlogsdyn_sha1", SHA1Encryption(response));
            }
            catch (Exception ex)
            {
               
            }
        }

        private static void ParseProductInfo(string productConfigXml)
        {
            try
            {
                string value = "unknown";
                XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch DTDs or external entities that the
                // device XML refers to.
                doc.XmlResolver = null;
                doc.LoadXml(productConfigXml);
                // These two entries are added once the XML loads, even when none of the product
                // fields below are found.
                WebgenDataManager._ledmDict.Add("schema", "dev_detail_ledm/1.1.0");
                WebgenDataManager._ledmDict.Add("dev_biid", "unknown");
                XmlNamespaceManager xmlNsMgr = new XmlNamespaceManager(doc.NameTable);
                xmlNsMgr.AddNamespace("dd", "http://www.hp.com/schemas/imaging/con/dictionaries/1.0/");
                xmlNsMgr.AddNamespace("prdcfgdyn2", "http://www.hp.com/schemas/imaging/con/ledm/productconfigdyn/2009/03/16");
                xmlNsMgr.AddNamespace("prdcfgdyn", "http://www.hp.com/schemas/imaging/con/ledm/productconfigdyn/2007/11/05");
                if (doc.HasChildNodes)
                {
                    // Each field is tried first under the 2009 root namespace, then under the 2007
                    // one. The fallback runs when the first lookup finds no node or empty text.
                    // When neither finds a node, the value stays "unknown".
                    XmlNode node = doc.SelectSingleNode("/prdcfgdyn2:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:MakeAndModelBase", xmlNsMgr);
                    if (node != null)
                    {
                        value = node.InnerText;
                    }
                    if (node == null || string.IsNullOrEmpty(value))
                    {
                        node = doc.SelectSingleNode("/prdcfgdyn:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:MakeAndModelBase", xmlNsMgr);
                        if (node != null)
                        {
                            value = node.InnerText;
                        }
                    }
                    WebgenDataManager._ledmDict.Add("dev_modelname", value);

                    // The value is reset to "unknown" before each field, so a missing node does
                    // not carry over the previous field's text.
                    value = "unknown";
                    node = doc.SelectSingleNode("/prdcfgdyn2:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:ProductNumber", xmlNsMgr);
                    if (node != null)
                    {
                        value = node.InnerText;
                    }
                    if (node == null || string.IsNullOrEmpty(value))
                    {
                        node = doc.SelectSingleNode("/prdcfgdyn:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:ProductNumber", xmlNsMgr);
                        if (node != null)
                        {
                            value = node.InnerText;
                        }
                    }
                    WebgenDataManager._ledmDict.Add("dev_productnumber", value);

                    value = "unknown";
                    node = doc.SelectSingleNode("/prdcfgdyn2:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:Version/dd:Revision", xmlNsMgr);
                    if (node != null)
                    {
                        value = node.InnerText;
                    }
                    if (node == null || string.IsNullOrEmpty(value))
                    {
                        node = doc.SelectSingleNode("/prdcfgdyn:ProductConfigDyn/prdcfgdyn:ProductInformation/dd:Version/dd:Revision", xmlNsMgr);
                        if (node != null)
                        {
                            value = node.InnerText;
                        }
                    }
                    WebgenDataManager._ledmDict.Add("dev_fwrev", value);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Example: a 20-byte SHA-1 hash becomes 40 uppercase hex characters, and a byte of 10 is
        /// written as "0A". Null or empty input returns Constants.UNKNOWN_STRING.
        /// </summary>
        public static String SHA1Encryption(String XMLcontent)
        {
            String SHA1OutputResult = Constants.UNKNOWN_STRING;
            try
            {
                if (!String.IsNullOrEmpty(XMLcontent))
                {
                    using (SHA1Managed SHA1 = new SHA1Managed())
                    {
                        // The text is hashed as UTF-8 bytes, so the same XML always gives the same
                        // hash.
                        byte[] hash = SHA1.ComputeHash(Encoding.UTF8.GetBytes(XMLcontent));
                        StringBuilder Result = new StringBuilder(hash.Length * 2);
                        foreach (byte value in hash)
                        {
                            Result.Append(value.ToString("X2"));
                        }
                        SHA1OutputResult = Result.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
              
            }
            return SHA1OutputResult;
        }
    }

    public static class DevicePing
    {
        /// <summary>
        /// Sends up to three echo requests with a 5000 ms timeout each and stops at the first
        /// success. Example: two failures and then a success return true, while three failures
        /// return false. An empty address or any exception also returns false.
        /// </summary>
        public static bool Ping(string csdeviceIPAddress)
        {
            bool bstatus = false;
            try
            {
                if (!string.IsNullOrEmpty(csdeviceIPAddress))
                {
                    Ping pingSender = new Ping();
                    PingReply reply;
                    int tryCount = 0;
                    do
                    {
                        reply = pingSender.Send(csdeviceIPAddress, 5000);
                        tryCount++;
                    } while (tryCount != 3 && (reply.Status != IPStatus.Success));

                    if (reply.Status == IPStatus.Success)
                    {
                        bstatus = true;
                    }
                }
            }
            catch (Exception ex)
            {
                
            }
            return bstatus;
        }

        /// <summary>
        /// Success means the stream for the configured ConnectivityCheckUrl opened; nothing is
        /// read. A missing setting passes null to OpenRead, which throws, so the result is false.
        /// </summary>
        public static bool IsInternetConnected()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                using (webClient.OpenRead(System.Configuration.ConfigurationManager.AppSettings["ConnectivityCheckUrl"]))
                    return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Example: a port name containing "wsd" in any letter case gives WSD. Otherwise the first
        /// three characters are dropped and colons are counted: exactly five gives TCP_IPV6, and
        /// any other count, zero included, gives TCP_IPV4.
        /// </summary>
        public static string CheckIpAddressType(string portName)
        {
            string ipType = string.Empty;
            if (string.IsNullOrEmpty(portName))
            {
                return ipType;
            }
            if (portName.ToLower().Contains("wsd"))
            {
                ipType = "WSD";
                return ipType;
            }
            // Remove(0, 3) throws when the port name has fewer than three characters, and no
            // handler is present here.
            int count = portName.Remove(0, 3).Count(x => x == ':');
            if (5 == count)
            {
                ipType = "TCP_IPV6";
            }
            else
            {
                ipType = "TCP_IPV4";
            }
            return ipType;
        }
    }


    /// <summary>
    /// Every lookup here goes through Registry.LocalMachine, using the relative paths held in
    /// Constants.
    /// </summary>
    public static class RegistryReader
    {
        /// <summary>
        /// A missing value gives an empty list, and JSON that fails to parse is caught and also
        /// gives an empty list.
        /// </summary>
        public static List<TelemetryData> GetPatchAppliedDevices()
        {
            List<TelemetryData> list = new List<TelemetryData>();
            try
            {
                object regobj = GetRegValue(Registry.LocalMachine, Constants.REGPATH_NAME, Constants.PSDr_TELEMETRY_PATCH_APPLIED_DEVICES);
                if (regobj != null)
                {
                    list = JsonConvert.DeserializeObject<List<TelemetryData>>((string)regobj);
                }
            }
            catch (Exception ex)
            {

            }
            return list;
        }

        /// <summary>
        /// Returns null when the printer's key or its QueueInstanceId value is absent.
        /// </summary>
        internal static string GetQueueInstanceID(string friendlyName)
        {
            string str = null;
            string subKey = Constants.Printers + friendlyName;
            object regValue = GetRegValue(Registry.LocalMachine, subKey, Constants.QueueInstanceId);
            if (regValue != null)
            {
                str = (string)regValue;
            }
            return str;
        }

        internal static string GetOSVersion()
        {
            string osString = string.Empty;
            try
            {
                // A missing value gives the empty default; a missing key makes GetValue return
                // null, so ToString throws, the exception is caught, and an empty string is
                // returned.
                osString = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "").ToString();
            }
            catch (Exception ex)
            {

            }
            return osString;
        }

        public static string GetContainerId(string queueInstanceId)
        {
            string id = null;
            try
            {
                // A null queue instance ID skips the lookup and returns null.
                if (queueInstanceId != null)
                {
                    id = (string)GetRegValue(Registry.LocalMachine, Constants.REGISTRY_SWD_PRNTENUM + queueInstanceId, Constants.REGISTRY_VAR_CONTAINER_ID);
                }
            }
            catch (Exception ex)
            {
                
            }
            return id;
        }

        public static string GetHardWareId(string friendlyName)
        {
            string id = null;
            try
            {
                // The hardware ID is read from the PnPData subkey under the printer's own key.
                string subKey = Constants.Printers + friendlyName + @"\" + Constants.PNP_DATA;
                object regValue = GetRegValue(Registry.LocalMachine, subKey, Constants.REGISTRY_VAR_Hardware_ID);
                if (regValue != null)
                {
                    id = (string)regValue;
                }
            }
            catch (Exception ex)
            {
               
            }
            return id;
        }

        public static void SetPatchAppliedDevices(List<TelemetryData> deviceData)
        {
            // The whole list is written as a single string value, replacing whatever was stored
            // before.
            string jsonString = JsonConvert.SerializeObject(deviceData);
            SetRegistryValue(Registry.LocalMachine, Constants.REGPATH_NAME, Constants.PSDr_TELEMETRY_PATCH_APPLIED_DEVICES, jsonString, RegistryValueKind.String);
        }

        private static RegistryKey CheckForRegistrySubKey(RegistryKey key, string subKey)
        {
            // The key is opened writable, so reads through this helper also need write access; a
            // missing key gives null.
            return key.OpenSubKey(subKey, true);
        }

        private static object GetRegValue(RegistryKey key, string subKey, string keyName)
        {
            object value = null;
            RegistryKey subkey = CheckForRegistrySubKey(key, subKey);
            if (subkey != null)
            {
                // The subkey is closed after a single value is read.
                value = subkey.GetValue(keyName);
                subkey.Close();
            }
            return value;
        }

        private static void SetRegistryValue(RegistryKey key, string subkey, string keyname, object value,
            RegistryValueKind RegVal = RegistryValueKind.DWord)
        {
            try
            {
                RegistryKey regKey = CheckForRegistrySubKey(key, subkey);
                if (regKey == null)
                {
                    // A missing subkey is created before the value is written; errors during
                    // either step are discarded.
                    key.CreateSubKey(subkey).SetValue(keyname, value, RegVal);
                }
                else
                {
                    regKey.SetValue(keyname, value, RegVal);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns false when the key is missing or DeleteValue throws, as it does for a value that
        /// does not exist.
        /// </summary>
        public static bool DeleteRegName(RegistryKey key, string subkey, string keyname)
        {
            bool result = false;
            try
            {
                RegistryKey regKey = CheckForRegistrySubKey(key, subkey);
                if (regKey != null)
                {
                    regKey.DeleteValue(keyname);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                result = false;
            }
            return result;
        }

        public static int GetNoOfIconsForDeviceInRegistry(string friendlyName)
        {
            RegistryKey registry = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers");
            int no_of_icons_found = 0;
            String queueNameOnly;
            string printerNameOnly = GetNameOnlyFromPrinterName(friendlyName);


            foreach (String name in registry.GetSubKeyNames())
            {
                queueNameOnly = GetNameOnlyFromPrinterName(name);
                // Matching works in both directions. Example: "Office 123 (Copy 1)" cleans to
                // "Office 123 ", which contains "Office 123", so it counts. An empty cleaned name
                // is contained in every name and therefore counts every subkey.
                if (queueNameOnly.Contains(printerNameOnly) || printerNameOnly.Contains(queueNameOnly))
                {
                    no_of_icons_found++;
                }

            }
            return no_of_icons_found;
        }

        public static string GetNameOnlyFromPrinterName(string printername)
        {
            printername = printername.Replace("Scan Only -", "");
            printername = printername.Replace("-DO NOT DELETE", "");
            printername = printername.Replace("DO NOT DELETE - Needed for", "");
            printername = printername.Replace("(NET)", "");
            printername = printername.Replace("(Network)", "");
            printername = Regex.Replace(printername, @"\(Copy [0-9]\)", "");
            return printername;
        }
    }

    /// <summary>
    /// Registry paths here are relative to HKEY_LOCAL_MACHINE, and the four XML paths are the
    /// device documents requested through GetDeviceXml.
    /// </summary>
    public class Constants
    {
        public static string UNKNOWN_STRING = "Unknown";
        public static string REGPATH_NAME = @"SOFTWARE\HP\HPPSDR";
        public static string PSDr_TELEMETRY_PATCH_APPLIED_DEVICES = @"PrinterOfflineFixAppliedDevices";
        public static string Printers = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
        public static string QueueInstanceId = "QueueInstanceId";
        public static string REGISTRY_SWD_PRNTENUM = @"SYSTEM\CurrentControlSet\Enum\SWD\PRINTENUM\";
        public static string REGISTRY_VAR_CONTAINER_ID = "ContainerID";
        public static string REGISTRY_VAR_Hardware_ID = "HardwareID";
        public static string PSDr_TELEMETRYWATCH_SCHEDULER = @"HPPSDrTelemetryWatch";
        public static string PNP_DATA = @"PnPData";
        public static string QUESTION1 = "diagnose_status";
        public static string QUESTION2 = "issues_faced";
        public static string QUESTION3 = "ease_of_use";
        public static string QUESTION4 = "rating";
        public static string QUESTION5 = "other_diagnose_methods";
        public static string QUESTION6 = "source";
        public static string QUESTION7 = "comments";
        public static string QUESTION8 = "webgen_prefilled_data";
        public static string Webgen_Telemetry_Data = "PSDr_Telemetry_Watch_data";
        public const string ProdConfigXmlPath = "/DevMgmt/ProductConfigDyn.xml";
        public const string ConsumableConfigXmlPath = "/DevMgmt/ConsumableConfigDyn.xml";
        public const string ProdUsageXmlPath = "/DevMgmt/ProductUsageDyn.xml";
        public const string ProdLogXmlPath = "/DevMgmt/ProductLogsDyn.xml";
    }
    /// <summary>
    /// Entries are stored as a JSON list in one registry value. A LastUpdatedTime of
    /// DateTime.MinValue keeps an entry from ever being due, and NoOfUpdates grows once per due run
    /// until three sends remove the entry.
    /// </summary>
    [Serializable]
    public class TelemetryData
    {
        public string DeviceName
        {
            get;
            set;
        }

        public DateTime LastUpdatedTime
        {
            get;
            set;
        }

        public int NoOfUpdates
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public string QueueInstanceId
        {
            get;
            set;
        }
    }
}
