/*
 * Unit tests of TelemetryWatch's scheduling and matching rules, RegistryReader's name cleanup and
 * DevicePing's port classing, using the registry and task folder under TestMachine.Root. The
 * assembly attribute turns off parallel runs for every test class, since they share that registry,
 * task folder and WebgenDataManager's static data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PSDrTelemetryWatch.Tests
{
    public class TelemetryWatchTests
    {
        private static readonly DateTime Today = DateTime.Now.Date;
        private static readonly string Tasks = Path.Combine(TestMachine.Root, "tasks");

        /// <summary>
        /// LastUpdatedTime is midnight, daysAgo days before today.
        /// </summary>
        private static TelemetryData Device(string name, int daysAgo, int updates)
        {
            return new TelemetryData { DeviceName = name, LastUpdatedTime = Today.AddDays(-daysAgo), NoOfUpdates = updates };
        }

        [Fact]
        public void UpdateRegistryDeviceCountsDueDevicesDropsThirdSendsAndEndsWithTheList()
        {
            TestMachine.RegisterTask(Tasks, Today);

            // A device 15 days old with 0 sends is due, so it is counted to 1 and dated today. A
            // device 20 days old with 2 sends is dropped. A device 14 days old is left as it is.
            TelemetryWatch.UpdateRegistryDevice(new List<TelemetryData> { Device("hp due", 15, 0), Device("hp third", 20, 2), Device("hp later", 14, 1) });

            List<TelemetryData> stored = RegistryReader.GetPatchAppliedDevices();
            Assert.Equal(new[] { "hp due", "hp later" }, stored.Select(x => x.DeviceName));
            Assert.Equal(new[] { 1, 1 }, stored.Select(x => x.NoOfUpdates));
            Assert.Equal(new[] { Today, Today.AddDays(-14) }, stored.Select(x => x.LastUpdatedTime));
            Assert.NotNull(new TaskService().FindTask(Constants.PSDr_TELEMETRYWATCH_SCHEDULER, true));

            // A list holding only a device to drop leaves nothing: the registry value is removed
            // and the task deleted.
            TelemetryWatch.UpdateRegistryDevice(new List<TelemetryData> { Device("hp third", 30, 2) });

            // GetValue gives null for a missing value; the key itself must still exist.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Constants.REGPATH_NAME).GetValue(Constants.PSDr_TELEMETRY_PATCH_APPLIED_DEVICES));
            Assert.Null(new TaskService().FindTask(Constants.PSDr_TELEMETRYWATCH_SCHEDULER, true));
        }

        [Fact]
        public void ReScheduleMovesTheFirstTriggerToTheEarliestUpdate()
        {
            string task = TestMachine.RegisterTask(Tasks, Today.AddDays(-40));

            // The earliest of today, 9 days ago and 3 days ago is 9 days ago, whatever the send
            // counts.
            TelemetryWatch.ReSchedule(new List<TelemetryData> { Device("hp a", 0, 1), Device("hp b", 9, 2), Device("hp c", 3, 0) });

            Assert.Equal(Today.AddDays(-9), new TaskService().FindTask(Constants.PSDr_TELEMETRYWATCH_SCHEDULER, true).Definition.Triggers.Single().StartBoundary);
            // Removes the task file so that later tests don't find the task.
            File.Delete(task);
        }

        [Fact]
        public void IsUpdateNeededForDeviceTakesTheFirstDueMatchWhateverItsCount()
        {
            List<TelemetryData> devices = new List<TelemetryData>
            {
                new TelemetryData { DeviceName = "hp laserjet m404 (Copy 1)", LastUpdatedTime = DateTime.MinValue, NoOfUpdates = 7 },
                Device("hp laserjet m404", 14, 1),
                Device("hp laserjet m404 fax", 15, 5),
                Device("hp deskjet 2700", 30, 0)
            };
            int count = -1;

            // The (Copy 1) entry is not taken, though it is first and dated MinValue. The 14-day
            // entry isn't due. The 15-day fax entry is due, so its count of 5 comes back.
            Assert.True(TelemetryWatch.IsUpdateNeededForDevice(devices, "laserjet m404", ref count));
            Assert.Equal(5, count);

            count = -1;
            Assert.False(TelemetryWatch.IsUpdateNeededForDevice(devices, "laserjet m404 (Copy 1)", ref count));
            // When nothing matches, the method returns false and leaves count at -1.
            Assert.False(TelemetryWatch.IsUpdateNeededForDevice(devices, "officejet", ref count));
            Assert.Equal(-1, count);
        }

        /// <summary>
        /// Decorations are cut without trimming, so the spaces beside them remain; a (Copy N)
        /// suffix on its own is kept, but one following (Network) goes with it.
        /// </summary>
        [Theory]
        [InlineData("Scan Only -hp officejet", "hp officejet")]
        [InlineData("hp officejet-DO NOT DELETE", "hp officejet")]
        [InlineData("DO NOT DELETE - Needed for hp officejet", " hp officejet")]
        [InlineData("hp officejet (NET)", "hp officejet ")]
        [InlineData("hp officejet (Network) (Copy 2)", "hp officejet  ")]
        [InlineData("hp officejet (Copy 12)", "hp officejet (Copy 12)")]
        [InlineData("hp officejet (copy 2)", "hp officejet (copy 2)")]
        public void GetNameOnlyFromPrinterNameStripsTheKnownDecorations(string queueName, string expected)
        {
            Assert.Equal(expected, TelemetryWatch.GetNameOnlyFromPrinterName(queueName));
            // Both copies of the name cleanup must give the same result.
            Assert.Equal(expected, RegistryReader.GetNameOnlyFromPrinterName(queueName));
        }

        /// <summary>
        /// A wsd ending wins over the address form. The last port has five colons, as many as the
        /// IPv6 one, yet has no IP_ prefix and classes as TCP_IPV4. Null gives an empty string.
        /// </summary>
        [Theory]
        [InlineData(null, "")]
        [InlineData("IP_fe80::1:2:3:4_wsd", "WSD")]
        [InlineData("IP_192.168.1.20", "TCP_IPV4")]
        [InlineData("IP_fe80::1:2:3:4", "TCP_IPV6")]
        [InlineData(":e80::1:2:3", "TCP_IPV4")]
        public void CheckIpAddressTypeClassesWsdThenCountsColons(string port, string expected)
        {
            Assert.Equal(expected, DevicePing.CheckIpAddressType(port));
        }
    }
}
