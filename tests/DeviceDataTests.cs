/*
 * Checks two steps of WebgenDataManager: AddDeviceData, which fills _ledmDict with a printer's
 * product fields and four pages fetched from a PrinterServer on this machine, and PostDataToPepto,
 * which must not carry a failed post's text into the next post.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HPDiagnosticCoreLib;
using Xunit;

namespace PSDrTelemetryWatch.Tests
{
    public class DeviceDataTests
    {
        [Theory]
        [InlineData(PrinterServer.Root2009)]
        [InlineData(PrinterServer.Root2007)]
        public void AddDeviceDataGathersTheProductFieldsAndTheFourPages(string productConfigRoot)
        {
            string queue = Constants.Printers + "hp officejet pro 8020";
            TestMachine.SetValue(queue, "Printer Driver", "HP OfficeJet Pro 8020 PCL-3");
            TestMachine.SetValue(queue, "Port", "IP_127.0.0.1");
            // DeviceCollection counts from 1, so the range runs from 1 to Count; Single fails
            // unless the queue written above was enumerated exactly once.
            IDevice device = Enumerable.Range(1, HPDeviceEnumerator.EnumerateHpPrinters().Count)
                .Select(i => (IDevice)HPDeviceEnumerator.DeviceCollection[i]).Single(x => x.FriendlyName == "hp officejet pro 8020");
            // Cleared so that entries left by other tests don't count toward the 13 asserted
            // below.
            WebgenDataManager.ClearData();

            using (PrinterServer printer = new PrinterServer(productConfigRoot))
            {
                HPDeviceEnumerator.AddDeviceData(device);

                Assert.Equal("dev_detail_ledm/1.1.0", WebgenDataManager._ledmDict["schema"]);
                Assert.Equal("unknown", WebgenDataManager._ledmDict["dev_biid"]);
                Assert.Equal("HP OfficeJet Pro 8020", WebgenDataManager._ledmDict["dev_modelname"]);
                Assert.Equal("1KR67A", WebgenDataManager._ledmDict["dev_productnumber"]);
                Assert.Equal("2205A", WebgenDataManager._ledmDict["dev_fwrev"]);
                foreach (string page in new[] { "productconfigdyn", "productusagedyn", "consumableconfigdyn", "productlogsdyn" })
                {
                    string text = printer.Pages.Single(x => x.Key.ToLowerInvariant() == "/devmgmt/" + page + ".xml").Value;
                    Assert.Equal(text, WebgenDataManager._ledmDict["dev_ledm_" + page]);
                    // The hash is the SHA-1 of the page's UTF-8 text as upper-case hex without
                    // dashes, or "Unknown" for an empty page.
                    Assert.Equal(text == "" ? "Unknown" : BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", ""),
                        WebgenDataManager._ledmDict["dev_ledm_" + page + "_sha1"]);
                }
                // There are five product fields plus a text and a hash for each of the four pages:
                // 5 + 4 × 2 = 13.
                Assert.Equal(13, WebgenDataManager._ledmDict.Count);
            }
        }

        [Fact]
        public void PostDataToPeptoPostsTheNextDeviceAfterAFailedPost()
        {
            string posts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetry-posts.jsonl");
            WebgenDataManager.ClearData();
            // A folder at the posts file's path makes the stub client's append fail for the first
            // post.
            Directory.CreateDirectory(posts);
            WebgenDataManager.TelemetryDataString.Append("first device");
            WebgenDataManager.PostDataToPepto();
            Directory.Delete(posts);

            WebgenDataManager.TelemetryDataString.Append("second device");
            WebgenDataManager.PostDataToPepto();

            // The closing quote and brace show that the last field holds only the second device's
            // text, not "first devicesecond device".
            Assert.Contains("\"" + Constants.QUESTION8 + "\":\"second device\"}", File.ReadAllText(posts));
            File.Delete(posts);
        }
    }
}
