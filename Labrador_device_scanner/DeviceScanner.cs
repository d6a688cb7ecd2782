/*
 * Loads every saved device record (the JSON files in the printer directory) and refreshes each one
 * on its own thread, with at most 20 threads running at once. Records flagged as scout are handed
 * to ScoutReader and saved. Other records are checked over SNMP by reading back the device's
 * physical address. If it matches the stored MAC, supplies, status, name, type, location, the
 * model-specific script and the color count are refreshed and the record is saved; if it differs,
 * the record is deleted. scanPrinters coordinates the workers through a shared counter and a
 * ManualResetEvent, and reports progress to a BackgroundWorker and honours its cancellation when
 * one is passed in.
 */
using System;
using System.Threading;
using System.Net.NetworkInformation;
using Lextm.SharpSnmpLib;
using System.Linq;
using Labrador_script_reader;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using teldefen;


namespace Labrador_device_scanner
{
	public class DeviceScanner
	{
		public DeviceScanner ()
		{
		}

		/// <summary>
		/// Works as a BackgroundWorker DoWork handler, or can be called with a null sender, in
		/// which case no progress is reported and nothing can cancel it. It returns only after the
		/// thread counter has dropped back to zero.
		/// </summary>
		public void scanPrinters (object sender, DoWorkEventArgs evt)
		{
			BackgroundWorker worker = null;
			if (sender != null) {
				worker = sender as BackgroundWorker;
			}
			LabLogger.logMessage ("Gettings device information", EventLogEntryType.Information);

			string[] printers = Directory.GetFiles (LabradorPrinter.printerDir, "*.json");

			using (var resetEvent = new ManualResetEvent (false)) {
				int threadsUsed = 0;
				int maxThreads = 20;
				for (int i = 0; i < printers.Length; ) {
					while (threadsUsed < maxThreads && i < printers.Length) {
						if (worker != null && worker.CancellationPending) {
							evt.Cancel = true;
							break;
						}

						// Progress counts records started, not finished: with 4 files, starting
						// the first reports 25 and starting the last reports 100.
						int progress = ((i + 1) * 100 / printers.Length);
						if (worker != null) {
							worker.ReportProgress (progress);
						}

						// prn is declared inside the loop, so each thread's delegate captures its
						// own record. The counter is raised here on the dispatching thread, so the
						// while condition sees the new thread before it starts.
						LabradorPrinter prn = LabradorPrinter.load (printers [i]);
						Interlocked.Increment(ref threadsUsed);
						i++;
						new Thread (new ThreadStart (delegate {
							string macAddress = null;
							if (prn != null && prn.scout == 1) {
								new ScoutReader(ref prn);
								if (prn != null) {
									prn.save();
								}
							} else if (prn != null) {
								// Takes the first 6-byte entry of the interface physical-address
								// column and formats it as upper-case hex pairs joined by colons,
								// e.g. bytes 0A 0B 0C 0D 0E 0F become "0A:0B:0C:0D:0E:0F".
								OctetString[] macs = labrador_snmp.walkRaw (prn, "1.3.6.1.2.1.2.2.1.6");
								foreach (OctetString mac in macs) {
									if (mac.GetRaw ().Length != 6) {
										continue;
									}

									PhysicalAddress pa = mac.ToPhysicalAddress ();
									macAddress = String.Join (":", pa.GetAddressBytes ().Select (z => z.ToString ("X2")).ToArray ());
									break;
								}

								if (macAddress != null) {
									// On a mismatch the record is deleted and not refreshed, and
									// the save below is skipped too, because the two MACs differ.
									if (!prn.macAddress.Equals (macAddress)) {
										prn.delete ();
									} else {
										// readGeneralInfo must run before getNumColors, because it
										// refills the supplies list that getNumColors counts.
										readGeneralInfo (ref prn);
										runPrivateScript (ref prn);
										getNumColors (ref prn);
									}
								} else {
									LabLogger.logMessage ("Failed to read device at: " + prn.ipAddress, EventLogEntryType.Warning);
								}
							}

							// In the scout branch macAddress stays null, so this save is skipped
							// and that branch relies on its own save.
							if (prn != null && prn.macAddress.Equals (macAddress)) { // null: the record did not load
								prn.save ();
							}

							// This decrement will cause it to wait until threads used is less than max thread
							// once it already went over max thread. The event is set first: at zero the
							// main thread disposes it.
							resetEvent.Set();
							Interlocked.Decrement(ref threadsUsed);
						})).Start ();
					}

					if (worker != null && worker.CancellationPending) {
						break;
					}

					// All devices are being checked or we've reached max thread, wait for one to end.
					resetEvent.WaitOne ();
					resetEvent.Reset ();
				}

				// All tasks assigned, but there might still be some printers left.
				while (threadsUsed > 0) {
					Thread.Sleep (10);
				}
			}
		}

