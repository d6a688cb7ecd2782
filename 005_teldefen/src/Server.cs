/* SKELETON: to be written (issue 3). */
using System;
using System.ComponentModel;
using Newtonsoft.Json.Linq;
using teldefen;

namespace Labrador_server
{
    public class Server
    {
        public static bool login() { throw new NotImplementedException(); }
        public static LabradorSettings loadSiteInfo() { throw new NotImplementedException(); }
        public static void saveSettings() { throw new NotImplementedException(); }
        public static void sendPrinters(object sender, DoWorkEventArgs evt) { throw new NotImplementedException(); }
        public static void sendMibWalk(JObject mibWalk) { throw new NotImplementedException(); }
        public static JObject checkForUpdaterCmds() { throw new NotImplementedException(); }
        public static JObject checkServerForUpdates() { throw new NotImplementedException(); }
    }
}
