// J5 and J16's discovery with scanip: ScanIP probes whole /24s, so these run only inside stubs/lab.sh's
// namespace (stubs/standins.sh test runs them with ip netns exec labagent) and stop before any scan elsewhere.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
    [Trait("Category", "Lab")]
    public class LabTests : System.IDisposable
    {
        // Leaves loopback-only settings behind, so nothing outside the lab probes the lab's ranges.
        public void Dispose() => TestEnv.Settings();

        // The agent's own /24, and the printer's second network from its ipRouteDest.
        static readonly string[] Found = { "10.77.0.1 - 10.77.0.254", "10.78.1.1 - 10.78.1.254" };

        static string[] V4(IEnumerable<IPAddress> a) =>
            a.Where(i => i.AddressFamily == AddressFamily.InterNetwork).Select(i => i.ToString()).Distinct().OrderBy(i => i).ToArray();

        /// <summary>Fails unless this namespace's IPv4 addresses are 127.0.0.1 and the lab's 10.77.0.1 alone, and
        /// ScanIP's own list (the host name's addresses) is 10.77.0.1; then writes settings with loopback ranges,
        /// port 16100, a short timeout and community public.</summary>
        static LabradorSettings LabSettings()
        {
            Assert.Equal(new[] { "10.77.0.1", "127.0.0.1" }, V4(NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses).Select(u => u.Address)));
            Assert.Equal(new[] { "10.77.0.1" }, V4(Dns.GetHostEntry(Dns.GetHostName()).AddressList));
            LabradorSettings s = TestEnv.Settings();
            s.timeout = 300;
            s.communities = new JArray("public");
            return s;
        }

        static string[] Ranges(JArray r) => r.Select(j => j["start"] + " - " + j["end"]).ToArray();

        [Fact]
        public void ScanForIPRangesFindsOwnAndRoutedSubnets()
        {
            LabSettings().save();
            ScanIP.scanIPRanges(null, null);
            Assert.Equal(Found, ScanIP.foundRanges.Cast<IPRange>().OrderBy(r => r).Select(r => r.ToString()));
        }

        [Fact]
        public void ServiceDiscoveryAddsFoundRangesThatAreNew()
        {
            LabradorSettings s = LabSettings();
            s.IPRanges.Add(new JObject { ["start"] = "10.77.0.10", ["end"] = "10.77.0.20" });
            s.enabledailyscan = s.scanip = true;
            s.dailyscantime = "12:00 AM";
            s.save();
            // Server.loadSiteInfo and saveSettings cannot reach the stand-in from the lab; that is caught and logged.
            typeof(LabService.LabService).GetMethod("doWork", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new LabService.LabService(), null);
            Assert.Equal(new[] { "127.0.0.2 - 127.0.0.5", "10.77.0.10 - 10.77.0.20", Found[1] }, Ranges(LabradorSettings.load().IPRanges));
        }
    }
}
