/*
 * Talks to the Labrador web server. Every call posts one JSON object to settings.server +
 * settings.uri with the action, the site's credentials, site id and the agent's version, and
 * reads the JSON reply. A connection failure is left to the caller as a WebException.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using teldefen;

namespace Labrador_server
{
    public class Server
    {
        /// <summary>
        /// Goes through the proxy when settings.useProxy is set, with the default credentials when
        /// proxyWinCred is set and the proxy account otherwise.
        /// </summary>
        private static JObject post(LabradorSettings settings, string action, JObject request)
        {
            request["action"] = action;
            request["username"] = settings.username;
            request["password"] = settings.getPassword();
            request["siteid"] = settings.siteid;
            request["version"] = LabradorSettings.VERSION;
            using (WebClient client = new WebClient())
            {
                if (settings.useProxy)
                {
                    WebProxy proxy = new WebProxy(settings.proxyAddress, settings.proxyPort);
                    if (settings.proxyWinCred)
                    {
                        proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    else
                    {
                        proxy.Credentials = new NetworkCredential(settings.proxyUsername, settings.getProxyPassword(), settings.proxyDomain);
                    }
                    client.Proxy = proxy;
                }
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JObject.Parse(client.UploadString(settings.server + settings.uri, request.ToString()));
            }
        }

        /// <summary>
        /// On success the site id the server gives is saved into the settings.
        /// </summary>
        public static bool login()
        {
            LabradorSettings settings = LabradorSettings.load();
            JObject reply = post(settings, "login", new JObject());
            if (reply["success"] == null || !(bool)reply["success"])
            {
                return false;
            }
            settings.siteid = (int)reply["siteid"];
            settings.save();
            return true;
        }

        /// <summary>
        /// A reply without "settings" (unknown site or credentials) ends in a
        /// NullReferenceException, which the desktop program treats as a logout.
        /// </summary>
        public static LabradorSettings loadSiteInfo()
        {
            LabradorSettings settings = LabradorSettings.load();
            JObject reply = post(settings, "siteinfo", new JObject());
            JsonConvert.PopulateObject(reply["settings"].ToString(), settings);
            settings.save();
            return settings;
        }

        /// <summary>
        /// Sends the local settings, without the username and the passwords, as the site's.
        /// </summary>
        public static void saveSettings()
        {
            LabradorSettings settings = LabradorSettings.load();
            JObject site = JObject.FromObject(settings);
            site.Remove("username");
            site.Remove("password");
            site.Remove("proxyPassword");
            post(settings, "savesettings", new JObject { ["settings"] = site });
        }

        /// <summary>
        /// Posts every saved device file in turn; a device that fails is logged and the rest are
        /// still sent.
        /// </summary>
        public static void sendPrinters(object sender, DoWorkEventArgs evt)
        {
            BackgroundWorker worker = null;
            if (sender != null)
            {
                worker = sender as BackgroundWorker;
            }
            LabLogger.logMessage("Sending device information", System.Diagnostics.EventLogEntryType.Information);
            LabradorSettings settings = LabradorSettings.load();
            string[] printers = Directory.GetFiles(LabradorPrinter.printerDir, "*.json");
            for (int i = 0; i < printers.Length; i++)
            {
                if (worker != null && worker.CancellationPending)
                {
                    evt.Cancel = true;
                    break;
                }
                try
                {
                    post(settings, "printer", new JObject { ["printer"] = JObject.Parse(File.ReadAllText(printers[i])) });
                }
                catch (Exception ex)
                {
                    LabLogger.logMessage("Failed to send device :: " + printers[i] + " :: " + ex.Message);
                }
                if (worker != null)
                {
                    worker.ReportProgress((i + 1) * 100 / printers.Length);
                }
            }
        }

        public static void sendMibWalk(JObject mibWalk)
        {
            post(LabradorSettings.load(), "mibwalk", new JObject { ["mibwalk"] = mibWalk });
        }

        /// <summary>
        /// {"commands": "NONE"} or {"commands": [...], "service": N}.
        /// </summary>
        public static JObject checkForUpdaterCmds()
        {
            return post(LabradorSettings.load(), "updatercmds", new JObject());
        }

        /// <summary>
        /// {"update": true|false, "updateUrl": URL, "fileName": NAME}.
        /// </summary>
        public static JObject checkServerForUpdates()
        {
            return post(LabradorSettings.load(), "checkupdate", new JObject());
        }
    }
}
