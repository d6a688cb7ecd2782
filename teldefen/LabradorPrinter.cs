/*
 * Represents one SNMP-polled device and persists it as printers/<MAC without colons>.json under
 * the app data folder. The MAC address is the record's identity, so getMacAddress must have filled
 * macAddress before save, exists or delete can work. Every instance creates the printers folder if
 * needed and copies port and timeout from the saved settings; this also happens for instances
 * Newtonsoft builds inside load, before the JSON values overwrite them. Meters and supplies are
 * JSON arrays keyed by label, and adding a label that already exists updates it in place. The
 * SNMPv3 auth and priv keys are stored encrypted, and debug text accumulates in a StringBuilder
 * exposed as a string property.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;
using Lextm.SharpSnmpLib;
using System.Net.NetworkInformation;
using System.Linq;

namespace teldefen
{
    public class LabradorPrinter
    {
        /// <summary>
        /// Static, so it is computed once on the type's first use, and that first use also creates
        /// the app data folder.
        /// </summary>
        public static string printerDir = LabradorSettings.getAppDataDir() + "/printers";
        public int port = 161;
        public string community = "public";
        public int timeout = 800;
        private StringBuilder sb_debug = new StringBuilder();
        /// <summary>
        /// The setter replaces all text and Debug() appends a line; being a public property, the
        /// debug text is written into the printer's JSON file.
        /// </summary>
        public string debug
        {
            get
            {
                return this.sb_debug.ToString();
            }
            set
            {
                this.sb_debug.Length = 0;
                this.sb_debug.Append(value);
            }
        }

        public string description;
        public string sysDescription;
        public string brand;
        public string ipAddress;
        /// <summary>
        /// Selects the SNMPv1, SNMPv2 or SNMPv3 path in labrador_snmp; any other value makes every
        /// query return an empty result.
        /// </summary>
        public int snmpVersion = 1;
        public string snmpUser = "";
        public string authProtocol = "None";
        public string authKey = "";
        public string privProtocol = "None";
        public string privKey = "";
        public int scout;
        public string macAddress;
        public string serial;
        public int colors = 1;
        public int mono;
        public int monoPrint;
        public int monoCopy;
        public int color;
        public int colorPrint;
        public int colorCopy;
        public int scan;
        public int fax;
        public JArray meters;
        public JArray supplies;
        public string scantime = "";
        public string errorStatus = "0";
        public int status;
        public int deviceStatus;
        public string consoleDisplay = "";
        public string deviceName = "";
        public string deviceType = "";
        public string deviceLocation = "";
        public bool manuAdded;
        /// <summary>
        /// Gives save one recovery attempt; save sets it to false before recursing, which stops the
        /// recursion after one extra try, and back to true after it. Not kept in the file.
        /// </summary>
        [JsonIgnore]
        public bool retry = true;

        /// <summary>
        /// Every new printer reads the settings file from disk, and the subnet scan creates one per
        /// probed address.
        /// </summary>
        public LabradorPrinter()
        {

            if (!System.IO.Directory.Exists(printerDir))
            {
                System.IO.Directory.CreateDirectory(printerDir);
            }

            LabradorSettings settings = LabradorSettings.load();
            this.port = settings.port;
            this.timeout = settings.timeout;
        }

        public void setAuthKey(string password)
        {
            string key = "AUTH_KEY_PLACEHOLDER";
            this.authKey = Encryption.Encrypt(password, key);
        }

        /// <summary>
        /// An empty key returns "" without attempting decryption.
        /// </summary>
        public string getAuthKey()
        {
            if (authKey.Length == 0) { return ""; }
            string key = "AUTH_KEY_PLACEHOLDER";
            return Encryption.Decrypt(this.authKey, key);
        }

        public void setPrivKey(string password)
        {
            string key = "PRIV_KEY_PLACEHOLDER";
            this.privKey = Encryption.Encrypt(password, key);
        }

        public string getPrivKey()
        {
            if (privKey.Length == 0) { return ""; }
            string key = "PRIV_KEY_PLACEHOLDER";
            return Encryption.Decrypt(this.privKey, key);
        }

        /// <summary>
        /// Returns null when the file cannot be read or parsed, so callers must check the result.
        /// NullValueHandling.Ignore makes JSON nulls leave the constructor defaults in place.
        /// </summary>
        public static LabradorPrinter load(string file)
        {
            LabradorPrinter printer = null;
            try
            {
                using (FileStream fStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sReader = new StreamReader(fStream))
                    {
                        using (JsonReader jReader = new JsonTextReader(sReader))
                        {
                            JsonSerializer serializer = new JsonSerializer();
                            serializer.NullValueHandling = NullValueHandling.Ignore;
                            printer = (LabradorPrinter)serializer.Deserialize(jReader, typeof(LabradorPrinter));
                        }
                    }
                }
            }
            catch (IOException IoEx)
            {
                LabLogger.logMessage("Failed to load printer :: " + file + " :: " + IoEx.Message);
            }
            catch (Exception ex)
            {
                LabLogger.logMessage("Failed to load printer non IO :: " + file + " :: " + ex.Message);
            }
            return printer;
        }
        
        /// <summary>
        /// Walks the IF-MIB ifPhysAddress column with each community in turn and stops at the first
        /// community that returns any rows. community is left set to that one, or to the last one
        /// tried if none answered. The first 6-byte entry is formatted like "00:1A:2B:3C:4D:5E";
        /// entries of other lengths, such as the empty address of a loopback interface, are
        /// skipped. macAddress stays null when no interface has a 6-byte address.
        /// </summary>
        public void getMacAddress( LabradorSettings settings )
        {
            OctetString[] macAddresses = new OctetString[0];
            foreach (JToken comm in settings.communities)
            {
                this.community = comm.ToString();
                macAddresses = labrador_snmp.walkRaw(this, "1.3.6.1.2.1.2.2.1.6");
                if (macAddresses.Length > 0)
                {
                    break;
                }
            }
            this.macAddress = null;
            foreach (OctetString os in macAddresses)
            {
                if (os.GetRaw().Length == 6)
                {
                    PhysicalAddress pa = os.ToPhysicalAddress();
                    this.macAddress = string.Join(":",
                            pa.GetAddressBytes().Select(z => z.ToString("X2")).ToArray());

                    // Six bytes always join to a non-empty string, so the loop ends at the first
                    // 6-byte address.
                    if (!string.IsNullOrEmpty(this.macAddress))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Needs macAddress to be set; it checks only for the file, not its contents.
        /// </summary>
        public bool exists()
        {
            String macAddress = this.macAddress.Replace( ":", "" );
            return File.Exists(printerDir + "/" + macAddress + ".json");
        }

        /// <summary>
        /// On a failed write, the error is logged and then one retry is made. If no file exists,
        /// the write is simply repeated. If a file does exist, it is deleted first so a partly
        /// written or stale record can't linger. In both cases retry is set to false first, so at
        /// most one extra attempt is made; a later save gets its own.
        /// </summary>
        public void save()
        {
            try
            {
                this.write();
            }
            catch (Exception ex)
            {
                // Used only for the log line when there is no MAC address to build a path from.
                string filePath = "Null MAC";
                if(this.macAddress != null && !this.macAddress.Equals(""))
                {
                    string name = this.macAddress.Replace(":", "");
                    filePath = printerDir + "/" + name + ".json";
                }
                LabLogger.logMessage("Failed to finish writing labrador printer file :: [" + filePath + "]: " + ex.Message);
                // check to see if the file actually exists on disk and the write error was something else
                if (!exists() && retry)
                {
                    retry = false;
                    this.save();
                }else if(retry)
                {
                    retry = false;
                    //there was a write error or a file still exists, we'll clean out the file and try again as this leads to
                    // invalid inventory duplicates for the printer
                    this.delete();
                    this.save();
                }
                retry = true;
            }
        }

        /// <summary>
        /// Does nothing when there is no MAC address, so save returns normally for a printer that
        /// could not be identified. StreamWriter replaces any existing file for the same MAC
        /// address.
        /// </summary>
        private void write()
        {
            if (this.macAddress != null && !this.macAddress.Equals(String.Empty))
            {
                String macAddress = this.macAddress.Replace(":", "");

                using (StreamWriter sWriter = new StreamWriter(printerDir + "/" + macAddress + ".json"))
                {
                    // Includes every public field and property, among them debug, but not retry.
                    JObject json = JObject.FromObject(this);

                    sWriter.Write(json.ToString());
                }
            }
        }

        /// <summary>
        /// Clears file attributes first so that a read-only file can still be deleted. A missing
        /// file or any other failure is logged and not rethrown.
        /// </summary>
        public void delete()
        {
            String macAddress = this.macAddress.Replace(":", "");
            String file_path = printerDir + "/" + macAddress + ".json";
            try
            {
                System.IO.File.SetAttributes(file_path, System.IO.FileAttributes.Normal);
                File.Delete(file_path);
            }
            catch(IOException IoEx)
            {
                LabLogger.logMessage("Failed to delete printer object file :: " + IoEx.Message);
            }
            catch (Exception ex)
            {
                LabLogger.logMessage("Failed to delete printer object file non IO exception :: " + ex.Message);
            }
            
        }

        public void clearMeters()
        {
            this.meters = new JArray();
        }

        /// <summary>
        /// Negative counts are stored as 0, so addMeter("total", -5) stores 0. Labels match
        /// case-sensitively, and a matching label has its count replaced instead of being added
        /// twice.
        /// </summary>
        public void addMeter(string label, int count)
        {
            if (count < 0) { count = 0; }

            if (meters == null)
            {
                this.meters = new JArray();
            }

            if (meters.Count > 0)
            {
                foreach (JObject meter in meters)
                {
                    if (meter["label"].ToString().Equals(label))
                    {
                        meter["count"] = count;
                        // Meter already exists
                        return;
                    }
                }
            }
            JObject jMeter = new JObject();
            jMeter["label"] = label;
            jMeter["count"] = count;
            this.meters.Add(jMeter);
        }

        public void clearSupplies()
        {
            this.supplies = new JArray();
        }

        /// <summary>
        /// All values are kept as strings. A label that already exists has its type, class,
        /// capacity and level overwritten, so the list holds one entry per label.
        /// </summary>
        public void addSupplies(string label, string type, string sup_class, string capacity, string level)
        {
            if(supplies == null)
            {
                supplies = new JArray();
            } else if ( supplies.Count > 0 )
            {
                
                foreach (JObject supply in supplies)
                {
                    if (supply["label"].ToString().Equals(label))
                    {
                        supply["type"] = type;
                        supply["class"] = sup_class;
                        supply["capacity"] = capacity;
                        supply["level"] = level;
                        // Supply already exists
                        return;
                    }
                }
            }
            JObject jSupply = new JObject();
            jSupply["label"] = label;
            jSupply["type"] = type;
            jSupply["class"] = sup_class;
            jSupply["capacity"] = capacity;
            jSupply["level"] = level;

            this.supplies.Add(jSupply);
        }

        /// <summary>
        /// Changes only a supply already added under that label; an unknown label or a null list
        /// leaves everything unchanged.
        /// </summary>
        public void updateSupplyLevel(string label, string level)
        {
            if(supplies == null)
            {
                return;
            }

            foreach (JObject supply in supplies)
            {
                if (supply["label"].ToString().Equals(label))
                {
                    supply["level"] = level;
                    return;
                }
            }
        }

        /// <summary>
        /// Needs meters to be non-null. Counts are stored as integers, so the string cast yields
        /// digits that int.Parse reads back; a label with no match returns 0.
        /// </summary>
        public int getMeterValue(string label)
        {
            foreach (JObject meter in meters)
            {
                if (((string)meter["label"]).Equals(label))
                {
                    return int.Parse((string)meter["count"]);
                }
            }
            return 0;
        }

        public void Debug( string text )
        {
            this.sb_debug.AppendLine( text );
        }
    }
}