		/// <summary>
		/// Clears the record's supplies and walks five columns of the marker supplies table for
		/// marker 1, retrying each walk once if it comes back empty. The types column drives the
		/// loop. Returns false when no types were read or when adding any supply threw.
		/// </summary>
		private bool readSuppliesInfo (ref LabradorPrinter prn)
		{
			bool retVal = true;
			prn.clearSupplies ();

			string[] supply_indexes = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.4.1");
			if (supply_indexes.Length < 1) {
				supply_indexes = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.4.1");
			}

			string[] supply_ids = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.5.1");
			if (supply_ids.Length < 1) {
				supply_ids = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.5.1");
			}

			string[] supply_types = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.6.1");
			if (supply_types.Length < 1) {
				supply_types = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.6.1");
			}

			string[] supply_descriptions = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.8.1");
			if (supply_descriptions.Length < 1) {
				supply_descriptions = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.8.1");
			}

			string[] supply_capacities = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.9.1");
			if (supply_capacities.Length < 1) {
				supply_capacities = labrador_snmp.walk (prn, "1.3.6.1.2.1.43.11.1.1.9.1");
			}

			if (supply_types != null && supply_types.Length > 0) {
				for (int i = 0; i < supply_types.Length; i++) {
					try {
						// It's possible that a device might get to this point
						// but have returned nothing of value.  Because we walk
						// each item separately, we need to check if we have data
						// for each array index and either contruct a fake value
						// or bow out if we don't have enough to do our work
						if(supply_indexes.Length <= i)
						{
							// The padding runs for each i in order, so a short array has exactly i
							// entries when it is grown by one. E.g. with ids of length 2 and types
							// of length 4, ids[2] and ids[3] become "0".
							Array.Resize(ref supply_indexes, supply_indexes.Length + 1);
							supply_indexes[i] = "0";

						}
						if(supply_ids.Length <= i)
						{
							Array.Resize(ref supply_ids, supply_ids.Length + 1);
							supply_ids[i] = "0";
						}
						if(supply_descriptions.Length <= i)
						{
							Array.Resize(ref supply_descriptions, supply_descriptions.Length + 1);
							supply_descriptions[i] = "0";
						}
						if(supply_capacities.Length <= i)
						{
							Array.Resize(ref supply_capacities, supply_capacities.Length + 1);
							supply_capacities[i] = "0";
						}

						// SNMP error markers and empty values count as no type.
						if (supply_types[i] == null
							|| supply_types[i].Equals(string.Empty)
							|| supply_types[i].Equals("Null", StringComparison.OrdinalIgnoreCase)
							|| supply_types[i].Equals("EndOfMibview", StringComparison.OrdinalIgnoreCase)
							|| supply_types[i].Equals("NoSuchObject", StringComparison.OrdinalIgnoreCase)
							|| supply_types[i].Equals("NoSuchInstance", StringComparison.OrdinalIgnoreCase))
						{
							// We did not get any supply information, so we've built a default one
							// of "No value" for the type and we'll add that in the hopes of 
							// having different supply types available on the device.
							supply_types[i] = "No value";
						}

						// We'll add whatever data we have here regardless.
						prn.addSupplies(supply_types[i], supply_ids[i],
										supply_indexes[i], supply_descriptions[i], supply_capacities[i]);
					} catch (Exception) {
						// The failure is logged and recorded in the return value, and the loop
						// goes on to the next supply.
						LabLogger.logMessage("Failed to retrieve supply: " + supply_types[i]);
						retVal = false;
					}
				}
			} else {
				retVal = false;
			}
			return retVal;
		}

