// Shared set-up for the tests: settings that point at the stand-ins (stubs/standins.sh starts them).
using System.IO;
using Newtonsoft.Json.Linq;
using teldefen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Labrador.Tests
{
    public static class TestEnv
    {
        public const string Server = "localhost:8443";
        public const string User = "demo", Password = "demo-pass";
        public const int SiteId = 1;
        public const int Port = 16100;
        public const string Printer1 = "127.0.0.2", Printer2 = "127.0.0.3", Scout = "127.0.0.4", Nobody = "127.0.0.5";

        /// <summary>Writes fresh settings (stand-in server, SNMP port 16100, loopback range
        /// 127.0.0.2 - 127.0.0.5 only), logged in when asked, and empties the printers folder.</summary>
        public static LabradorSettings Settings(bool loggedIn = true)
        {
            Directory.CreateDirectory(LabradorPrinter.printerDir);
            foreach (string f in Directory.GetFiles(LabradorPrinter.printerDir, "*.json")) File.Delete(f);
            LabradorSettings s = new LabradorSettings();
            s.server = Server;
            s.port = Port;
            s.timeout = 1000;
            s.IPRanges.Add(new JObject { ["start"] = "127.0.0.2", ["end"] = "127.0.0.5" });
            if (loggedIn)
            {
                s.username = User;
                s.setPassword(Password);
                s.siteid = SiteId;
            }
            s.save();
            return s;
        }

        /// <summary>A device record for a stand-in address, as the program makes one.</summary>
        public static LabradorPrinter Printer(string ip = Printer1, int snmpVersion = 1)
        {
            LabradorPrinter p = new LabradorPrinter();
            p.ipAddress = ip;
            p.snmpVersion = snmpVersion;
            return p;
        }
    }
}
