// Stand-in for System.Printing, Windows' print spooler client, which Mono lacks. It lists the
// print queues where Windows keeps them: the subkeys of
// HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers, each with its "Port" value.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Printing
{
    public class LocalPrintServer
    {
        internal const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";

        public PrintQueueCollection GetPrintQueues()
        {
            PrintQueueCollection queues = new PrintQueueCollection();
            using (RegistryKey printers = Registry.LocalMachine.OpenSubKey(PrintersKey))
            {
                if (printers == null)
                {
                    return queues;
                }
                foreach (string name in printers.GetSubKeyNames())
                {
                    using (RegistryKey queue = printers.OpenSubKey(name))
                    {
                        queues.Add(new PrintQueue { Name = name, QueuePort = new PrintPort { Name = (string)queue.GetValue("Port", string.Empty) } });
                    }
                }
            }
            return queues;
        }
    }

    public class PrintQueueCollection : List<PrintQueue>
    {
    }

    public class PrintQueue
    {
        public string Name { get; internal set; }
        public PrintPort QueuePort { get; internal set; }
    }

    public class PrintPort
    {
        public string Name { get; internal set; }
    }
}
