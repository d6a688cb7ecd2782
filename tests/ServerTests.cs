// Labrador_server.Server and the script updater (J1, J2, J7, J9, J13 submit, J17) against the stand-in server.
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Labrador_server;
using labrador_script_updater;
using Newtonsoft.Json.Linq;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
    /// <summary>
    /// Each test reads and writes files in the server's data folder, so the tests rely on the
    /// assembly-wide attribute in TestEnv that turns off parallel test runs; several tests put back
    /// or delete the shared files in finally blocks.
    /// </summary>
    public class ServerTests
    {
        // The stand-in's data folder, as stubs/standins.sh starts it.
        const string Data = "/tmp/labrador-standins/dcaserver";

        [Fact]
        public void LoginSavesTheSiteIdAndRefusesWrongCredentials()
        {
            LabradorSettings s = TestEnv.Settings();
            // The site id is zeroed and saved first, so the reload below can only find
            // TestEnv.SiteId if the login wrote it back to the settings file.
            s.siteid = 0;
            s.save();
            Assert.True(Server.login());
            Assert.Equal(TestEnv.SiteId, LabradorSettings.load().siteid);

            // The change is saved before the call, as in the first step, because the test expects
            // Server.login to use the saved wrong password and return false rather than throw.
            s.setPassword("wrong");
            s.save();
            Assert.False(Server.login());

            // Nothing is expected to listen on port 1, so a failed connection surfaces as a
            // WebException instead of a false result.
            s.server = "localhost:1";
            s.save();
            Assert.Throws<WebException>(() => Server.login());
        }

        [Fact]
        public void LoadSiteInfoFillsTheSettingsAndAnUnknownSiteEndsInNullReference()
        {
            TestEnv.Settings();
            // The reload below checks that loadSiteInfo saves what it fetched as well as returning
            // it, and the port check checks that the local SNMP port survives the merge.
            LabradorSettings s = Server.loadSiteInfo();
            Assert.Equal("Demo Site", s.sitename);
            Assert.Equal("127.0.0.2", (string)s.IPRanges.Single()["start"]);
            Assert.Equal(new[] { "public" }, s.communities.Select(c => (string)c));
            Assert.Equal("Demo Site", LabradorSettings.load().sitename);
            Assert.Equal(TestEnv.Port, s.port);

            // Site 99 is unknown to the server, and the test pins the resulting
            // NullReferenceException rather than a handled error.
            s.siteid = 99;
            s.save();
            Assert.Throws<NullReferenceException>(() => Server.loadSiteInfo());
        }

        [Fact]
        public void SaveSettingsThenLoadSiteInfoRoundTrips()
        {
            // The site file is read before saveSettings rewrites it, and the finally block writes
            // it back so later tests start from the same site.
            string site = File.ReadAllText(Data + "/sites/1.json");
            try
            {
                TestEnv.Settings();
                LabradorSettings s = Server.loadSiteInfo();
                s.address = "2 Round Trip Road";
                s.communities.Add("private");
                s.save();
                Server.saveSettings();

                // Fresh local settings are written before the second load, so the address, the
                // community order (public, then private) and the user can only come back from the
                // server.
                TestEnv.Settings();
                s = Server.loadSiteInfo();
                Assert.Equal("2 Round Trip Road", s.address);
                Assert.Equal("Demo Site", s.sitename);
                Assert.Equal(new[] { "public", "private" }, s.communities.Select(c => (string)c));
                Assert.Equal(TestEnv.User, s.username);
            }
            finally
            {
                File.WriteAllText(Data + "/sites/1.json", site);
            }
        }

        [Fact]
        public void SendPrintersUploadsEveryDeviceAndHonoursCancellation()
        {
            TestEnv.Settings();
            string[] macs = { "00:11:22:33:44:01", "00:11:22:33:44:02" };
            foreach (string mac in macs)
            {
                LabradorPrinter p = TestEnv.Printer(mac.EndsWith("1") ? TestEnv.Printer1 : TestEnv.Printer2);
                p.macAddress = mac;
                p.save();
            }
            BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            List<int> progress = new List<int>();
            bw.ProgressChanged += (o, e) => progress.Add(e.ProgressPercentage);
            // The same event args are reused for both runs; Cancel must stay false after the
            // uncancelled one.
            DoWorkEventArgs args = new DoWorkEventArgs(null);
            Server.sendPrinters(bw, args);
            Assert.False(args.Cancel);
            Assert.Equal(100, progress.Last());
            foreach (string mac in macs)
            {
                // Uploaded devices are stored under devices/<site id> as the MAC without colons
                // plus .json, and each file is deleted once checked.
                JObject got = JObject.Parse(File.ReadAllText(Data + "/devices/1/" + mac.Replace(":", "") + ".json"));
                Assert.Equal(mac.EndsWith("1") ? TestEnv.Printer1 : TestEnv.Printer2, (string)got["ipAddress"]);
                File.Delete(Data + "/devices/1/" + mac.Replace(":", "") + ".json");
            }

            // The device files were deleted above, so a cancelled run that still uploaded would
            // bring back a file whose name starts with the MAC prefix and fail the last check.
            bw.CancelAsync();
            Server.sendPrinters(bw, args);
            Assert.True(args.Cancel);
            Assert.False(Directory.GetFiles(Data + "/devices/1").Any(f => f.Contains("0011223344")));
        }

        [Fact]
        public void SendMibWalkIsStored()
        {
            TestEnv.Settings();
            // Walks left by earlier runs are counted first, so the test needs exactly one new file
            // rather than an empty folder.
            int before = Directory.Exists(Data + "/mibwalks/1") ? Directory.GetFiles(Data + "/mibwalks/1").Length : 0;
            Server.sendMibWalk(new JObject { ["email"] = "walk@test", ["siteid"] = 1, ["data"] = new JArray("1.3.6.1.2.1.1.5.0 = printer") });
            string[] walks = Directory.GetFiles(Data + "/mibwalks/1");
            Assert.Equal(before + 1, walks.Length);
            Assert.Contains(walks, f => (string)JObject.Parse(File.ReadAllText(f))["email"] == "walk@test");
        }

        [Fact]
        public void UpdaterCommandsAreHandedOutOnce()
        {
            TestEnv.Settings();
            Directory.CreateDirectory(Data + "/commands");
            File.WriteAllText(Data + "/commands/1.txt", "RESTART\nSTOP\n");
            JObject cmds = Server.checkForUpdaterCmds();
            Assert.Equal(new[] { "RESTART", "STOP" }, cmds["commands"].Select(c => (string)c));
            Assert.Equal(1, (int)cmds["service"]);
            // The second call gets the string "NONE" instead of an array, so the first call
            // consumed the queued commands file.
            Assert.Equal("NONE", (string)Server.checkForUpdaterCmds()["commands"]);
        }

        [Fact]
        public void CheckServerForUpdatesComparesTheVersion()
        {
            TestEnv.Settings();
            Directory.CreateDirectory(Data + "/updates");
            try
            {
                File.WriteAllText(Data + "/updates/version.json", "{\"version\": \"99.0.0.0\", \"fileName\": \"LabradorDCA-setup.exe\"}");
                JObject obj = Server.checkServerForUpdates();
                Assert.True((bool)obj["update"]);
                // The URL joins the server address, the labrador/updates/ path and the fileName
                // from version.json.
                Assert.Equal("https://localhost:8443/labrador/updates/LabradorDCA-setup.exe", (string)obj["updateUrl"]);
                File.WriteAllText(Data + "/updates/version.json", "{\"version\": \"" + LabradorSettings.VERSION + "\", \"fileName\": \"LabradorDCA-setup.exe\"}");
                // A version equal to LabradorSettings.VERSION gives update false.
                Assert.False((bool)Server.checkServerForUpdates()["update"]);
            }
            finally
            {
                File.Delete(Data + "/updates/version.json");
            }
        }

        [Fact]
        public void ScriptUpdaterDownloadsEveryListedScriptAndSkipsOnesOutsideTheFolder()
        {
            TestEnv.Settings();
            string dir = LabradorSettings.getAppDataDir() + "/mibScripts";
            // The local scripts folder and any stray outside.ls are removed first, so the checks
            // below show only what this update wrote.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            File.Delete(LabradorSettings.getAppDataDir() + "/outside.ls");
            File.WriteAllText(Data + "/mibScripts/extra.ls", "set x String 1\n");
            File.WriteAllText(Data + "/mibScripts/outside.ls", "set x String 1\n");
            // The list names one script per line; the third entry climbs out of the mibScripts
            // folder.
            File.WriteAllText(Data + "/mibScripts/list.txt", "1.3.6.1.4.1.2435.ls\nextra.ls\n../outside.ls\n");
            try
            {
                // The update is called with null for both arguments.
                new ScriptUpdater().update(null, null);
            }
            finally
            {
                foreach (string f in new[] { "extra.ls", "outside.ls", "list.txt" }) File.Delete(Data + "/mibScripts/" + f);
            }
            // Exactly the two in-folder scripts must arrive, and the climbing entry must not be
            // written beside the folder.
            Assert.Equal(new[] { "1.3.6.1.4.1.2435.ls", "extra.ls" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("monoMeter", File.ReadAllText(dir + "/1.3.6.1.4.1.2435.ls"));
            Assert.False(File.Exists(LabradorSettings.getAppDataDir() + "/outside.ls"));
        }
    }
}
