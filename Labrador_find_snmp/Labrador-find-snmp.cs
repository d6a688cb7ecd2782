/*
 * Scans the configured IP ranges for SNMP devices and stores each one found under an interface MAC
 * address. Main runs a scan with no BackgroundWorker. scan loads the settings, sorts the ranges,
 * and starts one thread per address, keeping at most 30 alive and waiting on a reset event
 * whenever that cap is reached. Each thread calls scanIP, which tries every community string, over
 * SNMP version 1 and then version 2, until it reads a 6-byte MAC. When the printer still has no
 * MAC, a ScoutReader is tried, and the printer is saved if the reader fills one in.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Lextm.SharpSnmpLib;
using teldefen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Labrador_find_snmp
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			// With a null sender there is no worker, so nothing reports progress, cancellation is
			// never checked, and the null evt is never touched.
			new Scanner ().scan (null, null);
		}
	}

	public class Scanner {
	    private LabradorSettings settings;
	    private labIP _ip = null;
	    public labIP startip = null;
	    public labIP endip = null;
	    public IPRange currentRange = null;
	    public int totalProgress = 0;
	    private bool debug = false;

	    public Scanner() {
	    }

	    public Scanner(labIP ip, LabradorSettings settings) {
	    	_ip = ip;
	    	this.settings = settings;
	    }

		/// <summary>
		/// The signature matches DoWorkEventHandler, so this method can be attached to a
		/// BackgroundWorker's DoWork event.
		/// </summary>
		public void scan(object sender, DoWorkEventArgs evt) {
			BackgroundWorker worker = null;
			if(sender != null) worker = sender as BackgroundWorker;

			LabLogger.logMessage("Scanning for SNMP devices", EventLogEntryType.Information);

			// Settings loaded here replace any that were passed to the constructor.
			settings = LabradorSettings.load();

			IPRange[] ipranges = getIPRanges();
			
			int maxThreads = 30;
			int threadsUsed = 0;
			int currentRangeIndex = 0;

			foreach(IPRange ipRange in ipranges) {
				currentRange = ipRange;

				labIP[] ips = currentRange.ToArray();

				int index = 0;
				using (ManualResetEvent resetEvent = new ManualResetEvent(false)) {

					while (index < ips.Length) {
					    // Starts threads until 30 are running or the range has no addresses left,
					    // then drops to the wait below.
					    while (threadsUsed < maxThreads && index < ips.Length) {

					        if (worker != null && worker.CancellationPending)
					        {
					            evt.Cancel = true;
					            break;
					        }
							
							// Example: at index 50 of 200 with 4 ranges, progPercent is 25 and
							// rangeShare is 2500. For the second range, totalProgress is 25 +
							// 25*2500/10000 = 31. Only progPercent is reported to the worker.
							int progPercent = (index * 100) / ips.Length;
							int rangeShare = 10000 / (settings.IPRanges.Count);

							totalProgress = (currentRangeIndex * 100) / settings.IPRanges.Count;
							totalProgress += ((progPercent * rangeShare) / 10000);

							if(worker != null)
								worker.ReportProgress(progPercent);

					        labIP ip = ips [index];

					        // The count goes up before the thread starts, so the loop condition
					        // sees the new thread at once.
					        Interlocked.Increment(ref threadsUsed);

					        index++;

					        // ip is a new local on each pass, so every thread scans its own
					        // address.
					        new Thread(delegate() {
					            try {
					                LabradorPrinter printer = scanIP(ip, 1);
					                
					                if (printer != null)
					                {
					                    if (printer.macAddress == null || printer.macAddress.Equals(string.Empty))
					                    {
					                        new ScoutReader(ref printer);
					                        if (printer.macAddress != null && !printer.macAddress.Equals(string.Empty))
					                        {
					                            if (debug)
					                            {
					                                Console.WriteLine("Printer is scout :: " + ip);
					                            }
					                            printer.save();
					                        }
					                        else
					                        {
					                            if (debug) {
					                                Console.WriteLine("Null printer value scout check :: " + ip);
					                            }
					                        }
					                    }
					                }
					                else
					                {
					                    LabLogger.logMessage("Null printer value :: " + ip);
					                    if (debug) {
					                        Console.WriteLine("Null printer value :: " + ip);
					                    }
					                }
					            } catch (Exception e) {
					                LabLogger.logMessage("Exception thrown scanning :: " + ip + " :: " + e.Message);
					            }
					            
					            resetEvent.Set(); // before the count falls: at zero the main thread disposes the event
					            Interlocked.Decrement(ref threadsUsed);
					        }).Start();
					    }

					    if (worker != null && worker.CancellationPending)
					        break;

					    // Blocks until some thread finishes. Reset then clears the event, so the
					    // next wait needs a new completion.
					    resetEvent.WaitOne();
					    resetEvent.Reset();
					}
					
					// Waits for the remaining threads to finish before the using block disposes
					// the event.
					while (threadsUsed > 0)
					    Thread.Sleep(10);
				}
				currentRangeIndex++;

				if (worker != null && worker.CancellationPending)
				    break;
			}


		}

		/// <summary>
		/// Each entry must be a JSON object with "start" and "end" keys. The order after Sort comes
		/// from IPRange's comparison.
		/// </summary>
		private IPRange[] getIPRanges() {
			List<IPRange> list = new List<IPRange>();

			foreach(JToken token in settings.IPRanges) {
				JObject range = (JObject)token;

				list.Add(new IPRange(range["start"].ToString(), range["end"].ToString()));
			}

			list.Sort();

			return list.ToArray();
		}

		private LabradorPrinter scanIP(labIP ip, int version) {
			LabradorPrinter printer = new LabradorPrinter();

			// An address on the ignore list skips SNMP entirely and returns a printer with nothing
			// filled in.
			if(!settings.ignoreIPs.Select(c => IPAddress.Parse((string)c)).Contains(ip.ip)) {
				OctetString[] macs = new OctetString[0];

				printer.snmpVersion = version;
				printer.port = settings.port;
				printer.timeout = settings.timeout;

				foreach(JToken community in settings.communities) {
				    printer.community = community.ToString();
				    
				    printer.ipAddress = ip.ToString();

				    // Walks ifPhysAddress. The first community that returns any rows ends the
				    // loop.
				    macs = labrador_snmp.walkRaw(printer, "1.3.6.1.2.1.2.2.1.6");

				    if(macs.Length != 0) {
				        break;
				    }
				}

				string macString = null;
				if(macs.Length != 0) {
				    foreach (OctetString mac in macs) {
				        // Only 6-byte entries count, and the first one becomes uppercase
				        // colon-separated hex, such as 00:1B:2C:3D:4E:5F.
				        if (mac.GetRaw().Length != 6) {
				            continue;
				        }

				        PhysicalAddress physicalAddress = mac.ToPhysicalAddress();
				        macString = String.Join(":", physicalAddress.GetAddressBytes().Select(z => z.ToString("X2")).ToArray());
				        break;
				    }
				}

				if(macString != null && !macString.Equals(string.Empty)) {
				    // A MAC ending in :00:00 is not saved. It still counts as found, so no version
				    // 2 retry follows.
				    if(!macString.EndsWith(":00:00")) {
				        printer.macAddress = macString;

				        if (printer.exists()) {
				            if(debug) {
				                Console.WriteLine("Dupilicate found, deleting :: " + printer.macAddress + " " + ip);
				            }
				            printer.delete();
				        }

				        printer.save();
				    }   
				}

				// Only version 1 retries, so the recursion goes at most one level deep.
				if((macString == null || macString.Equals(string.Empty)) && version == 1) {
				    if(debug) {
				        Console.WriteLine("Attempting to scanIP v1 :: " + ip);
				    }
				    return scanIP(ip, 2);
				}
			}

			return printer;
		}
	}
}
