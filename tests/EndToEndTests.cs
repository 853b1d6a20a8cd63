/*
 * Starts three copies of the built program at once under Mono, each in its own folder with its own
 * registry files, task file and config. It then checks what each run leaves behind: the posts
 * written by the stub telemetry client, the device list stored in the registry, and the scheduled
 * task. Run builds the folder, writes the registry values and the task, and starts the process.
 * The test then waits on each run and reads the results through Run's paths. All three runs share
 * one PrinterServer serving the Root2009 pages at 127.0.0.1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PSDrTelemetryWatch.Tests
{
    /// <summary>
    /// Runs the built program as its scheduled task starts it, in a folder of its own with its own
    /// registry, task folder and settings, against a printer server on this machine.
    /// </summary>
    public class EndToEndTests
    {
        private static readonly DateTime Today = DateTime.Now.Date;
        /// <summary>
        /// Last sent 20 days ago with no sends yet, so it is due; the run must post for it, count
        /// it to 1 and date it today.
        /// </summary>
        private static readonly TelemetryData OfficeJet = new TelemetryData { DeviceName = "hp officejet pro 8020", LastUpdatedTime = Today.AddDays(-20).AddHours(18), NoOfUpdates = 0, SerialNumber = "TH0B1234", QueueInstanceId = "{a1}" };
        /// <summary>
        /// Last sent 16 days ago with one send, so it is also due; its queue has a WSD port rather
        /// than an IP one, and only a survey post is expected for it.
        /// </summary>
        private static readonly TelemetryData LaserJet = new TelemetryData { DeviceName = "hp laserjet m404", LastUpdatedTime = Today.AddDays(-16), NoOfUpdates = 1, SerialNumber = "VNB3K12345", QueueInstanceId = "{b1}" };
        /// <summary>
        /// Last sent 5 days ago, so it is not due; its entry must stay unchanged, and as the
        /// earliest remaining date it becomes the task's start.
        /// </summary>
        private static readonly TelemetryData DeskJet = new TelemetryData { DeviceName = "hp deskjet 2700", LastUpdatedTime = Today.AddDays(-5).AddHours(9), NoOfUpdates = 2, SerialNumber = "CN12345", QueueInstanceId = "{c1}" };

        private sealed class Run
        {
            /// <summary>
            /// Each run gets a fresh folder, so the three concurrent processes never share files.
            /// </summary>
            public readonly string Folder = Path.Combine(TestMachine.Root, "run-" + Guid.NewGuid().ToString("N"));
            public readonly string Devices;
            public readonly Process Process;

            public Run(string connectivityUrl, params TelemetryData[] devices)
            {
                Directory.CreateDirectory(Folder);
                foreach (string file in new[] { "PSDrTelemetryWatch.exe", "Newtonsoft.Json.dll" })
                {
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
                }
                // The copied config has its vendor address replaced by connectivityUrl, so each
                // run can be pointed at a different endpoint.
                File.WriteAllText(Path.Combine(Folder, "PSDrTelemetryWatch.exe.config"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PSDrTelemetryWatch.exe.config"))
                    .Replace("http://www1.printvendor.example/", connectivityUrl));
                Devices = JsonConvert.SerializeObject(devices);
                // The stored device list is the JSON of the given devices, in the form the program
                // reads back from the registry.
                WriteKey(Constants.REGPATH_NAME, Constants.PSDr_TELEMETRY_PATCH_APPLIED_DEVICES, Devices);
                // ReleaseId 2009 is the value the expected text reports as
                // os_version_from_registry.
                WriteKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "2009");
                WriteQueue("hp officejet pro 8020", "IP_127.0.0.1", "HP OfficeJet Pro 8020 PCL-3", "{a1}", @"USBPRINT\HPOfficeJet_Pro_8020A4C1");
                // A second queue on the same address, named with " fax" added; it is not in the
                // stored device list.
                WriteQueue("hp officejet pro 8020 fax", "IP_127.0.0.1", "HP OfficeJet Pro 8020 Fax", "{a2}", @"USBPRINT\HPOfficeJet_Pro_8020FAX");
                WriteQueue("hp laserjet m404", "WSD-5f1c2e7a-09b3-4c1e", "HP LaserJet Pro M404-M405 PCL-6 (V4)", "{b1}", @"WSDPRINT\HPLaserJet_Pro_M404");
                WriteQueue("hp deskjet 2700", "USB001", "HP DeskJet 2700 series", "{c1}", @"USBPRINT\HPDeskJet_2700");
                // Container IDs are keyed by queue instance id; only {a1} and {b1} get one,
                // matching the ContainerId in the expected texts.
                WriteKey(Constants.REGISTRY_SWD_PRNTENUM + "{a1}", Constants.REGISTRY_VAR_CONTAINER_ID, "{ca}");
                WriteKey(Constants.REGISTRY_SWD_PRNTENUM + "{b1}", Constants.REGISTRY_VAR_CONTAINER_ID, "{cb}");
                // The task starts out 20 days back; the due run must move it, and the offline run
                // must leave it as it is.
                TestMachine.RegisterTask(Path.Combine(Folder, "tasks"), Today.AddDays(-20));

                ProcessStartInfo start = new ProcessStartInfo("mono", "PSDrTelemetryWatch.exe") { WorkingDirectory = Folder, UseShellExecute = false };
                // These variables point Mono's registry and the task stub at files inside this
                // run's folder.
                start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
                start.EnvironmentVariables["TASK_SCHEDULER_PATH"] = Path.Combine(Folder, "tasks");
                Process = Process.Start(start);
            }

            private void WriteQueue(string name, string port, string driver, string queueInstanceId, string hardwareId)
            {
                // All of a key's values go in one call because WriteKey rewrites that key's
                // values.xml as a whole.
                WriteKey(Constants.Printers + name, "Port", port, "Printer Driver", driver, Constants.QueueInstanceId, queueInstanceId);
                WriteKey(Constants.Printers + name + @"\" + Constants.PNP_DATA, Constants.REGISTRY_VAR_Hardware_ID, hardwareId);
            }

            /// <summary>A key's values in the file where Mono's registry keeps them.</summary>
            private string ValuesFile(string key)
            {
                // Key paths are lowered to the folder names used for them, with backslashes turned
                // into directory separators.
                return Path.Combine(Folder, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "values.xml");
            }

            private void WriteKey(string key, params string[] namesAndValues)
            {
                XElement values = new XElement("values");
                // Arguments alternate name and value, and every value is written with type string;
                // an odd count throws at namesAndValues[i + 1].
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", "string"), namesAndValues[i + 1]));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile(key)));
                values.Save(ValuesFile(key));
            }

            public string StoredDevices()
            {
                // Gives null when the value is gone, and throws if the key's values file does not
                // exist.
                return XDocument.Load(ValuesFile(Constants.REGPATH_NAME)).Root.Elements("value")
                    .Where(x => (string)x.Attribute("name") == Constants.PSDr_TELEMETRY_PATCH_APPLIED_DEVICES).Select(x => x.Value).SingleOrDefault();
            }

            public string Task
            {
                get { return Path.Combine(Folder, "tasks", Constants.PSDr_TELEMETRYWATCH_SCHEDULER + ".json"); }
            }

            public string Posts
            {
                get { return Path.Combine(Folder, "telemetry-posts.jsonl"); }
            }

            public void AssertExitedWithZero()
            {
                // Waits up to 180000 ms, or 3 minutes; a run still going by then fails the test.
                Assert.True(Process.WaitForExit(180000));
                Assert.Equal(0, Process.ExitCode);
            }
        }

        /// <summary>
        /// Builds the survey answer expected for a device: the printer is the driver name, the port
        /// is the classified port type, and DataSentCount is NoOfUpdates + 1, counting the send
        /// being made. Icon and node counts are given per case.
        /// </summary>
        private static string Text(TelemetryData device, string printer, string port, string hardwareId, string containerId, int icons, int printNodes, int scanNodes)
        {
            return "Version 1.0.0.4 @ os_version_from_registry:2009 @Printer Name: " + printer + " ,Port: " + port + " ,HardwareId: " + hardwareId
                + " ,ContainerId: " + containerId + ",QueueInstanceId:" + device.QueueInstanceId + "# @DataSentCount:" + (device.NoOfUpdates + 1)
                + " @Number Of Icons: " + icons + " @Number Of Print Nodes:" + printNodes + "  @Number of Scan Nodes:" + scanNodes
                + "@Cached QueueName:" + device.DeviceName + "@Cached SN:" + device.SerialNumber + "@Cached QueueInstanceId: " + device.QueueInstanceId;
        }

        [Fact]
        public void ScheduledRunsPostTheDueDevicesOrKeepOrDeleteTheTask()
        {
            using (PrinterServer printer = new PrinterServer(PrinterServer.Root2009))
            {
                Run due = new Run("http://127.0.0.1/", OfficeJet, LaserJet, DeskJet);
                // Same devices, but the config points at port 9 on this machine; this run must
                // post nothing and must change neither the registry nor the task.
                Run offline = new Run("http://127.0.0.1:9/", OfficeJet, LaserJet, DeskJet);
                // Holds only the DeskJet, which isn't due: the run must post nothing and must
                // delete the task.
                Run noneDue = new Run("http://127.0.0.1/", DeskJet);
                // The task as registered, kept to compare with the offline run's task at the end.
                string task = File.ReadAllText(due.Task);
                due.AssertExitedWithZero();
                offline.AssertExitedWithZero();
                noneDue.AssertExitedWithZero();

                List<JObject> posts = File.ReadAllLines(due.Posts).Select(JObject.Parse).ToList();
                // The posts must come in this order: the OfficeJet's survey, then its page data,
                // then the LaserJet's survey; the DeskJet gets none.
                Assert.Equal(new[] { "x-cscr_psdr_form_survey/1.0", "dev_detail_ledm", "x-cscr_psdr_form_survey/1.0" }, posts.Select(x => (string)x["schema"]));
                Assert.Equal("EventingUser.Submitted", (string)posts[0]["event"]);
                // The survey fields must be QUESTION1 to QUESTION8, in that order.
                Assert.Equal(new[] { Constants.QUESTION1, Constants.QUESTION2, Constants.QUESTION3, Constants.QUESTION4, Constants.QUESTION5, Constants.QUESTION6, Constants.QUESTION7, Constants.QUESTION8 },
                    ((JObject)posts[2]["data"]).Properties().Select(x => x.Name));
                Assert.Equal(Text(OfficeJet, "HP OfficeJet Pro 8020 PCL-3", "TCP_IPV4", @"USBPRINT\HPOfficeJet_Pro_8020A4C1", "{ca}", 2, 2, 1), (string)posts[0]["data"][Constants.QUESTION8]);
                Assert.Equal(Text(LaserJet, "HP LaserJet Pro M404-M405 PCL-6 (V4)", "WSD", @"WSDPRINT\HPLaserJet_Pro_M404", "{cb}", 1, 1, 1), (string)posts[2]["data"][Constants.QUESTION8]);
                JObject ledm = (JObject)posts[1]["data"];
                // The logs page's hash is "Unknown", which DeviceDataTests expects only for an
                // empty page.
                Assert.Equal(new[] { "dev_detail_ledm/1.1.0", "unknown", "HP OfficeJet Pro 8020", "1KR67A", "2205A", printer.Pages[Constants.ProdLogXmlPath], "Unknown" },
                    new[] { "schema", "dev_biid", "dev_modelname", "dev_productnumber", "dev_fwrev", "dev_ledm_productlogsdyn", "dev_ledm_productlogsdyn_sha1" }.Select(x => (string)ledm[x]));
                Assert.Equal(printer.Pages[Constants.ProdUsageXmlPath], (string)ledm["dev_ledm_productusagedyn"]);
                // There are 13 fields, as in DeviceDataTests: five product fields, plus a text and
                // a hash for each of the four pages.
                Assert.Equal(13, ledm.Count);

                List<TelemetryData> stored = JsonConvert.DeserializeObject<List<TelemetryData>>(due.StoredDevices());
                // The two posted devices each gain one send (0 to 1, and 1 to 2) and take today's
                // date; the DeskJet keeps its 2 and its date.
                Assert.Equal(new[] { 1, 2, 2 }, stored.Select(x => x.NoOfUpdates));
                Assert.Equal(new[] { Today, Today, DeskJet.LastUpdatedTime }, stored.Select(x => x.LastUpdatedTime));
                // The task now starts at the earliest stored date: of today, today, and five days
                // ago plus 9 hours, that is the DeskJet's.
                Assert.Equal(DeskJet.LastUpdatedTime, JsonConvert.DeserializeObject<TaskDefinition>(File.ReadAllText(due.Task)).Triggers.Single().StartBoundary);

                Assert.False(File.Exists(offline.Posts));
                // The registry value must equal, text for text, the device list the run was given.
                Assert.Equal(offline.Devices, offline.StoredDevices());
                Assert.Equal(task, File.ReadAllText(offline.Task));

                Assert.False(File.Exists(noneDue.Posts));
                Assert.False(File.Exists(noneDue.Task));
            }
        }
    }
}
