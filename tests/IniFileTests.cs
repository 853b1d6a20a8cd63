/*
 * Checks IniFile against two ini files in a model's NetworkDevices folder under TestMachine.Root.
 * Reads and writes go to printer-a.ini, though it is written second, and section and key names
 * match in any case.
 */
using System.IO;
using Ini;
using Xunit;

namespace PSDrTelemetryWatch.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void IniFileWritesToTheModelsIniFileAndReadsItBack()
        {
            string folder = Path.Combine(TestMachine.Root, "c", "ProgramData", "HP", "OfficeJet 8020", "NetworkDevices");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "printer-b.ini"), "[Device]\r\nIP=10.0.0.9\r\n");
            File.WriteAllText(Path.Combine(folder, "printer-a.ini"), "; found first\r\n[Device]\r\n Name = \"Office printer\" \r\nIP=10.0.0.5\r\n[Other]\r\nStatus=Old\r\n");
            IniFile ini = new IniFile("OfficeJet 8020");

            ini.IniWriteValue("Device", "Status", "Online");
            ini.IniWriteValue("device", "ip", "10.0.0.6");

            Assert.Equal("Online", ini.IniReadValue("Device", "Status"));
            Assert.Equal("10.0.0.6", ini.IniReadValue("Device", "IP"));
            // Reads drop the spaces and the quotes around a value.
            Assert.Equal("Office printer", ini.IniReadValue("DEVICE", "Name"));
            Assert.Equal("Old", ini.IniReadValue("Other", "Status"));
            Assert.Equal("", ini.IniReadValue("Device", "Missing"));
            // The rewrite keeps comments, line endings and the padded Name line. The IP line takes
            // the written key's case, and the new Status key goes at the end of [Device], before
            // [Other].
            Assert.Equal("; found first\r\n[Device]\r\n Name = \"Office printer\" \r\nip=10.0.0.6\r\nStatus=Online\r\n[Other]\r\nStatus=Old\r\n",
                File.ReadAllText(Path.Combine(folder, "printer-a.ini")));
            Assert.Equal("", new IniFile("No Such Model").IniReadValue("Device", "IP"));
        }
    }
}
