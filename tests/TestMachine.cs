using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;

namespace PSDrTelemetryWatch.Tests
{
    /// <summary>
    /// This test process's own registry, task folder and drive C:, in a new temporary folder. They
    /// are set before anything in the process opens the registry.
    /// </summary>
    static class TestMachine
    {
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without hyphens, so each test process gets its
        /// own folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "psdr-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// This runs once, when TestMachine is first used; Root's initializer runs before this
        /// body, so the paths below can use it.
        /// </summary>
        static TestMachine()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("TASK_SCHEDULER_PATH", Path.Combine(Root, "tasks"));
            Environment.SetEnvironmentVariable("KERNEL32_DRIVE_ROOT", Path.Combine(Root, "c"));
        }

        public static void SetValue(string key, string name, string value)
        {
            // CreateSubKey opens the key if it exists, or creates it and any missing parents; an
            // existing value with the same name is overwritten.
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            {
                subKey.SetValue(name, value);
                // Flush pushes the change to the backing store before the key is disposed.
                subKey.Flush();
            }
        }

        /// <summary>The task file as the program's installer would leave it, with one trigger.</summary>
        public static string RegisterTask(string tasksFolder, DateTime startBoundary)
        {
            Directory.CreateDirectory(tasksFolder);
            // The file name is the scheduler constant plus ".json".
            string path = Path.Combine(tasksFolder, Constants.PSDr_TELEMETRYWATCH_SCHEDULER + ".json");
            // The "s" format gives yyyy-MM-ddTHH:mm:ss with no time zone; the JSON is built by
            // concatenation, with no escaping.
            File.WriteAllText(path, "{\"Triggers\":[{\"StartBoundary\":\"" + startBoundary.ToString("s") + "\"}]}");
            return path;
        }
    }

    /// <summary>
    /// A printer's web service on 127.0.0.1:80, serving the given pages and "/" for the
    /// connectivity check.
    /// </summary>
    sealed class PrinterServer : IDisposable
    {
        public const string Dd = "http://www.hp.com/schemas/imaging/con/dictionaries/1.0/";
        public const string Root2009 = "http://www.hp.com/schemas/imaging/con/ledm/productconfigdyn/2009/03/16";
        public const string Root2007 = "http://www.hp.com/schemas/imaging/con/ledm/productconfigdyn/2007/11/05";

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// This is public, so tests can change pages after construction; Serve looks the table up
        /// on every request.
        /// </summary>
        public readonly Dictionary<string, string> Pages;

        /// <summary>
        /// The argument sets only the root element's namespace; ProductInformation always uses
        /// Root2007.
        /// </summary>
        public PrinterServer(string productConfigRoot)
        {
            Pages = new Dictionary<string, string>
            {
                { "/", "ok" },
                { Constants.ProdConfigXmlPath, "<root:ProductConfigDyn xmlns:root=\"" + productConfigRoot + "\" xmlns:prdcfgdyn=\"" + Root2007
                    + "\" xmlns:dd=\"" + Dd + "\"><prdcfgdyn:ProductInformation><dd:MakeAndModelBase>HP OfficeJet Pro 8020</dd:MakeAndModelBase>"
                    + "<dd:ProductNumber>1KR67A</dd:ProductNumber><dd:Version><dd:Revision>2205A</dd:Revision></dd:Version>"
                    + "</prdcfgdyn:ProductInformation></root:ProductConfigDyn>" },
                { Constants.ProdUsageXmlPath, "<ProductUsageDyn><TotalImpressions>1523</TotalImpressions></ProductUsageDyn>" },
                { Constants.ConsumableConfigXmlPath, "<ConsumableConfigDyn><ConsumablePercentageLevelRemaining>40</ConsumablePercentageLevelRemaining></ConsumableConfigDyn>" },
                { Constants.ProdLogXmlPath, "" }
            };
            listener.Prefixes.Add("http://127.0.0.1:80/");
            listener.Start();
            // As a background thread it does not keep the process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string page;
                    // The lookup uses AbsolutePath, so a query string is ignored; an unknown path
                    // gets 404 and an empty body.
                    context.Response.StatusCode = Pages.TryGetValue(context.Request.Url.AbsolutePath, out page) ? 200 : 404;
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(page ?? "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends Serve's loop.
            listener.Close();
        }
    }
}
