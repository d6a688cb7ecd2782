/*
 * Installs the service under LocalSystem with automatic start, registers its event log, and
 * manages the service around install and uninstall. Before install it deletes a set of event log
 * sources and logs with other names if they exist. After install it starts the service, before
 * uninstall it stops it, and on commit it sets the service's failure actions with sc so that
 * Windows restarts it after a crash. Failures in these steps are written to the Application log
 * instead of stopping the installer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace LabService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        private static string printerDir = teldefen.LabradorSettings.getAppDataDir() + "/printers";

        public ProjectInstaller()
        {
            InitializeComponent();
            // Committed fires only after the whole install succeeds, so the recovery settings are
            // applied only to a fully installed service.
            this.Committed += new InstallEventHandler(onCommit);
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);


            // Each name is removed only if it exists, since deleting a missing source or log
            // throws.
            if (System.Diagnostics.EventLog.SourceExists("Labrador Service"))
            {
                System.Diagnostics.EventLog.DeleteEventSource("Labrador Service");
            }
            if (System.Diagnostics.EventLog.Exists("LabService"))
            {
                System.Diagnostics.EventLog.Delete("LabService");
            }
            if (System.Diagnostics.EventLog.Exists("LabradorBG Log"))
            {
                System.Diagnostics.EventLog.Delete("LabradorBG Log");
            }
            if (System.Diagnostics.EventLog.Exists("LabradorServiceLog"))
            {
                System.Diagnostics.EventLog.Delete("LabradorServiceLog");
            }
            if (System.Diagnostics.EventLog.Exists("labcron"))
            {
                System.Diagnostics.EventLog.Delete("labcron");
            }
            if (System.Diagnostics.EventLog.Exists("LabrService7"))
            {
                System.Diagnostics.EventLog.Delete("LabrService7");
            }
            if (System.Diagnostics.EventLog.Exists("Lab_DCA"))
            {
                System.Diagnostics.EventLog.Delete("Lab_DCA");
            }
            if (System.Diagnostics.EventLog.Exists("Lab GUI DCA7"))
            {
                System.Diagnostics.EventLog.Delete("Lab GUI DCA7");
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            try
            {
                using (ServiceController labServiceController = new ServiceController("LabService"))
                {

                    // Only a stopped or paused service is started; one that is already running or
                    // starting is left alone.
                    if (labServiceController.Status == ServiceControllerStatus.Stopped || labServiceController.Status == ServiceControllerStatus.Paused)
                    {
                        labServiceController.Start();
                        // Waits up to 40 seconds; if the service does not reach Running, the
                        // timeout exception goes to the catch and the install still completes.
                        labServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 40));

                        labServiceController.Close();

                    }

                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("Application", "OnAfterInstall method didn't work " + ex.Message);
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            try
            {
                using (ServiceController labServiceController = new ServiceController("LabService"))
                {

                    // Stopping the service before uninstall lets the installer remove its files
                    // and registration.
                    if (labServiceController.Status == ServiceControllerStatus.Running || labServiceController.Status == ServiceControllerStatus.Paused)
                    {
                        labServiceController.Stop();
                        labServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 40));

                        labServiceController.Close();

                    }

                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("Application", "OnBeforeUninstall method didn't work " + ex.Message);
            }
        }

        private void onCommit(object sender, EventArgs e)
        {
            //This is ghetto, but we need the thing to run over and over again
            //Removing the recovery setting on uninstall, would cause us to uninstall folder
            try
            {
                string serviceName = "LabService";
                // The reset period is 86400 seconds (one day) without failures before the failure
                // count resets, and each of the first two failures restarts the service after
                // 180000 ms (three minutes).
                string args = "failure " + serviceName + " reset= 86400 actions= restart/180000/restart/180000/";
                System.Diagnostics.Process.Start("sc", args);

            }
            catch (Exception)
            {
                // Only a failure to launch sc reaches here; a nonzero exit from sc itself is not
                // checked.
                EventLog.WriteEntry("Application", "Lab Service stopped -- restarting");
            }
        
        }

    }
}
