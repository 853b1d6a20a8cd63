// Stand-in for the printer maker's device library (a COM library on Windows). Its enumeration
// finds the printers of that maker installed on this machine where Windows keeps them: the queues
// under HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers whose "Printer Driver" value names
// one of its drivers. GetDeviceXml reads a page from the printer's own web service,
// http://<IPAddress><path>.
using System;
using System.Collections.Generic;
using System.Net;
using System.Printing;
using Microsoft.Win32;

namespace HPDiagnosticCoreLib
{
    public interface IDevice
    {
        string FriendlyName { get; }
        string ModelName { get; }
        string Port { get; }
        string ContainerID { get; }
        string HardwareID { get; }
        string IPAddress { get; }
    }

    public class Device : IDevice
    {
        public string FriendlyName { get; internal set; }
        public string ModelName { get; internal set; }
        public string Port { get; internal set; }
        public string ContainerID { get; internal set; }
        public string HardwareID { get; internal set; }
        public string IPAddress { get; internal set; }
    }

    /// <summary>A collection whose indexer starts at 1, as COM collections do.</summary>
    public class DeviceCollection
    {
        private readonly List<IDevice> devices = new List<IDevice>();

        public int Count
        {
            get { return devices.Count; }
        }

        public object this[int index]
        {
            get { return devices[index - 1]; }
        }

        internal void Add(IDevice device)
        {
            devices.Add(device);
        }
    }

    public interface IHPDeviceEnumerator
    {
        DeviceCollection StartEnumeration();
    }

    public class HPDeviceEnumeratorClass : IHPDeviceEnumerator
    {
        public DeviceCollection StartEnumeration()
        {
            DeviceCollection collection = new DeviceCollection();
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(LocalPrintServer.PrintersKey))
            {
                if (printers == null)
                {
                    return collection;
                }
                foreach (string name in printers.GetSubKeyNames())
                {
                    using (RegistryKey queue = printers.OpenSubKey(name))
                    {
                        string driver = (string)queue.GetValue("Printer Driver", string.Empty);
                        if (!driver.StartsWith("HP", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        string port = (string)queue.GetValue("Port", string.Empty);
                        collection.Add(new Device
                        {
                            FriendlyName = name,
                            ModelName = driver,
                            Port = port,
                            ContainerID = string.Empty,
                            HardwareID = string.Empty,
                            IPAddress = port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? port.Substring(3) : string.Empty
                        });
                    }
                }
            }
            return collection;
        }
    }

    public enum AdvInfoActionType
    {
        AdvInfoActionAll
    }

    public interface IHardwareDiagnosticCore
    {
        void GetAdvancedPrinterData(object device, AdvInfoActionType action);
        void GetDeviceXml(string path, object device, out string xml);
    }

    public class CoHardwareDiagnosticCoreClass : IHardwareDiagnosticCore
    {
        /// <summary>The stand-in keeps nothing ahead: GetDeviceXml reads each page when asked.</summary>
        public void GetAdvancedPrinterData(object device, AdvInfoActionType action)
        {
        }

        public void GetDeviceXml(string path, object device, out string xml)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                xml = client.DownloadString("http://" + ((IDevice)device).IPAddress + path);
            }
        }
    }
}
