/*
 * Installs the Updater program as an automatically starting Windows service under the LocalSystem
 * account, together with its own event log, and manages that service around install and uninstall.
 * The install utility runs steps in this order. OnBeforeInstall clears any existing Lab Updater
 * source and LabUpdaterLog log so the EventLogInstaller can create them again. The child
 * installers run next, then OnAfterInstall starts the service, and finally the Committed handler
 * sets the service's failure recovery actions. OnBeforeUninstall stops the service first, and a
 * failure in these steps is written to the Application log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace Updater
{
    /// <summary>
    /// RunInstaller(true) lets the install utility find this class in the assembly and run it.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private EventLogInstaller eventLogInstaller1;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
            // Committed fires only after every installer in Installers has finished, so the
            // service registration already exists when onCommit configures it.
            this.Committed += new InstallEventHandler(onCommit);
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            if (EventLog.SourceExists("Lab Updater"))
            {
                EventLog.DeleteEventSource("Lab Updater");
            }
            if (EventLog.Exists("LabUpdaterLog"))
            {
                EventLog.Delete("LabUpdaterLog");
            }

        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            try
            {
                // The name must match serviceInstaller1.ServiceName, and the service is already
                // registered here because OnAfterInstall runs after the child installers.
                using (ServiceController updaterController = new ServiceController("Updater"))
                {
                    if ((updaterController.Status == ServiceControllerStatus.Stopped) ||
                        (updaterController.Status == ServiceControllerStatus.Paused))
                    {
                        // Start the service if the current status is stopped.
                        updaterController.Start();
                        // WaitForStatus throws a TimeoutException if Running isn't reached within
                        // 40 seconds; the catch below logs it and the installation still
                        // completes.
                        updaterController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 40));
                        updaterController.Close();
                    }

                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Application", "OnAfterInstall method didn't work " + e.Message);
            }
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            try
            {
                using (ServiceController updaterController = new ServiceController("Updater"))
                {
                    if ((updaterController.Status == ServiceControllerStatus.Running) ||
                        (updaterController.Status == ServiceControllerStatus.Paused))
                    {
                        // The service is stopped here, before the child installers run their
                        // uninstall steps and remove the service registration.
                        updaterController.Stop();
                        updaterController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 40));
                        updaterController.Close();
                    }
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Application", "OnBeforeUninstall method didn't work " + e.Message);
            }
        }

        private void onCommit(object sender, EventArgs e)
        {
            //setting auto restart and time to enable rebooting without service restart
            try
            {
                // For sc failure, reset= 86400 clears the failure count after 86400 seconds (24
                // hours). Each restart/180000 action restarts the service 180000 ms (3 minutes)
                // after the first and after the second failure.
                string args = "failure Updater reset= 86400 actions= restart/180000/restart/180000/";
                Process.Start("sc", args);
            }
            catch
            {
                EventLog.WriteEntry("Application", "UPDATER Service stopped -- restarting");
            }
        }

        /// <summary>
        /// When disposing is true, releases the designer container, if there is one, before the
        /// base installer resources.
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
            this.eventLogInstaller1 = new System.Diagnostics.EventLogInstaller();
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // eventLogInstaller1
            // 
            this.eventLogInstaller1.CategoryCount = 0;
            this.eventLogInstaller1.CategoryResourceFile = null;
            this.eventLogInstaller1.Log = "LabUpdaterLog";
            this.eventLogInstaller1.MessageResourceFile = null;
            this.eventLogInstaller1.ParameterResourceFile = null;
            this.eventLogInstaller1.Source = "Lab Updater";
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "Labrador DCA 7.0.1.0 Updater";
            this.serviceInstaller1.DisplayName = "Lab Updater";
            this.serviceInstaller1.ServiceName = "Updater";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.eventLogInstaller1,
            this.serviceInstaller1,
            this.serviceProcessInstaller1});

        }

        #endregion
    }
}