		/// <summary>
		/// Retries the supply read once when the first attempt fails. It returns true whatever the
		/// individual reads give.
		/// </summary>
		public bool readGeneralInfo(ref LabradorPrinter prn)
		{
			if (readSuppliesInfo (ref prn) == false)
			{
				readSuppliesInfo (ref prn);
			}

			string status = labrador_snmp.getOID (prn, "1.3.6.1.2.1.25.3.5.1.1.1");
			// If the status text does not parse, TryParse leaves prn.status at 0.
			Int32.TryParse (status, out prn.status);

			byte[] errorBytes = labrador_snmp.getOIDRaw (prn, "1.3.6.1.2.1.25.3.5.1.2.1");
			long errorState = 0;
			if (errorBytes.Length > 0) {
				// The first two bytes are combined big-endian. Bytes 80 01 give 0x8001, written
				// "8001". A single byte 40 is still shifted and gives "4000". Bytes 00 04 give
				// "4", since the "X" format has no leading zeros.
				errorState += errorBytes [0];
				errorState *= (int)(Math.Pow (2, 8));
				if (errorBytes.Length > 1)
				{
					errorState += errorBytes [1];
				}
			}
			prn.errorStatus = errorState.ToString ("X");

            string consoleDisplay = labrador_snmp.getOID(prn, "1.3.6.1.2.1.43.16.5.1.2.1.1");
            // The same error markers as for the device name are blanked here.
            if (consoleDisplay.Equals("Null", StringComparison.OrdinalIgnoreCase)
                    || consoleDisplay.Equals("NoSuchInstance", StringComparison.OrdinalIgnoreCase)
                    || consoleDisplay.Equals("NoSuchObject", StringComparison.OrdinalIgnoreCase)) {
                consoleDisplay = "";
            }

            prn.consoleDisplay = consoleDisplay;

			string deviceName = labrador_snmp.getOID (prn, "1.3.6.1.2.1.1.5.0");
			if (deviceName.Equals ("Null", StringComparison.OrdinalIgnoreCase)
				|| deviceName.Equals ("NoSuchInstance", StringComparison.OrdinalIgnoreCase)
				|| deviceName.Equals ("NoSuchObject", StringComparison.OrdinalIgnoreCase)) {
				deviceName = "";
			}
			prn.deviceName = deviceName;
			prn.scantime = DateTime.Now.ToString ("G");

			string printHRMIBSearch = ".1.3.6.1.2.1.43";
			string[] result = labrador_snmp.getNext (prn, printHRMIBSearch);
			// If the next OID after the Printer-MIB root is still under that root, the device
			// implements that MIB and is typed "printer". The prefix check includes the leading
			// dot.
			if ((result.Length > 0) && (result [0].StartsWith (printHRMIBSearch)))
			{
				prn.deviceType = "printer";
			}
			else
			{
				prn.deviceType = "other";
			}

			string deviceLocation = labrador_snmp.getOID (prn, "1.3.6.1.2.1.1.6.0");
			// The location is kept only when it is non-null and not exactly "Null"; otherwise the
			// record keeps its previous value.
			if (deviceLocation != null && !(deviceLocation.Equals("Null"))) {
				prn.deviceLocation = deviceLocation;
			}

			return true;
		}

		/// <summary>
		/// The first seven arcs of sysObjectID name the script to run. E.g. "1.3.6.1.4.1.99.5.2"
		/// selects mibScripts/1.3.6.1.4.1.99.ls under the app data directory. Returns false when
		/// the identifier is too short or no such script exists.
		/// </summary>
		public bool runPrivateScript (ref LabradorPrinter prn)
		{
			string mibString = labrador_snmp.getOID (prn, "1.3.6.1.2.1.1.2.0");
			string[] parts = mibString.Trim ('.').Split ('.');
			bool retVal = true;
			if (parts.Length < 7 && prn.scout != 1) {
				LabLogger.logMessage ("No valid MIB Identifier " + prn.macAddress + " " + prn.ipAddress);
				Console.WriteLine ("No valid MIB Identifier " + prn.macAddress + " " + prn.ipAddress);
				return false;
			}

			string scriptFile = LabradorSettings.getAppDataDir () + "/mibScripts/";
			scriptFile += String.Join(".", parts, 0, 7);
			scriptFile += ".ls";
			if (File.Exists (scriptFile)) {
				ScriptReader priScript = new ScriptReader (scriptFile);
				priScript.run (prn);
			} else {
				LabLogger.logMessage ("Script File not found");
				retVal = false;
			}

			return retVal;
		}

		/// <summary>
		/// Counts supplies whose type is 3, 5, 6 or 21 and clamps the result to 1 through 4. E.g.
		/// five matches give 4, and none give 1.
		/// </summary>
		public void getNumColors (ref LabradorPrinter prn)
		{
			int numColors = 0;
			if (prn.supplies != null) {
				foreach (JToken supply in prn.supplies) {
					JObject supplyJObj = (JObject)supply;
					if (supplyJObj != null) {
						int type = (int)supplyJObj ["type"];
						if (type == 3
							|| type == 5
							|| type == 6
							|| type == 21) {
							numColors++;
						}
					}
				}
			}
			if (numColors < 1) {
				numColors = 1;
			} else if (numColors > 4) {
				numColors = 4;
			}
			prn.colors = numColors;
		}
	}
}
