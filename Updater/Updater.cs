/*
 * Runs as a Windows service that polls a central server on a timer and acts on the reply. Each
 * tick of the timer created in OnStart runs OnTimer on a thread-pool thread. OnTimer first fetches
 * queued commands and passes each one to adminService, which starts, stops or restarts the service
 * named LabService. It then asks the server whether an update is due. When the loaded settings and
 * the server both allow it, the installer is downloaded to the temp directory and launched
 * silently, with LabService stopped first and the timer paused around the launch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.IO;
using System.Net;
using Labrador_server;
using teldefen;

namespace Updater
{
    public class Updater : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Created in OnStart; AutoReset keeps its default of true, so Elapsed fires every interval
        /// until Stop is called.
        /// </summary>
        System.Timers.Timer _timer = null;
        /// <summary>
        /// Writes entries under the source Lab Updater in the LabUpdaterLog log, as set in
        /// InitializeComponent.
        /// </summary>
        private EventLog labUpdaterLog;
        private System.ComponentModel.IContainer components = null;
        public Updater()
        {
            labUpdaterLog = new EventLog();
            InitializeComponent();
            //event log infrastructure changes
            if (!System.Diagnostics.EventLog.SourceExists("Lab Updater"))
            {
                // Binds the source Lab Updater to the LabUpdaterLog log, the same names set on
                // labUpdaterLog, so its WriteEntry calls have a registered source.
                System.Diagnostics.EventLog.CreateEventSource("Lab Updater", "LabUpdaterLog");
            }
        }

        /// <summary>
        /// Only creates and starts the polling timer, so the first check runs one full interval
        /// after start, not immediately.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                labUpdaterLog.WriteEntry("Updater Service Started");
                _timer = new System.Timers.Timer();
                _timer.Interval = 1200000; // the timer is set to check every 20 minutes for updates 
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimer);
                _timer.Start();
            }
            catch (Exception e)
            {
                // EventLog here is the ServiceBase property, which writes to the Application log
                // under the service name, not through labUpdaterLog.
                EventLog.WriteEntry("Problem in OnStart :" + e.Message);
            }
        }

        /// <summary>
        /// Only writes a log entry; stopping the service itself is handled by ServiceBase.
        /// </summary>
        protected override void OnStop()
        {
             labUpdaterLog.WriteEntry("Service Stopped");
        }

        protected void OnTimer(object sender, System.Timers.ElapsedEventArgs args)
        {
            int service = 0;
            // Settings are loaded again on every tick, and their autoUpdate value decides below
            // whether an update is installed.
            LabradorSettings settings = LabradorSettings.load();

            labUpdaterLog.WriteEntry("Checking for update");
            
            //check the central for any commands to carry out
            Newtonsoft.Json.Linq.JObject cmds = Server.checkForUpdaterCmds(); 
            // Commands run only when the commands value is neither empty nor NONE and service
            // parses as an integer. For example, {"commands":["RESTART"],"service":"2"} sets
            // service to 2 and calls adminService("RESTART", 2).
            if(!cmds["commands"].ToString().Equals(string.Empty) && !cmds["commands"].ToString().Equals("NONE"))
            {
                if(int.TryParse(cmds["service"].ToString(),out service)){
                    // ToString on a string token gives the raw text without quotes, so each
                    // element can match the case labels in adminService.
                    foreach (Newtonsoft.Json.Linq.JToken cmd in cmds["commands"])
                    {
                        adminService(cmd.ToString(), service);
                    }
                }
            }
            

            //check on mandated DCA updates
            Newtonsoft.Json.Linq.JObject updateInfo = Server.checkServerForUpdates();
            string updateUrl = updateInfo["updateUrl"].ToString();
            // GetFileName keeps only the last path segment of the name the server sends, so
            // "files/setup.exe" becomes "setup.exe". GetTempPath ends with a separator, so plain
            // concatenation gives a full path.
            string fileName = System.IO.Path.GetFileName(updateInfo["fileName"].ToString());
            string tempDir = System.IO.Path.GetTempPath();
            string localName = tempDir+fileName;
            // When the temp path doesn't exist, c:\temp is created if needed and used as the
            // download location instead.
            if (!Directory.Exists(tempDir))
            {
                labUpdaterLog.WriteEntry("Temp directory doesn't exsist");
                if (!Directory.Exists(@"c:\temp"))
                {
                    Directory.CreateDirectory(@"c:\temp");
                }
                localName = @"c:\temp\" + fileName;
            }
            // Both the local autoUpdate setting and the server's update flag must be true;
            // otherwise nothing is downloaded and only the up-to-date entry is logged.
            if (settings.autoUpdate && (bool)updateInfo["update"])
            {
                labUpdaterLog.WriteEntry("New update found");
                using (WebClient wc = new WebClient())
                {
                    // DownloadFile blocks until the whole file is written, and replaces any file
                    // already at localName.
                    wc.DownloadFile(updateUrl, localName);
                }
                ProcessStartInfo procInfo = new ProcessStartInfo();
                procInfo.FileName = localName;
                procInfo.Arguments = "/VERYSILENT /SUPPRESSMSGBOXES";
                procInfo.UseShellExecute = true;
                // Because ErrorDialog is false, a failed launch raises an exception into the catch
                // below instead of showing a dialog.
                procInfo.ErrorDialog = false;

                try
                {
                    // LabService is stopped before the installer starts. adminService catches and
                    // logs its own failures, so the timer is still stopped on the next line.
                    adminService("STOP",0);
                    _timer.Stop();
                    labUpdaterLog.WriteEntry("Launching update....");
                    // Process.Start returns as soon as the installer process is launched; it
                    // doesn't wait for the installation to finish.
                    System.Diagnostics.Process.Start(procInfo);
                    _timer.Interval = 1200000; // the timer is set to check every 20 minutes for updates 
                }
                catch (Exception e)
                {
                    labUpdaterLog.WriteEntry("OOPS... something happened");
                    labUpdaterLog.WriteEntry("Problem in Updater OnTimer :" + e.Message, EventLogEntryType.Error);
                    adminService("START", 0); // the update did not start: LabService runs again
                }

                // The timer was stopped in the try block whether the launch worked or not, so it
                // is started again here and the next check comes one interval later.
                if (!_timer.Enabled)
                {
                    _timer.Start();
                }

            }
            else
            {
                labUpdaterLog.WriteEntry("DCA is up-to-date");
            }

        }

        /// <summary>
        /// Acts on the service named LabService according to cmd, and a command that matches no
        /// case does nothing. Every branch catches and logs its own exceptions, including the
        /// TimeoutException that WaitForStatus throws after 60 seconds.
        /// </summary>
        private void adminService(string cmd, int service)
        {
            switch (cmd)
                {
                    case "RESTART":
                        labUpdaterLog.WriteEntry("ATTEMPTING TO RESTART SERVICE :: " );
                        try
                        {
                            using (ServiceController labServiceController = new ServiceController("LabService"))
                            {
                                // RESTART stops the service from any state except Stopped and
                                // waits up to 60 seconds, then starts it unless it is Running. For
                                // example, Running is stopped and then started, while Stopped is
                                // only started. A timeout in the stop wait goes to the catch, so
                                // no start is tried.
                                if ((labServiceController.Status == ServiceControllerStatus.Running) ||
                                    (labServiceController.Status == ServiceControllerStatus.Paused) ||
                                    (labServiceController.Status == ServiceControllerStatus.PausePending) ||
                                    (labServiceController.Status == ServiceControllerStatus.StartPending) ||
                                    (labServiceController.Status == ServiceControllerStatus.StopPending))
                                {
                                    labServiceController.Stop();
                                    labServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 60));
                                }
                                if ((labServiceController.Status == ServiceControllerStatus.Stopped) ||
                                    (labServiceController.Status == ServiceControllerStatus.Paused) ||
                                    (labServiceController.Status == ServiceControllerStatus.PausePending) ||
                                    (labServiceController.Status == ServiceControllerStatus.StartPending) ||
                                    (labServiceController.Status == ServiceControllerStatus.StopPending))
                                {
                                    labServiceController.Start();
                                    labServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 60));
                                }

                                labServiceController.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            labUpdaterLog.WriteEntry("UPDATER service RESTART didn't work ::" + e.Message);
                        }

                        break;

                    case "START":
                        labUpdaterLog.WriteEntry("ATTEMPTING TO START SERVICE :: ");
                        try
                        {
                            using (ServiceController labServiceController = new ServiceController("LabService"))
                            {
                                // START acts only when the service is Stopped or Paused; a Running
                                // or pending service is left as it is.
                                if ((labServiceController.Status == ServiceControllerStatus.Stopped) ||
                                    (labServiceController.Status == ServiceControllerStatus.Paused))
                                {
                                    // Start the service if the current status is stopped.
                                    labServiceController.Start();
                                    labServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 60));
                                    labServiceController.Close();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            labUpdaterLog.WriteEntry("UPDATER service START didn't work ::" + e.Message);
                        }
                        break;
                    case "STOP":
                        labUpdaterLog.WriteEntry("STOPPING SERVICE :: ");
                        try
                        {
                            using (ServiceController labServiceController = new ServiceController("LabService"))
                            {
                                // STOP acts only when the service is Running or Paused; pending
                                // states are left as they are.
                                if ((labServiceController.Status == ServiceControllerStatus.Running) ||
                                    (labServiceController.Status == ServiceControllerStatus.Paused))
                                {
                                    labServiceController.Stop();
                                    labServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 60));
                                    labServiceController.Close();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            labUpdaterLog.WriteEntry("UPDATER service STOP didn't work ::" + e.Message);
                        }
                        break;
                    // MIBWALK only writes a log entry.
                    case "MIBWALK":
                        labUpdaterLog.WriteEntry("MIB WALK ATTEMPTED :: ");
                        break;
                }
        }

        /// <summary>
        /// When disposing is true, releases the designer container, if there is one, before the
        /// base service resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.labUpdaterLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.labUpdaterLog)).BeginInit();
            // 
            // labUpdaterLog
            // 
            this.labUpdaterLog.Log = "LabUpdaterLog";
            this.labUpdaterLog.Source = "Lab Updater";
            // 
            // Updater
            // 
            this.CanPauseAndContinue = true;
            this.ServiceName = "Updater";
            ((System.ComponentModel.ISupportInitialize)(this.labUpdaterLog)).EndInit();
        }

        #endregion
    }
}
