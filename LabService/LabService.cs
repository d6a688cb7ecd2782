/*
 * Runs as a Windows service that wakes on a timer, loads the shared Labrador settings and, when
 * credentials are present, decides whether to run a daily discovery scan and a periodic device
 * scan. The timer handler stops the timer, runs doWork and restarts it, so runs never overlap.
 * doWork reads the settings object, may run IP range discovery and the SNMP discovery scan, then
 * the script update, device scan and upload, and writes the updated scan timestamps back through
 * save. All events go to the service's own event log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Collections;
using System.Globalization;
using Newtonsoft.Json.Linq;
using teldefen;

namespace LabService
{
    public class LabService : ServiceBase
    {
        /// <summary>
        /// Event log for every status and error message; its Log and Source are set in
        /// InitializeComponent and match those registered by the installer.
        /// </summary>
        private EventLog labServiceLog;
        private System.Timers.Timer timer = null;
        private System.ComponentModel.IContainer components = null;


        public LabService()
        {   

            // Replaced by the instance created in InitializeComponent, which also sets the log
            // name and source.
            labServiceLog = new System.Diagnostics.EventLog();
            
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                this.labServiceLog.WriteEntry("Service Started");
                // The first tick comes two minutes after start; later ticks use the longer
                // interval set in timer_Elapsed.
                this.timer = new System.Timers.Timer();
                this.timer.Enabled = true;
                //Every interval
                this.timer.Interval = 2 * 60 * 1000;
                this.timer.Elapsed += new System.Timers.ElapsedEventHandler(this.timer_Elapsed);
                this.timer.Start();
            }
            catch (Exception ex)
            {
                // Start failures are only logged, so the service still reports as started even if
                // the timer was not set up.
                labServiceLog.WriteEntry("Problem in OnStart LabService :" + ex.Message, EventLogEntryType.Error);
            }
        }

        protected override void OnStop()
        {
            labServiceLog.WriteEntry("Service Stopped");
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs args)
        {
            try
            {
                // Stopping first keeps a long doWork from overlapping with the next tick; the
                // timer restarts after the try/catch whether or not doWork threw.
                this.timer.Stop();
                doWork();
            }
            catch (Exception ex)
            {
                labServiceLog.WriteEntry(ex.Message, EventLogEntryType.Error);
            }

            // 2000 * 1000 ms = 2,000,000 ms, roughly 33 minutes between runs after the first.
            this.timer.Interval = 2000 * 1000; //Set the interval
            this.timer.Start();
        }

        private void doWork(){
            try
            {
                this.labServiceLog.WriteEntry("Service Fired");
                    try
                    {
                        // Its failure is logged and swallowed so the settings load and scans below
                        // still run.
                        Labrador_server.Server.loadSiteInfo();
                    }
                    catch (Exception ex)
                    {
                        labServiceLog.WriteEntry("Error at Server.loadSiteInfo -> LabService :: " + ex.Message, EventLogEntryType.Error);
                    }
                LabradorSettings ls = LabradorSettings.load();

                // A site id of 0 or an empty username or password skips all scanning for this
                // tick, and nothing is saved.
                if (!(ls.siteid.Equals(0) || ls.username.Equals("") || ls.password.Equals(""))) //No credentials, dont scan
                {
                    labServiceLog.WriteEntry("Loaded Labrador Settings");

                    // ran forces both the discovery scan and the device scan below; scanToday says
                    // whether today matches the configured scan day.
                    bool ran = false;
                    bool scanToday = false;
                    if (ls.enabledailyscan)
                    {   //Scheduling Discovery Scan

                        // A pending printer clean forces a scan today regardless of the day or
                        // time setting.
                        if (ls.cleanPrinters)
                        {
                            scanToday = true;
                            ran = true;
                        }

                        if (ls.dailyscandays.ToLower().Equals("every day") | scanToday)
                        { //If scan is enabled - everyday setting
                            scanToday = true;
                        }
                        else
                        { //Select certain days
                            DateTime today = DateTime.Today;
                            // diff stays 0 when dailyscandays names no weekday, so any
                            // unrecognised value also counts as a scan day.
                            int diff = 0;
                            if (ls.dailyscandays.ToLower().Equals("sunday"))
                            {
                                // DayOfWeek values subtract as integers; for example "tuesday" on
                                // a Thursday gives 4 - 2 = 2, so no scan, and only a matching day
                                // gives 0.
                                diff = today.DayOfWeek - DayOfWeek.Sunday;
                            }
                            else if (ls.dailyscandays.ToLower().Equals("monday"))
                            {
                                diff = today.DayOfWeek - DayOfWeek.Monday;
                            }
                            else if (ls.dailyscandays.ToLower().Equals("tuesday"))
                            {
                                diff = today.DayOfWeek - DayOfWeek.Tuesday;
                            }
                            else if (ls.dailyscandays.ToLower().Equals("wednesday"))
                            {
                                diff = today.DayOfWeek - DayOfWeek.Wednesday;
                            }
                            else if (ls.dailyscandays.ToLower().Equals("thursday"))
                            {
                                diff = today.DayOfWeek - DayOfWeek.Thursday;
                            }
                            else if (ls.dailyscandays.ToLower().Equals("friday"))
                            {
                                diff = today.DayOfWeek - DayOfWeek.Friday;
                            }
                            else if (ls.dailyscandays.ToLower().Equals("saturday"))
                            {
                                diff = today.DayOfWeek - DayOfWeek.Saturday;
                            }
                            if (diff == 0) { scanToday = true; }
                        }

                        if (scanToday)
                        { //Do discovery scan

                            labServiceLog.WriteEntry("Discovery scan scheduled for today.");
                            //http://stackoverflow.com/questions/4497202/c-sharp-how-to-check-if-the-current-time-is-past-a-specified-time-for-todays-d
                            DateTime scheduledTime = DateTime.ParseExact(ls.dailyscantime, "h:mm tt", CultureInfo.InvariantCulture);

                            if (ls.lastDiscoveryScan.Equals(""))
                            {
                                ls.lastDiscoveryScan = DateTime.Parse("01,01,01");
                            }

                            // The discovery scan runs once a day, on the first tick after the
                            // scheduled time, because lastDiscoveryScan is set to now after the
                            // scan and is then later than that day's scheduled time; a printer
                            // clean bypasses the time check.
                            if ((ls.lastDiscoveryScan.CompareTo(scheduledTime) < 0 && DateTime.Now.CompareTo(scheduledTime) > 0) | ran)
                            {
                                //If the time is after the scheduled time, and the last scan time was before the scheduled time
                                //Or we are reseting printers.

                                //Clean Print Folder
                                cleanPrintFolder();

                                // Range discovery runs when IP scanning is enabled, or when
                                // printers are being cleaned and no ranges are configured yet.
                                if (ls.scanip | (ls.cleanPrinters && ls.IPRanges.Count == 0))
                                { //Scan for IPs, Or clean printers and level of IPs
                                    //Scan for IPs
                                    labServiceLog.WriteEntry("Scanning for IP ranges.");

                                    // Configured ranges are converted to IPRange objects only so
                                    // that newly found ranges can be tested against them.
                                    ArrayList knownRanges = new ArrayList();
                                    foreach (JObject ipr in ls.IPRanges)
                                    {
                                        knownRanges.Add(new IPRange(ipr["start"].ToString(), ipr["end"].ToString()));
                                    }


                                    //Scan
                                    ScanIP.scanIPRanges(null, null);

                                    //Add found, filter ones that match right now
                                    foreach (IPRange ipr in ScanIP.foundRanges)
                                    {
                                        // A found range is added only if it overlaps none of the
                                        // configured ranges, so repeated runs do not add
                                        // duplicates of known ranges.
                                        bool known = false;
                                        foreach (IPRange knownRange in knownRanges)
                                        {
                                            if (ipr.intersects(knownRange))
                                            {
                                                known = true;
                                                break;
                                            }
                                        }
                                        if (!known)
                                        {
                                            JObject newRange = new JObject();
                                            newRange["start"] = ipr.start.ToString();
                                            newRange["end"] = ipr.end.ToString();
                                            ls.IPRanges.Add(newRange);
                                        }
                                    }
                                }

                                // The clean flag is cleared and saved before the long scan, so a
                                // failure during the scan does not repeat the clean on the next
                                // tick.
                                ls.cleanPrinters = false;
                                ls.save();
                                Labrador_server.Server.saveSettings();

                                labServiceLog.WriteEntry("Running Discovery Scan");
                                Labrador_find_snmp.Scanner scanner = new Labrador_find_snmp.Scanner();
                                scanner.scan(null, null);
                                labServiceLog.WriteEntry("Discovery Scan Completed");
                                // Setting ran makes the device scan below run right after a
                                // discovery scan, whatever its own schedule says.
                                ran = true;
                                ls.lastDiscoveryScan = DateTime.Now;
                            }
                        }
                    }

                    //Just in case, we should always initially scan
                    DateTime nextScan = ls.lastscantime.AddMinutes(ls.scanInterval);

                    // For example, a last scan at 10:00 with scanInterval 60 gives a next scan at
                    // 11:00; a tick after that runs the script update, device scan and upload in
                    // that order.
                    if (nextScan.CompareTo(DateTime.Now) < 0 | ran)
                    { //Scheduled time is before now

                        labServiceLog.WriteEntry("Scanning Devices");
                        //Let's do a script update
                        labServiceLog.WriteEntry("Updating Labrador Scripts");
                        labrador_script_updater.ScriptUpdater scriptUpdater = new labrador_script_updater.ScriptUpdater();
                        scriptUpdater.update(null, null);
                        labServiceLog.WriteEntry("Labrador Scripts Updated");

                        labServiceLog.WriteEntry("Device Scan Started");
                        Labrador_device_scanner.DeviceScanner deviceScanner = new Labrador_device_scanner.DeviceScanner();
                        deviceScanner.scanPrinters(null, null);
                        labServiceLog.WriteEntry("Device Scan Finished");

                        labServiceLog.WriteEntry("Sending device information");
                        //upload all printer stuff
                        Labrador_server.Server.sendPrinters(null, null);
                        labServiceLog.WriteEntry("Device information sent");

                        // The new time only reaches storage through the save below; if any step
                        // above throws, the catch skips the save and the timestamps stay
                        // unchanged.
                        ls.lastscantime = DateTime.Now;
                        labServiceLog.WriteEntry("Last scan time: " + ls.lastscantime);
                    }
                    else
                    {
                        labServiceLog.WriteEntry("Next Scan :: " + nextScan.ToString());
                    }

                    ls.save();
                }
            }
            catch (Exception ex)
            {
                labServiceLog.WriteEntry("Failed somewhere in do work :: " + ex.Message, EventLogEntryType.Error);
            }
            
        }


        private void cleanPrintFolder()
        {
            // Deleting recursively and then recreating leaves the printer folder present and empty
            // before the discovery scan.
            if (System.IO.Directory.Exists(teldefen.LabradorPrinter.printerDir))
            {
                System.IO.Directory.Delete(teldefen.LabradorPrinter.printerDir, true);
                labServiceLog.WriteEntry("Printer Folder Deleted");
            }
            //Get rebuilt in the device scan, but just in case
            if (!System.IO.Directory.Exists(teldefen.LabradorPrinter.printerDir))
            {
                System.IO.Directory.CreateDirectory(teldefen.LabradorPrinter.printerDir);
                labServiceLog.WriteEntry("Printer Folder Created");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Log "LabService7" and source "Lab Service 7" must stay the same as in the event log
        /// installer, or writes go to a source the installer did not register.
        /// </summary>
        private void InitializeComponent()
        {
            this.labServiceLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.labServiceLog)).BeginInit();
            this.labServiceLog.Log = "LabService7";
            this.labServiceLog.Source = "Lab Service 7";
            this.CanPauseAndContinue = true;
            this.ServiceName = "LabService";
            ((System.ComponentModel.ISupportInitialize)(this.labServiceLog)).EndInit();
        }

    }
}
