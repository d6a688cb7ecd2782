// J16, J17: one round of each service through the code its timer calls (LabService.doWork, Updater.OnTimer).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Labrador_server;
using Newtonsoft.Json.Linq;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
    /// <summary>
    /// Runs one round of each service by calling its private methods through reflection, against
    /// the server's data folder.
    /// </summary>
    public class ServiceTests
    {
        const string Data = "/tmp/labrador-standins/dcaserver"; // the stand-in server's data folder

        /// <summary>
        /// A method name that GetMethod cannot find gives null and so a NullReferenceException on
        /// Invoke; exceptions thrown inside the method arrive wrapped in TargetInvocationException.
        /// </summary>
        static void Call(object service, string method, params object[] args)
        {
            service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
        }

        /// <summary>The site's schedule (Server.loadSiteInfo at the start of a round overwrites the local one).</summary>
        static void SiteSchedule(bool enabledailyscan, string dailyscantime)
        {
            LabradorSettings s = Server.loadSiteInfo();
            s.enabledailyscan = enabledailyscan;
            s.dailyscandays = "Every Day";
            s.dailyscantime = dailyscantime;
            s.scanInterval = 60;
            s.scanip = false;        // never true: ScanIP may only run inside a network namespace
            s.cleanPrinters = false;
            s.save();
            Server.saveSettings();
        }

        [Fact]
        public void LabServiceRound()
        {
            // No credentials: nothing is scanned.
            TestEnv.Settings(false);
            // Without credentials the round must leave no printer records and must not set
            // lastscantime.
            Call(new LabService.LabService(), "doWork");
            Assert.Empty(Directory.GetFiles(LabradorPrinter.printerDir, "*.json"));
            Assert.Equal(default(DateTime), LabradorSettings.load().lastscantime);

            // Credentials and a discovery due since midnight: discovery, scripts, device scan, upload.
            DateTime start = DateTime.Now.AddSeconds(-1);
            TestEnv.Settings();
            // A record for TestEnv.Nobody is saved before the round; the round must remove it.
            LabradorPrinter stale = TestEnv.Printer(TestEnv.Nobody);
            stale.macAddress = "02:00:00:00:00:05";
            stale.save();
            try
            {
                SiteSchedule(true, "12:00 AM");
                Call(new LabService.LabService(), "doWork");
            }
            finally
            {
                // The finally block disables the daily scan on the server again, so later rounds
                // that load the site info do not start a discovery.
                SiteSchedule(false, "10:00 AM");
            }
            LabradorSettings ls = LabradorSettings.load();
            // The start time was taken one second early, so timestamps written in the same second
            // still compare as later.
            Assert.True(ls.lastscantime > start);
            Assert.True(ls.lastDiscoveryScan > start);
            LabradorPrinter[] found = Directory.GetFiles(LabradorPrinter.printerDir, "*.json").Select(LabradorPrinter.load).ToArray();
            Assert.DoesNotContain(found, p => p.ipAddress == TestEnv.Nobody); // the folder was emptied first
            Assert.Contains(found, p => p.ipAddress == TestEnv.Printer1);
            foreach (LabradorPrinter p in found)
            {
                string sent = Path.Combine(Data, "devices", TestEnv.SiteId.ToString(), p.macAddress.Replace(":", "") + ".json");
                // Each found device must have been uploaded during this round; the file path is
                // the failure message.
                Assert.True(File.GetLastWriteTime(sent) > start, sent);
                if (p.ipAddress == TestEnv.Printer1) Assert.NotEmpty(JObject.Parse(File.ReadAllText(sent))["supplies"]); // scanned
            }
            // Every script the server lists in its folder, except list.txt itself, must now exist
            // in the local mibScripts folder.
            foreach (string script in Directory.GetFiles(Path.Combine(Data, "mibScripts")).Where(f => !f.EndsWith("list.txt")))
                Assert.True(File.Exists(Path.Combine(LabradorSettings.getAppDataDir(), "mibScripts", Path.GetFileName(script))), script);
        }

        [Fact]
        public void UpdaterRound()
        {
            TestEnv.Settings();
            LabLogger.logMessage("ServiceTests"); // LabLogger keeps Mono's default event log
            string logDir = Path.Combine(Path.GetTempPath(), "labrador-servicetests-eventlog");
            // The log folder is emptied so the logs read below hold only this test's entries.
            if (Directory.Exists(logDir)) Directory.Delete(logDir, true);
            // With a local: path Mono writes event log entries as files under that folder, which
            // the assertions read back from its LabUpdaterLog subfolder.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + logDir);
            string updates = Path.Combine(Data, "updates"), download = Path.Combine(Path.GetTempPath(), "LabradorDCA-99.0.exe");
            Updater.Updater up = null;
            try
            {
                // A queued command and a newer version on the server.
                File.WriteAllText(Path.Combine(Data, "commands", TestEnv.SiteId + ".txt"), "RESTART\n");
                File.WriteAllText(Path.Combine(updates, "LabradorDCA-99.0.exe"), "stand-in installer\n");
                File.WriteAllText(Path.Combine(updates, "version.json"), "{\"version\": \"99.0\", \"fileName\": \"LabradorDCA-99.0.exe\"}");
                up = new Updater.Updater();
                // The string array is wrapped in an object array; passed bare, it would be taken
                // as the whole argument list, and OnStart would be invoked with no arguments.
                Call(up, "OnStart", new object[] { new string[0] });
                Call(up, "OnTimer", null, null);
                Assert.Equal("stand-in installer\n", File.ReadAllText(download));
                string log = string.Concat(Directory.GetFiles(Path.Combine(logDir, "LabUpdaterLog")).Select(File.ReadAllText));
                Assert.Contains("UPDATER service RESTART didn't work ::", log); // no service manager under Mono
                Assert.Contains("New update found", log);
                Assert.Contains("ATTEMPTING TO START SERVICE", log); // the launch failed (Mono): LabService is started again
                Assert.DoesNotContain("DCA is up-to-date", log);

                // Nothing newer than VERSION: up-to-date.
                File.WriteAllText(Path.Combine(updates, "version.json"), "{\"version\": \"" + LabradorSettings.VERSION + "\", \"fileName\": \"LabradorDCA-99.0.exe\"}");
                // The earlier download is deleted so that its absence afterwards shows the
                // up-to-date round fetched nothing.
                File.Delete(download);
                Call(up, "OnTimer", null, null);
                Assert.False(File.Exists(download));
                log = string.Concat(Directory.GetFiles(Path.Combine(logDir, "LabUpdaterLog")).Select(File.ReadAllText));
                Assert.Contains("DCA is up-to-date", log);
            }
            finally
            {
                // The variable is cleared first so later tests log the default way.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                // The updater's private _timer is disposed through reflection so it does not
                // outlive the test.
                if (up != null) ((IDisposable)typeof(Updater.Updater).GetField("_timer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(up)).Dispose();
                foreach (string f in Directory.GetFiles(updates)) File.Delete(f);
                File.Delete(download);
            }
        }
    }
}
