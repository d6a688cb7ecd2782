/*
 * Holds the agent's site, server, SNMP, proxy and scan settings and persists them as one JSON
 * file, LabradorSettings.json, in a shared per-machine data folder, or in a per-user folder when
 * the shared one can't be created. load() fills an instance through Newtonsoft.Json, which assigns
 * public fields and property setters, so server and uri values read from disk pass through the
 * same normalization as values set in code. setPassword and setProxyPassword store passwords
 * through the Encryption helper as Base64 ciphertext, and the matching getters turn them back into
 * text. save() writes every public member back and refreshes computername first, so the file
 * always names the machine that last wrote it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace teldefen
{
    public class LabradorSettings
    {
        /// <summary>
        /// Default server base URL; the server setter below replaces it, and a blank value restores
        /// it.
        /// </summary>
        private string priv_server = "https://dcaserver.example/";
        private string priv_uri = "labrador/json_server2.php";
        private string appDataDir;
        /// <summary>
        /// Static, so JObject.FromObject in save leaves it out of the JSON file.
        /// </summary>
        public static string VERSION = "7.0.1.1";

        /// <summary>
        /// SNMP community strings tried in order by the subnet scan and the MAC lookup; the
        /// constructor seeds "public".
        /// </summary>
        public JArray communities = new JArray();
        public int port;
        public int timeout;
        public string username = "";
        public string password;
        public int siteid;
        public string sitename = "";
        public string address = "";
        public string city = "";
        public string state = "";
        public string zip = "";
        public string phone = "";
        public string fax = "";
        public string server
        {
            get { return priv_server; }
            set
            {
                value = value.Trim();
                if (value.Equals(""))
                {
                    priv_server = "https://dcaserver.example/";
                    return;
                }
                // \w+ allows only letters, digits and underscores, so any dot, colon or slash
                // sends the value to the URL branch instead.
                if (Regex.IsMatch(value, @"^\w+$"))
                {
                    value = value.ToLower();
                    // The value was lowercased just above, so "Cyvotix" and "CYVOTIX" also take
                    // this branch.
                    if (value == "cyvotix")
                    {
                        priv_server = "https://partnerportal.example/";
                        return;
                    }
                    else
                    {
                        priv_server = "https://" + value + ".dcaserver.example/";
                        return;
                    }
                }
                else
                {
                    if (value.StartsWith("http://"))
                    {
                        value = "https://" + value.Substring(7);
                    }
                    else if (!value.StartsWith("https://"))
                    {
                        value = "https://" + value;
                    }
                    if (!value.EndsWith("/"))
                    {
                        value = value + "/";
                    }
                    priv_server = value;
                }
            }
        }
        /// <summary>
        /// Strips spaces and then slashes from both ends, so " /labrador/x.php/ " becomes
        /// "labrador/x.php". That lets it be appended directly to server, which always ends in a
        /// slash.
        /// </summary>
        public string uri
        {
            get { return priv_uri; }
            set
            {
                value = value.Trim();
                //remove any trailing or leading slashes
                priv_uri = value.Trim(new Char[] { '/' });
            }
        }
        public JArray IPRanges = new JArray();
        public JArray ignoreIPs = new JArray();
        public bool useProxy;
        public string proxyAddress = "";
        public int proxyPort;
        public string proxyDomain = "";
        public string proxyUsername = "";
        public string proxyPassword = "";
        public bool proxyWinCred;
        public System.DateTime lastscantime;
        public int scanInterval = -1;
        public System.DateTime lastDiscoveryScan;
        public bool enabledailyscan;
        public string dailyscandays = "Every Day";
        public string dailyscantime = "10:00 AM";
        public bool scanip;
        public bool cleanPrinters;
        public bool cleanManualAddPrn;
        public bool autoUpdate = true;
        public bool noScout;
        public string computername = "";

        /// <summary>
        /// Defaults used for a first run or an unreadable file: one community, "public"; port 161,
        /// the standard SNMP port; timeout 800; and no site.
        /// </summary>
        public LabradorSettings()
        {
            this.appDataDir = LabradorSettings.getAppDataDir();
            this.communities.Add("public");
            this.port = 161;
            this.timeout = 800;
            this.siteid = 0;
            this.computername = Environment.MachineName;
        }

        /// <summary>
        /// Tries the shared application-data folder and switches to the per-user one only on
        /// UnauthorizedAccessException. Any other failure is logged, and the path is still
        /// returned, so callers can get a folder that was never created. LabradorPrinter also uses
        /// this method to place its printers folder.
        /// </summary>
        public static string getAppDataDir()
        {
            string appDataDir = System.IO.Path.Combine( System.Environment.GetFolderPath( System.Environment.SpecialFolder.CommonApplicationData ), "CyriVio" );
            try {
                try {
                    if (!System.IO.Directory.Exists(appDataDir)) {
                        System.IO.Directory.CreateDirectory(appDataDir);
                    }
                } catch (System.UnauthorizedAccessException) {
                    appDataDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CyriVio");
                    if (!System.IO.Directory.Exists(appDataDir)) {
                        System.IO.Directory.CreateDirectory(appDataDir);
                    }
                }
            } catch (System.Exception ex) {
                // LabLogger writes to the Windows event log, not to a file, so this works even
                // when no folder exists.
                LabLogger.logMessage("AppDataDir Error: " + ex.Message);
            }
            return appDataDir;
        }
        /// <summary>
        /// A missing file returns fresh defaults without logging, while read or parse errors are
        /// logged and also fall back to defaults. computername is always overwritten with the
        /// current machine name, so a file copied from another host does not keep that host's name.
        /// </summary>
        public static LabradorSettings load()
        {
            LabradorSettings settings = null;
            string filename = getAppDataDir() + "/LabradorSettings.json";
            if (!File.Exists(filename))
            {
                return new LabradorSettings();
            }
            try
            {
                // FileShare.ReadWrite lets the read succeed while another handle has the file open
                // for writing, such as a concurrent save.
                using (FileStream fStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sReader = new StreamReader(fStream))
                    {
                        using (JsonReader jReader = new JsonTextReader(sReader))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            settings = serializer.Deserialize<LabradorSettings>(jReader);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException UaEx)
            {
                LabLogger.logMessage("Load Error Accessing File :: " + UaEx.Message);
            }   
            catch (Exception ex)
            {
                LabLogger.logMessage("Error During Read of LabradorSettings.json ::" + ex.Message);
            }
            if (settings == null)
            {
                settings = new LabradorSettings();
            }
            settings.computername = Environment.MachineName;
            return settings;
        }

        public void setPassword(string password)
        {
            string key = "PASSWORD_KEY_PLACEHOLDER";
            this.password = Encryption.Encrypt(password, key);
        }

        /// <summary>
        /// If decryption throws, for example because the stored value is not Base64, the stored
        /// text is returned unchanged. A password left unencrypted in the file therefore still
        /// works, and a null password comes back as null.
        /// </summary>
        public string getPassword()
        {
            string pass = "";
            try
            {
                string key = "PASSWORD_KEY_PLACEHOLDER";
                pass = Encryption.Decrypt(this.password, key);
            }
            catch (Exception ex)
            {
                LabLogger.logMessage("Error with first pass check ::" + ex.Message);
                pass = this.password;
            }
            return pass;
        }

        /// <summary>
        /// Null or empty input is ignored and the previous ciphertext is kept, so this method
        /// cannot clear a stored proxy password.
        /// </summary>
        public void setProxyPassword(string password)
        {
            if (password == null || password.Equals("")) { return; }
            string key = "PROXY_KEY_PLACEHOLDER";
            this.proxyPassword = Encryption.Encrypt(password, key);
        }

        /// <summary>
        /// Unlike getPassword, nothing is caught here, so a corrupt or unencrypted stored value
        /// makes this throw.
        /// </summary>
        public string getProxyPassword()
        {
            if (proxyPassword == null || proxyPassword.Equals("")) { return ""; }
            string key = "PROXY_KEY_PLACEHOLDER";
            return Encryption.Decrypt(this.proxyPassword, key);
        }

        /// <summary>
        /// Writes to the appDataDir captured by the constructor, which also runs for instances
        /// created by load. It returns false on failure and reports only to the console, not the
        /// event log. JObject.FromObject takes public fields and properties, so server and uri are
        /// saved through their getters and the private fields are left out.
        /// </summary>
        public bool save()
        {
            computername = Environment.MachineName;
            try
            {
                using (StreamWriter sWriter = new StreamWriter(appDataDir + "/LabradorSettings.json"))
                {
                    JObject json = JObject.FromObject(this);

                    sWriter.Write(json.ToString());
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Failed to save labrador settings: " + e.Message);
                return false;
            }
            return true;
        }
    }
}
