/*
 * Runs a small line-based script against a LabradorPrinter: for each non-blank command it reads
 * values from SNMP or literals into named variables, does integer arithmetic and comparisons on
 * them, and copies results into the printer's meters, counters, supply levels and identity fields.
 * The run method drives the loop, nextCmd yields one cleaned line at a time, and runCmd interprets
 * it, calling itself for conditional commands. The variables live in a JObject that the run method
 * resets, so values set by one line stay visible to later lines of the same run only.
 */
using System;
using System.IO;
using teldefen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Labrador_script_reader
{
	public class ScriptReader
	{
		private string file;

		/// <summary>
		/// Script variables keyed by name; values are strings from literals or SNMP, or integers
		/// from arithmetic, and a missing name reads back as null.
		/// </summary>
		private JObject vars;

		public ScriptReader (string file)
		{
			this.file = file;
		}

		public void run(LabradorPrinter prn)
		{
			// The file is opened with FileShare.ReadWrite so it can be read while another process
			// has it open for writing.
			using (FileStream fs = new FileStream (file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				using (StreamReader sr = new StreamReader (fs)) {
					vars = new JObject ();
					// Printer meters and the debug text are reset before any command runs, so a
					// run reports only what this script produces.
					prn.clearMeters ();
					prn.debug = "";
					while (!sr.EndOfStream) {
						string cmd = "";
						// A failing line is printed to the console with its error and skipped;
						// later lines still run. A missing variable reaches ToString on null here
						// and lands in this handler.
						try {
							cmd = nextCmd (sr);
							runCmd (cmd, prn);
						} catch (Exception err) {
							Console.WriteLine (cmd);
							Console.WriteLine (err.Message);
						}
					}
				}
			}
		}

		private string nextCmd(StreamReader sr)
		{
			while (!sr.EndOfStream) {
				string line = sr.ReadLine ().Trim ();
				// Everything from the first "//" onward is dropped, even inside a value: "set x
				// String a//b" becomes "set x String a".
				if (line.Contains ("//")) {
					int index = line.IndexOf ("//");
					line = line.Substring (0, index).Trim ();
				}
				if (line == null || line.Equals ("")) {

				} else {
					return (line);
				}
			}
			// Returned when only blank or comment lines remain; runCmd treats null as nothing to
			// do.
			return (null);
		}

		private void runCmd(String cmd, LabradorPrinter prn)
		{
			if(cmd == null)
				return;
			// Tokens are split on single spaces, so a doubled space yields an empty token and
			// changes the length checks below.
			string[] cmdPrts = cmd.Split (' ');
			switch (cmdPrts [0]) {
				case "set":
					if (cmdPrts.Length == 4) {
						switch (cmdPrts [2]) {
							case "String":
								prn.Debug ("set vars[" + cmdPrts [1] + "] to \"" + cmdPrts [3] + "\"");
								// A String value is a single token, since any space would push the
								// token count past 4.
								vars [cmdPrts [1]] = cmdPrts [3];
								break;
							case "OID":
								prn.Debug ("set vars[" + cmdPrts [1] + "] to OID value " + cmdPrts [3]);
								string snmpValue = labrador_snmp.getOID (prn, cmdPrts [3]);
								// SNMP error markers are folded into the literal "Null", which
								// devDesc and devSerial later turn into an empty string.
								if (snmpValue.Equals("NoSuchObject", StringComparison.OrdinalIgnoreCase)) {
									snmpValue = "Null";
								}
								if (snmpValue.Equals ("NoSuchInstance", StringComparison.OrdinalIgnoreCase)) {
									snmpValue = "Null";
								}
								else {
									if (snmpValue.Equals ("Null", StringComparison.OrdinalIgnoreCase)) {
										snmpValue = "Null";
									}
								}
								vars [cmdPrts [1]] = snmpValue;
								prn.Debug ("vars[" + cmdPrts [1] + "] = " + vars [cmdPrts [1]]);
								break;
							default:
								prn.Debug ("Invalid Set Operation: " + cmdPrts [1]);
								break;
						}
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "ifEquals":
					if (cmdPrts.Length >= 4) {
						// Tokens after the two variable names are rejoined and run as a command of
						// their own, so conditions can nest, e.g. "ifEquals a b ifEquals c d set e
						// String x".
						string tcmd = string.Join (" ", cmdPrts, 3, cmdPrts.Length - 3);
						prn.Debug ("If vars[" + cmdPrts [1] + "] = vars[" + cmdPrts [2] + "] run " + tcmd);
						prn.Debug (cmdPrts [1] + ": " + vars [cmdPrts [1]]);
						prn.Debug (cmdPrts [2] + ": " + vars [cmdPrts [2]]);
						// Values are compared by their string form, so the integer 5 and the
						// string "5" count as equal.
						if (vars [cmdPrts [1]].ToString ().Equals (vars [cmdPrts [2]].ToString ())) {
							prn.Debug ("Running Command: " + tcmd);
							runCmd (tcmd, prn);
						}
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "ifNotEqual":
					if (cmdPrts.Length >= 4) {
						string tcmd = string.Join (" ", cmdPrts, 3, cmdPrts.Length - 3);
						prn.Debug ("If vars[" + cmdPrts [1] + "] = vars[" + cmdPrts [2] + "] run " + tcmd);
						prn.Debug (cmdPrts [1] + ": " + vars [cmdPrts [1]]);
						prn.Debug (cmdPrts [2] + ": " + vars [cmdPrts [2]]);
						if (!vars [cmdPrts [1]].ToString ().Equals (vars [cmdPrts [2]].ToString ())) {
							prn.Debug ("Running Command: " + tcmd);
							runCmd (tcmd, prn);
						}
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "setMeter":
					if (cmdPrts.Length == 3) {
						prn.Debug ("set printer meter: " + cmdPrts [1] + " value: " + vars [cmdPrts [2]]);
		
						if (prn.meters == null) {
							prn.meters = new JArray ();
						}
						int value = 0;
						// A value that does not parse as an int becomes meter value 0.
						Int32.TryParse (vars [cmdPrts [2]].ToString (), out value);
						prn.addMeter (cmdPrts [1], value);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "add":
					if (cmdPrts.Length == 4) {
						prn.Debug ("start adding");
						prn.Debug ("vars[" + cmdPrts [1] + "] = vars[" + cmdPrts [2] + "] + vars[" + cmdPrts [3] + "]");
						// The JToken-to-int casts throw when an operand is missing or cannot be
						// converted, and the line is then skipped by the handler in run.
						vars [cmdPrts [1]] = (int)vars [cmdPrts [2]] + (int)vars [cmdPrts [3]];
						prn.Debug ("vars[" + cmdPrts [1] + "] = " + vars [cmdPrts [1]]);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "sub":
					if (cmdPrts.Length == 4) {
						prn.Debug ("vars[" + cmdPrts [1] + "] = vars[" + cmdPrts [2] + "] - vars[" + cmdPrts [3] + "]");
						int varNum = 0;
						int intNum = 0;
						// Unlike add, operands that fail to parse count as 0: "abc" minus 3 stores
						// -3.
						Int32.TryParse (vars [cmdPrts [2]].ToString (), out varNum);
						Int32.TryParse (vars [cmdPrts [3]].ToString (), out intNum);
						vars [cmdPrts [1]] = varNum - intNum;
						prn.Debug ("vars[" + cmdPrts [1] + "] = " + vars [cmdPrts [1]]);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "mult":
					// The factor is a literal number in the command, not a variable name.
					if (cmdPrts.Length == 4) {
						prn.Debug ("vars[" + cmdPrts [1] + "] = vars[" + cmdPrts [2] + "] * " + cmdPrts [3]);
						int varNum = 0;
						double factor = 1;
						if (Int32.TryParse (vars [cmdPrts [2]].ToString (), out varNum) && Double.TryParse (cmdPrts [3], out factor)) {
							// Math.Round uses banker's rounding by default: 5 * 0.5 = 2.5 stores
							// 2, and 7 * 0.5 = 3.5 stores 4. If either parse fails the target
							// variable keeps its old value.
							vars [cmdPrts [1]] = (int)(Math.Round (varNum * factor));
							prn.Debug ("vars[" + cmdPrts [1] + "] = " + vars [cmdPrts [1]]);
						}
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "monoMeter":
					if (cmdPrts.Length == 2) {
						int mono = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out mono);
						prn.mono = mono;
						// Negative results are clamped to 0; the other counter commands below
						// follow the same pattern.
						if (prn.mono < 0)
							prn.mono = 0;
						prn.Debug ("Mono Meter: " + prn.mono);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "monoPrintMeter":
					if (cmdPrts.Length == 2) {
						int monoPrint = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out monoPrint);
						prn.monoPrint = monoPrint;
						if (prn.monoPrint < 0)
							prn.monoPrint = 0;
						prn.Debug ("Mono Print Meter: " + prn.monoPrint);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "monoCopyMeter":
					if (cmdPrts.Length == 2) {
						int monoCopy = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out monoCopy);
						prn.monoCopy = monoCopy;
						if (prn.monoCopy < 0)
							prn.monoCopy = 0;
						prn.Debug ("Mono Copy Meter: " + prn.monoCopy);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "colorMeter":
					if (cmdPrts.Length == 2) {
						int color = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out color);
						prn.color = color;
						if (prn.color < 0)
							prn.color = 0;
						prn.Debug ("Color Meter: " + prn.color);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "colorPrintMeter":
					if (cmdPrts.Length == 2) {
						int colorPrint = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out colorPrint);
						prn.colorPrint = colorPrint;
						if (prn.colorPrint < 0)
							prn.colorPrint = 0;
						prn.Debug ("Color Print Meter: " + prn.colorPrint);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "colorCopyMeter":
					if (cmdPrts.Length == 2) {
						int colorCopy = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out colorCopy);
						prn.colorCopy = colorCopy;
						if (prn.colorCopy < 0)
							prn.colorCopy = 0;
						prn.Debug ("Color Copy Meter: " + prn.colorCopy);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "scanMeter":
					if (cmdPrts.Length == 2) {
						int scan = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out scan);
						prn.scan = scan;
						if (prn.scan < 0)
							prn.scan = 0;
						prn.Debug ("Scan Meter: " + prn.scan);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "faxMeter":
					if (cmdPrts.Length == 2) {
						int fax = 0;
						Int32.TryParse (vars [cmdPrts [1]] .ToString(), out fax);
						prn.fax = fax;
						if (prn.fax < 0)
							prn.fax = 0;
						prn.Debug ("Fax Meter: " + prn.fax);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "devDesc":
					if (cmdPrts.Length == 2) {
						// A missing variable leaves the current description untouched instead of
						// clearing it.
						if (vars [cmdPrts [1]] == null) {
							return;
						}
						prn.description = (string)vars [cmdPrts [1]];
						if (prn.description.Equals ("Null")) {
							prn.description = "";
						}
						prn.Debug ("Description: " + prn.description);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "devSerial":
					if (cmdPrts.Length == 2) {
						if (vars [cmdPrts [1]] == null) {
							return;
						}
						prn.serial = (string)vars [cmdPrts [1]];
						if (prn.serial.Equals ("Null")) {
							prn.serial = "";
						}
						prn.Debug ("Serial: " + prn.serial);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "devBrand":
					if (cmdPrts.Length == 2) {
						prn.brand = (string)vars [cmdPrts [1]];
						prn.Debug ("Brand: " + prn.brand);
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "getMeterBase":
					if (cmdPrts.Length >= 3) {
						prn.Debug ("get meter base name base: " + vars [cmdPrts [1]] + " meter base: " + vars [cmdPrts [2]]);
						// Both arguments name variables that hold OIDs to walk; the first walk
						// supplies meter labels and the second supplies counts.
						string[] labels = labrador_snmp.walk (prn, (string)vars [cmdPrts [1]]);
						string[] values = labrador_snmp.walk (prn, (string)vars [cmdPrts [2]]);
						if (prn.meters == null) {
							prn.meters = new JArray ();
						}
						for (int i = 0; i < labels.Length; i++) {
							int value = 0;
							// Labels and values are paired by position; a label without a matching
							// value gets 0, and values beyond the last label are ignored.
							if (values.Length > i) {
								Int32.TryParse (values [i], out value);
							}
							prn.Debug (labels [i] + ": " + value);
							prn.addMeter (labels [i], value);
						}
					} else {
						prn.Debug ("Invalid: " + cmd);
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "addMeter":
					if (cmdPrts.Length >= 3) {
						// The meter label is every token after the variable name, so it may
						// contain spaces.
						string meterLabel = String.Join (" ", cmdPrts, 2, cmdPrts.Length - 2);
						int value = prn.getMeterValue (meterLabel);
						prn.Debug ("add " + meterLabel + " to " + cmdPrts [1]);
						// The variable must already hold an integer-convertible value; the stored
						// meter value is added to it.
						vars [cmdPrts [1]] = (int)vars [cmdPrts [1]] + value;
						prn.Debug (cmdPrts [1] + " = " + vars [cmdPrts [1]]);
					} else {
						prn.Debug ("Invalid: " + cmd);
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "getSupplyBase":
					if (cmdPrts.Length == 3) {
						string[] labels = labrador_snmp.walk (prn, (string)vars [cmdPrts[1]]);
						string[] values = labrador_snmp.walk (prn, (string)vars [cmdPrts[2]]);
						for (int i = 0; i < labels.Length; i++) {
							string value = "0";
                                                        // Supply levels stay strings, defaulting to "0" when
                                                        // the values walk is shorter than the labels walk.
                                                        if (values.Length > i) value = values[i];
							prn.Debug ("update supply level "+labels[i]+": "+value);
							prn.updateSupplyLevel (labels [i], value);
						}
					} else {
						prn.Debug ("command unkown: " + cmdPrts [0]);
					}
					break;
				case "getCannonMeters":
					getCannonMeters (ref prn);
					break;
				default:
					prn.Debug ("command unkown: " + cmdPrts [0]);
					break;
			}
		}

		/// <summary>
		/// Walks a fixed OID subtree with repeated get-next calls and appends one meter per
		/// returned OID to prn.meters, which is not created here and so must already be non-null.
		/// Each meter records a label built from the OID's last component, the raw value as its
		/// count, that component as its index, and the full OID; e.g. an OID ending in ".12" yields
		/// index "12". The walk stops when no answer comes back, when the returned OID leaves the
		/// subtree, or after more than ten consecutive null or error values.
		/// </summary>
		private void getCannonMeters (ref LabradorPrinter prn)
		{
			int maxMisses = 10;
			int misses = 0;
			string baseOID = ".1.3.6.1.4.1.1602.1.11.1.3.1.4";
			string[] curOID = labrador_snmp.getNext (prn, baseOID);

			// getNext returns the OID at position 0 and its value at position 1; the prefix test
			// ends the walk once the next OID lies outside the base subtree.
			while (curOID.Length > 0 && curOID [0].StartsWith (baseOID)) { // empty: no answer
				int startLastMeter = curOID [0].LastIndexOf ('.');
				if (startLastMeter != -1) {
					startLastMeter++;
					string OIDindex = curOID [0].Substring (startLastMeter);
					string label = "canon meter " + OIDindex;
					JObject meter = new JObject ();
					meter ["label"] = label;
					meter ["count"] = curOID [1];
					meter ["index"] = OIDindex;
					meter ["oid"] = curOID [0];
					// Meters are appended even when the value is one of the error markers below.
					prn.meters.Add (meter);
				}
				if (curOID [1].Equals ("Null", StringComparison.OrdinalIgnoreCase) ||
				    curOID [1].Equals ("EndOfMibview", StringComparison.OrdinalIgnoreCase) ||
				    curOID [1].Equals ("NoSuchObject", StringComparison.OrdinalIgnoreCase) ||
				    curOID [1].Equals ("NoSuchInstance", StringComparison.OrdinalIgnoreCase)) {
					misses++;
				} else {
					// Only consecutive misses count; any real value resets the counter, so the
					// walk ends on the eleventh miss in a row.
					misses = 0;
				}
				if (misses > maxMisses) {
					return;
				}
				// The next request starts from the OID just returned, advancing the walk one entry
				// at a time.
				curOID = labrador_snmp.getNext (prn, curOID [0]);
			}
		}
	}
}
