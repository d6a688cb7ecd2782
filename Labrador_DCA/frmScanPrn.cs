using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Labrador_device_scanner;

namespace Labrador_DCA {
    public class frmScanPrn : System.Windows.Forms.Form {
        private ProgressBar pgBar;
        private DeviceScanner scanner;
        private BackgroundWorker bw;

        public frmScanPrn() {
            // initialize the background worker
            bw = new BackgroundWorker();

            // get the dca icon
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmScanPrn));
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));

            Text = "Scanning Devices";
            Size = new System.Drawing.Size(298, 70); // empirical values
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Fixed3D;
            MaximizeBox = false;
            MinimizeBox = false;

            // the progress bar
            pgBar = new ProgressBar();
            pgBar.Parent = this;
            pgBar.Width = 270;
            pgBar.Location = new System.Drawing.Point(10, 10);
            pgBar.Style = ProgressBarStyle.Continuous;

            // configure the background worker
            bw.WorkerSupportsCancellation = true;

            // allows the worker to report progress updates
            bw.WorkerReportsProgress = true;

            // initialize the device scanner
            scanner = new DeviceScanner();

            // The function the background thread will run
            bw.DoWork += new DoWorkEventHandler(scanner.scanPrinters);

            // design the worker progress updater
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);

            // design the complete action event
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);

            // start the background worker
            bw.RunWorkerAsync();

            // design the form closing event handler
            FormClosing += new FormClosingEventHandler(closeWorker);
        }

        // update the progress bar whenever the background worker
        // reports a change
        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            pgBar.Value = e.ProgressPercentage;
        
        }

        // figure out the status of what happend after the 
        // background worker finished
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (e.Cancelled)
            {
                this.DialogResult = DialogResult.Cancel;            }
            else if (e.Error != null)
            {
                Console.WriteLine("Worker Error: " + e.Error.Message);
                Console.WriteLine(e.Error.StackTrace);
            }
            else
            {
                this.DialogResult = DialogResult.OK;
            }
            this.Close();
        }

        // called when the user tries to close the form
        private void closeWorker(object sender, FormClosingEventArgs evt)
        {
            // close the thread
            if (bw.WorkerSupportsCancellation)
            {
                // Cancel the asynchronous operation.
                bw.CancelAsync();
            }
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmScanPrn));
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmScanPrn";
            this.ResumeLayout(false);
        }
    }
}
