// The console parts' jobs (issue 4) against the stand-ins: discovery (Labrador_find_snmp), device scan
// (Labrador_device_scanner), MIB walk (Labrador_MibWalk) and the script reader (Labrador_script_reader), each through the classes as its Main joins them.
using System.Diagnostics;
using System.IO;
using System.Linq;
using Labrador_device_scanner;
using Labrador_find_snmp;
using Labrador_MibWalk;
using Labrador_script_reader;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
    public class ConsoleTests
    {
        const string Mac1 = "02:00:4C:42:00:01", Mac2 = "02:00:4C:42:00:02", ScoutMac = "02:00:7F:00:00:04";

        /// <summary>
        /// Loads a record by the file name the records are saved under, the MAC with its colons
        /// removed: "02:00:4C:42:00:01" is read from printerDir/02004C420001.json.
        /// </summary>
        static LabradorPrinter Saved(string mac)
        {
            return LabradorPrinter.load(LabradorPrinter.printerDir + "/" + mac.Replace(":", "") + ".json");
        }

        /// <summary>
        /// Reads every record in printerDir back through Saved and returns their MACs sorted, so
        /// the assertions do not depend on the order the directory lists its files in. A record
        /// that does not load makes this throw.
        /// </summary>
        static string[] SavedMacs()
        {
            return Directory.GetFiles(LabradorPrinter.printerDir, "*.json").Select(f => Saved(Path.GetFileNameWithoutExtension(f)).macAddress).OrderBy(m => m).ToArray();
        }

        [Fact]
        public void FindSnmpSavesEachDeviceByMacAndSkipsIgnoredAddresses()
        {
            LabradorSettings s = TestEnv.Settings();
            // The scan runs as an event handler with no sender or arguments. It takes its ranges
            // and ignore list from the saved settings, and each device that answers is written
            // under its MAC.
            new Scanner().scan(null, null);
            Assert.Equal(new[] { Mac1, Mac2, ScoutMac }, SavedMacs());
            // The record at TestEnv.Scout is marked scout 1 and carries its serial, counts and
            // colours; Printer1's record stays scout 0.
            LabradorPrinter p = Saved(Mac1), scout = Saved(ScoutMac);
            Assert.Equal(TestEnv.Printer1, p.ipAddress);
            Assert.Equal(0, p.scout);
            Assert.Equal(TestEnv.Scout, scout.ipAddress);
            Assert.Equal(1, scout.scout);
            Assert.Equal("SCT4000-0042", scout.serial);
            Assert.Equal(15230, scout.mono);
            Assert.Equal(4410, scout.color);
            Assert.Equal(4, scout.colors);

            // The ignored addresses are added and saved before the second scan, because the
            // scanner reads the settings from disk. After that scan, only Mac1's file is expected.
            s = TestEnv.Settings();
            s.ignoreIPs.Add(TestEnv.Printer2);
            s.ignoreIPs.Add(TestEnv.Scout);
            s.save();
            new Scanner().scan(null, null);
            Assert.Equal(new[] { Mac1 }, SavedMacs());
        }

        [Fact]
        public void DeviceScannerRereadsSavedDevicesAndDropsAChangedOne()
        {
            TestEnv.Settings();
            // The script's name is an OID. Its three lines set a Total meter and the mono count
            // from one counter OID, which is where Mac1's 12345 for both mono and the Total meter
            // comes from.
            Directory.CreateDirectory(LabradorSettings.getAppDataDir() + "/mibScripts");
            File.WriteAllText(LabradorSettings.getAppDataDir() + "/mibScripts/1.3.6.1.4.1.2435.ls",
                "set total OID 1.3.6.1.2.1.43.10.2.1.4.1.1\nsetMeter Total total\nmonoMeter total\n");
            // There are four records, and the third has Printer1's address under a different MAC.
            // After the rescan only the three real MACs remain, so a record whose device now
            // answers with another MAC is dropped.
            foreach (string[] d in new[] { new[] { TestEnv.Printer1, Mac1 }, new[] { TestEnv.Printer2, Mac2 },
                new[] { TestEnv.Printer1, "02:00:4C:42:00:99" }, new[] { TestEnv.Scout, ScoutMac } })
            {
                LabradorPrinter r = TestEnv.Printer(d[0]);
                r.macAddress = d[1];
                // Only the record at the scout's address is flagged, as discovery would have saved
                // it.
                r.scout = d[0] == TestEnv.Scout ? 1 : 0;
                r.save();
            }
            // Each saved record is read back, its device is queried again and the record is saved
            // with the answers.
            new DeviceScanner().scanPrinters(null, null);

            Assert.Equal(new[] { Mac1, Mac2, ScoutMac }, SavedMacs());
            LabradorPrinter p = Saved(Mac1);
            // Supply labels, level, type, status, name, location and counts all come from the
            // device's answers, not from the records written above.
            Assert.Equal(new[] { "Black Toner Cartridge", "Drum Unit", "Waste Toner Box" }, p.supplies.Select(x => (string)x["label"]).ToArray());
            Assert.Equal("300", (string)p.supplies[0]["level"]);
            Assert.Equal("3", (string)p.supplies[0]["type"]);
            Assert.Equal(3, p.status);
            Assert.Equal("2000", p.errorStatus);
            Assert.Equal("PRN-STANDIN-1", p.deviceName);
            Assert.Equal("printer", p.deviceType);
            Assert.Equal("Lab room 1", p.deviceLocation);
            Assert.Equal(1, p.colors);
            Assert.Equal(12345, p.mono);
            Assert.Equal(12345, (int)p.meters.Single(m => (string)m["label"] == "Total")["count"]);
            Assert.Equal(4, Saved(Mac2).colors);
            Assert.Equal(67890, Saved(Mac2).mono);
            Assert.Equal(15230, Saved(ScoutMac).mono);
            Assert.Equal("scout-standin", Saved(ScoutMac).deviceName);
        }

        /// <summary>The device scanner's program as a user runs it, with a record that does not load and an event log
        /// whose source it may not make: it still reads the other device and ends normally.</summary>
        [Fact]
        public void DeviceScannerMainSkipsABrokenRecordAndAnEventLogItCannotWrite()
        {
            TestEnv.Settings();
            LabradorPrinter r = TestEnv.Printer();
            r.macAddress = Mac1;
            r.save();
            File.WriteAllText(LabradorPrinter.printerDir + "/broken.json", "{");
            // The scanner runs as its own Mono process. Pointing Mono's local event log at a path
            // under /proc is how the log becomes one whose source cannot be created.
            var run = new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Labrador-device-scanner.exe")) { UseShellExecute = false };
            run.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:/proc/labrador-eventlog";
            using (Process p = Process.Start(run))
            {
                // The process gets two minutes (120000 ms). If it has not exited by then, the
                // assertion fails instead of the test hanging.
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(0, p.ExitCode);
            }
            // The unreadable file is removed before reading back, so that only records written
            // here stay in printerDir.
            File.Delete(LabradorPrinter.printerDir + "/broken.json");
            Assert.Equal("PRN-STANDIN-1", Saved(Mac1).deviceName);
        }

        [Fact]
        public void MibWalkReturnsSysNameAndEnds()
        {
            TestEnv.Settings();
            LabradorMibWalk walker = new LabradorMibWalk(TestEnv.Printer());
            walker.walk(null, null);
            // The results hold "OID: value" strings, with the OID written with a leading dot.
            Assert.Contains(".1.3.6.1.2.1.1.5.0: PRN-STANDIN-1", walker.results);
        }

        [Fact]
        public void ScriptReaderCommandsDoWhatRunCmdSays()
        {
            TestEnv.Settings();
            string script = Path.Combine(Path.GetTempPath(), "console-test.ls");
            // With life = 12345 and ten = 10: sum is 12355, diff is 12335, twice is 24690, and neg
            // is 10 − 12345 = −12335, yet colorPrint is expected 0. scanMeter first gets 10; after
            // addMeter adds the Drum Unit meter's 9000 to ten, it gets 9010. The trailing "// same
            // as sysName" must not end up in name, or brand would differ.
            File.WriteAllText(script, string.Join("\n",
                "// every command once, against the first printer", "",
                "set sys OID 1.3.6.1.2.1.1.5.0", "set name String PRN-STANDIN-1   // same as sysName",
                "set life OID 1.3.6.1.2.1.43.10.2.1.4.1.1", "set ten String 10", "set bad Foo 1",
                "ifEquals sys name devBrand name", "ifEquals sys ten devBrand ten",
                "ifNotEqual sys ten devSerial sys", "ifNotEqual sys name devSerial ten",
                "add sum life ten", "sub diff life ten", "sub neg ten life", "mult twice life 2",
                "setMeter Total life", "monoMeter sum", "monoPrintMeter diff", "monoCopyMeter ten", "colorMeter twice",
                "colorPrintMeter neg", "colorCopyMeter ten", "scanMeter ten", "frobnicate ten", "faxMeter diff",
                "devDesc name", "set names String 1.3.6.1.2.1.43.11.1.1.6.1", "set levels String 1.3.6.1.2.1.43.11.1.1.9.1",
                "getMeterBase names levels", "addMeter ten Drum Unit", "scanMeter ten", "getSupplyBase names levels"));
            LabradorPrinter p = TestEnv.Printer();
            // A Drum Unit supply and a stale meter are put in first. The expected meters end
            // without "stale", and supplies[0]'s level becomes 9000 from the table instead of the
            // 9 given here.
            p.addSupplies("Drum Unit", "9", "3", "12000", "1");
            p.meters = new Newtonsoft.Json.Linq.JArray();
            p.addMeter("stale", 1);
            new ScriptReader(script).run(p);
            // The temporary script is deleted once run, so repeated runs start clean.
            File.Delete(script);

            Assert.Equal("PRN-STANDIN-1", p.brand);
            Assert.Equal("PRN-STANDIN-1", p.serial);
            Assert.Equal("PRN-STANDIN-1", p.description);
            Assert.Equal(new[] { 12355, 12335, 10, 24690, 0, 10, 9010, 12335 },
                new[] { p.mono, p.monoPrint, p.monoCopy, p.color, p.colorPrint, p.colorCopy, p.scan, p.fax });
            Assert.Equal(new[] { "Total:12345", "Black Toner Cartridge:300", "Drum Unit:9000", "Waste Toner Box:20000" },
                p.meters.Select(m => m["label"] + ":" + m["count"]).ToArray());
            Assert.Equal("9000", (string)p.supplies[0]["level"]);
            // The unknown type in "set bad Foo 1" and the unknown command "frobnicate" are each
            // expected only in the debug text; the run goes on past them.
            Assert.Contains("Invalid Set Operation", p.debug);
            Assert.Contains("command unkown: frobnicate", p.debug);
        }
    }
}
