/*
 * Finds subnets to scan. For each local IPv4 address it takes the x.y.z.1–x.y.z.254 block, adds it
 * to foundRanges unless it overlaps a block already there, and then probes every address in the
 * block on up to 20 threads at once. Each probe walks the device's SNMP route table with each
 * configured community in turn, and every route destination that passes a sanity check adds its
 * own .1–.254 block in the same way. The scan runs as a BackgroundWorker DoWork handler that
 * reports progress from 0 to 100 and honors cancellation. Results are left in the static
 * foundRanges, which is replaced at the start of each run.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;

namespace teldefen
{
    public class ScanIP
    {
        public static ArrayList foundRanges;
        private static LabradorSettings settings;

        /// <summary>
        /// sender may be null for a direct call, in which case there is no progress reporting and
        /// no cancellation.
        /// </summary>
        public static void scanIPRanges(object sender, System.ComponentModel.DoWorkEventArgs evt)
        {
            BackgroundWorker worker = null;
            if ( sender != null )
            {
                worker = (sender as BackgroundWorker);
            }
            
            // Determine sweep paramters
            ArrayList localAddresses = new ArrayList();
            foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                // Matching the enum name "InterNetwork" keeps only IPv4 addresses.
                if (ip.AddressFamily.ToString() == "InterNetwork")
                {
                    localAddresses.Add(ip.ToString());
                }
            }
            // Loaded once into the static field that every probe thread reads.
            settings = LabradorSettings.load();

            int progress = 0;
            int localProgress = 0;

            // The share of 10000 given to each local address; this needs at least one local IPv4
            // address.
            int addressShare = 10000 / localAddresses.Count;

            foundRanges = new ArrayList();
            for (int j = 0; j < localAddresses.Count; j++)
            {
                labIP start = new labIP(localAddresses[j].ToString()).modifyIndex(3, 1);
                labIP end = new labIP(localAddresses[j].ToString()).modifyIndex(3, 254);


                IPRange ipRange = new IPRange(start, end);
                bool unique = true;
                foreach (IPRange range in foundRanges)
                {
                    if (range.intersects(ipRange))
                    {
                        unique = false;
                        break;
                    }
                }
                
                if(unique)
                {
                    foundRanges.Add(ipRange);
                }

                // The block is probed even when it overlaps one already found.
                labIP[] ips = ipRange.ToArray();

                int threads = 20;
                int threadsUsed = 0;
                // Each finishing probe signals this event, which wakes the loop below to fill the
                // freed thread slots.
                using (ManualResetEvent resetEvent = new ManualResetEvent(false))
                {
                    for (int i = 0; i < ips.Length;)
                    {
                        while (threadsUsed < threads && i < ips.Length)
                        {
                            // On cancellation the handler waits for probes already started before
                            // returning.
                            if( worker != null && worker.CancellationPending )
                            {
                                evt.Cancel = true;
                                while (threadsUsed > 0)
                                {
                                    Thread.Sleep(10);
                                }
                                return;
                            }
                            labIP ip = ips[i];
                            // The count rises before the thread starts, so the pool limit already
                            // covers it. ip is copied into a local so the lambda captures this
                            // address rather than the shared index i.
                            Interlocked.Increment(ref threadsUsed);
                            i++;
                            new Thread(() =>
                            {
                                scanIP(ip);
                                resetEvent.Set(); // before the count falls, so the event is not yet disposed
                                Interlocked.Decrement(ref threadsUsed);
                            }).Start();

                            // With two local addresses, addressShare is 5000. For j=1 and i=127 of 254,
                            // localProgress is 50, and progress is 50 + 50*5000/10000 = 75.
                            localProgress = (i * 100) / ips.Length;
                            progress = (j * 100) / localAddresses.Count;
                            progress = progress + ((localProgress * addressShare) / 10000);

                            if(worker != null)
                            {
                                worker.ReportProgress(progress);
                            }
                        }

                        // Blocks until at least one probe finishes, then resets the event so the
                        // next wait needs a new completion.
                        resetEvent.WaitOne();
                        resetEvent.Reset();
                    }

                    // Waits for all probes in this block to finish before moving to the next local
                    // address.
                    while (threadsUsed > 0)
                    {
                        Thread.Sleep(10);
                    }
                }
            }
        }
        /// <summary>
        /// Runs on a probe thread. Addresses listed in ignoreIPs are skipped by exact string
        /// comparison. The printer object only carries connection settings for the SNMP calls and
        /// is never saved.
        /// </summary>
        private static void scanIP(labIP ip)
        {
            LabradorPrinter prn = new LabradorPrinter();
            
                if (settings.ignoreIPs.Any(ignored => ignored.ToString().Equals(ip.ToString())))
                {
                    return;
                }

                bool foundDevice = false;
                    foreach (JToken comm in settings.communities)
                    {
                        prn.ipAddress = ip.ToString();
                        prn.port = settings.port;
                        prn.community = comm.ToString();
                        prn.timeout = settings.timeout;

                        // ipRouteDest, the destination column of the standard MIB-II IP route
                        // table.
                        string[] responses = labrador_snmp.walk(prn, "1.3.6.1.2.1.4.21.1.1");
                        foreach (string raw_ip in responses)
                        {
                            foundDevice = true;

                            //When we do a SNMP get on the route table entry, it sometimes gives us a 
                            //bad value -> ex. 10.10.11.255 -> This happens when we ask for ips that don't exist anymore or already exist.

                            labIP found = new labIP(raw_ip);
                            if (!found.containsOctetBeforeIndex(3, 255) && !found.containsOctetBeforeIndex(3, 0))
                            {
                                labIP start = found.modifyIndex(3, 1);
                                labIP end = found.modifyIndex(3, 254);

                                IPRange ipRange = new IPRange(start, end);
                                Console.WriteLine(ipRange);

                                lock (foundRanges) // other probe threads add to it at the same time
                                {
                                    bool unique = true;
                                    foreach (IPRange range in foundRanges)
                                    {
                                        if (range.intersects(ipRange))
                                        {
                                            unique = false;
                                            break;
                                        }
                                    }

                                    if (unique)
                                    {
                                        foundRanges.Add(ipRange);
                                    }
                                }
                            }
                            
                        }
                        // Stops after the first community that returned any route, so later
                        // communities are not tried on this device.
                        if (foundDevice)
                        {
                            return;
                        }
                    }
        }
    }
}
