/*
 * Shows one saved device's details in a fixed-size dialog, lets the user switch its type between
 * "printer" and "other", and opens child dialogs for meters, supplies and SNMP settings. The
 * constructor loads the device record from a file under LabradorPrinter.printerDir and builds
 * every control in code at fixed pixel positions. The loaded printer object is handed to each
 * child dialog, so they read and change that same instance. On close, a changed type is saved and
 * the parent tab's device list is reloaded. Deleting the device first unhooks that close handler,
 * then deletes the record, drops the parent grid's selected row and closes.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using teldefen;
using Labrador_MibWalk;
using Labrador_find_snmp;

namespace Labrador_DCA {
    public class frmPrnDetails : Form {
        /// <summary>
        /// The device record loaded in the constructor; child dialogs receive this same instance,
        /// and formClosing saves it when the type changed.
        /// </summary>
        private LabradorPrinter printer;
        /// <summary>
        /// The discovery tab that opened this dialog; its dvPrinters grid and loadPrinters are used
        /// after a delete or a type change.
        /// </summary>
        private tabDiscoveryScan parent;
        /// <summary>
        /// Holds "printer" at index 0 and "other" at index 1; formClosing compares the selected
        /// index with printer.deviceType to decide whether to save.
        /// </summary>
        private ComboBox cbType;

        /// <summary>
        /// file is a name relative to LabradorPrinter.printerDir, joined with "/" to form the path
        /// that is loaded.
        /// </summary>
        public frmPrnDetails(string file, tabDiscoveryScan parent) {
            // get the dca icon
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPrnDetails));
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));

            printer = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + file);
            this.parent = parent;
            // get the correct title
            string title = printer.description;
            // Title falls back from description to deviceName to macAddress; for example, an empty
            // description and a deviceName of "" give the MAC address as the title.
            if (title == null || title.Equals("")) {
                if (printer.deviceName.Equals("")) {
                    title = printer.macAddress;
                } else {
                    title = printer.deviceName;
                }

                
            }
            

            Text = "Device Details - " + title;
            // The border is fixed and there are no maximize or minimize boxes, so the pixel layout
            // below keeps its size; 430 pixels leaves room for the last button row at y 370.
            Size = new System.Drawing.Size(350, 430);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;

            // create the properties
            Label lblIP = new Label();
            // Each row pairs a bold, right-aligned caption at x 10 and width 100 with its value at
            // x 120; rows are spaced 30 pixels apart, from y 10 down to y 370.
            lblIP.Text = "IP Address";
            lblIP.Font = new System.Drawing.Font(lblIP.Font, System.Drawing.FontStyle.Bold);
            lblIP.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblIP.Width = 100;
            lblIP.Location = new System.Drawing.Point(10, 10);
            lblIP.Parent = this;

            Label lblIPAdd = new Label();
            lblIPAdd.Text = printer.ipAddress;
            lblIPAdd.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblIPAdd.Width = 200;
            lblIPAdd.Location = new System.Drawing.Point(120, 10);
            lblIPAdd.Parent = this;

            Label lblMac = new Label();
            lblMac.Text = "Mac Address";
            lblMac.Font = new System.Drawing.Font(lblMac.Font, System.Drawing.FontStyle.Bold);
            lblMac.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblMac.Width = 100;
            lblMac.Location = new System.Drawing.Point(10, 40);
            lblMac.Parent = this;

            Label lblMacAdd = new Label();
            lblMacAdd.Text = printer.macAddress;
            lblMacAdd.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblMacAdd.Width = 200;
            lblMacAdd.Location = new System.Drawing.Point(120, 40);
            lblMacAdd.Parent = this;

            Label lblBrand = new Label();
            lblBrand.Text = "Brand";
            lblBrand.Font = new System.Drawing.Font(lblBrand.Font, System.Drawing.FontStyle.Bold);
            lblBrand.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblBrand.Width = 100;
            lblBrand.Location = new System.Drawing.Point(10, 70);
            lblBrand.Parent = this;

            Label lblBrandName = new Label();
            lblBrandName.Text = printer.brand;
            lblBrandName.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblBrandName.Width = 200;
            lblBrandName.Location = new System.Drawing.Point(120, 70);
            lblBrandName.Parent = this;

            Label lblDescription = new Label();
            lblDescription.Text = "Description";
            lblDescription.Font = new System.Drawing.Font(lblDescription.Font, System.Drawing.FontStyle.Bold);
            lblDescription.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblDescription.Width = 100;
            lblDescription.Location = new System.Drawing.Point(10, 100);
            lblDescription.Parent = this;

            Label lblDescriptionText = new Label();
            lblDescriptionText.Text = printer.description;
            lblDescriptionText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblDescriptionText.Width = 200;
            lblDescriptionText.Location = new System.Drawing.Point(120, 100);
            lblDescriptionText.Parent = this;

            Label lblSerial = new Label();
            lblSerial.Text = "Serial Number";
            lblSerial.Font = new System.Drawing.Font(lblSerial.Font, System.Drawing.FontStyle.Bold);
            lblSerial.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblSerial.Width = 100;
            lblSerial.Location = new System.Drawing.Point(10, 130);
            lblSerial.Parent = this;

            Label lblSerialText = new Label();
            lblSerialText.Text = printer.serial;
            lblSerialText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblSerialText.Width = 200;
            lblSerialText.Location = new System.Drawing.Point(120, 130);
            lblSerialText.Parent = this;

            Label lblType = new Label();
            lblType.Text = "Device Type";
            lblType.Font = new System.Drawing.Font(lblType.Font, System.Drawing.FontStyle.Bold);
            lblType.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblType.Width = 100;
            lblType.Location = new System.Drawing.Point(10, 160);
            lblType.Parent = this;


            // This is the only editable field on the form; its choice is read back in formClosing.
            cbType = new ComboBox();
            cbType.Items.Add("printer");
            cbType.Items.Add("other");
            
            cbType.Width = 100;
            cbType.Location = new System.Drawing.Point(120, 160);
            cbType.Parent = this;
            // Any deviceType other than exactly "printer" selects "other". For example, a stored
            // type of "scanner" shows as "other", and on close it is saved as "other" because the
            // stored value differs.
            if (printer.deviceType.Equals("printer")) cbType.SelectedIndex = 0;
            else cbType.SelectedIndex = 1;

            Label lblMono = new Label();
            lblMono.Text = "Mono";
            lblMono.Font = new System.Drawing.Font(lblMono.Font, System.Drawing.FontStyle.Bold);
            lblMono.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblMono.Width = 100;
            lblMono.Location = new System.Drawing.Point(10, 190);
            lblMono.Parent = this;


            Label lblMonoText = new Label();
            // mono, color and scan are shown through ToString, as read-only values.
            lblMonoText.Text = printer.mono.ToString();
            lblMonoText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblMonoText.Width = 200;
            lblMonoText.Location = new System.Drawing.Point(120, 190);
            lblMonoText.Parent = this;

            Label lblColor = new Label();
            lblColor.Text = "Color";
            lblColor.Font = new System.Drawing.Font(lblColor.Font, System.Drawing.FontStyle.Bold);
            lblColor.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblColor.Width = 100;
            lblColor.Location = new System.Drawing.Point(10, 220);
            lblColor.Parent = this;


            Label lblColorText = new Label();
            lblColorText.Text = printer.color.ToString();
            lblColorText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblColorText.Width = 200;
            lblColorText.Location = new System.Drawing.Point(120, 220);
            lblColorText.Parent = this;


            Label lblScan = new Label();
            lblScan.Text = "Scan";
            lblScan.Font = new System.Drawing.Font(lblScan.Font, System.Drawing.FontStyle.Bold);
            lblScan.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            lblScan.Width = 100;
            lblScan.Location = new System.Drawing.Point(10, 250);
            lblScan.Parent = this;


            Label lblScanText = new Label();
            lblScanText.Text = printer.scan.ToString();
            lblScanText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblScanText.Width = 200;
            lblScanText.Location = new System.Drawing.Point(120, 250);
            lblScanText.Parent = this;

            // The buttons sit in the value column at x 120, one per 30-pixel row, below the last
            // data row at y 250.
            Button btnViewMeters = new Button();
            btnViewMeters.Text = "View Meters";
            btnViewMeters.Width = 100;
            btnViewMeters.Location = new System.Drawing.Point(120, 280);
            btnViewMeters.Click += new EventHandler(viewMeters);
            btnViewMeters.Parent = this;

            Button btnViewSupplies = new Button();
            btnViewSupplies.Text = "View Supplies";
            btnViewSupplies.Width = 100;
            btnViewSupplies.Location = new System.Drawing.Point(120, 310);
            btnViewSupplies.Click += new EventHandler(viewSupplies);
            btnViewSupplies.Parent = this;

            Button btnViewSNMP = new Button();
            btnViewSNMP.Text = "SNMP Settings";
            btnViewSNMP.Width = 100;
            btnViewSNMP.Location = new System.Drawing.Point(120, 340);
            btnViewSNMP.Click += new EventHandler(viewSNMP);
            btnViewSNMP.Parent = this;

            Button btnDeleteDevice = new Button();
            btnDeleteDevice.Text = "Delete Device";
            btnDeleteDevice.Width = 100;
            btnDeleteDevice.Location = new System.Drawing.Point(120, 370);
            btnDeleteDevice.Click += new EventHandler(deleteDevice);
            btnDeleteDevice.Parent = this;

            // called when the form is closed
            FormClosing += new FormClosingEventHandler(formClosing);
        }

        /// <summary>
        /// Opens the meters view as a modal dialog owned by this form, passing the already loaded
        /// printer rather than re-reading the file; using disposes it once it closes.
        /// </summary>
        private void viewMeters(Object sender, EventArgs evt) {
            using (frmViewMeters frm = new frmViewMeters(printer)) {
                frm.ShowDialog(this);

            }
        }

        private void viewSupplies(Object sender, EventArgs evt) {
            using (frmViewSupplies frm = new frmViewSupplies(printer)) {
                frm.ShowDialog(this);

            }
        }

        /// <summary>
        /// The SNMP dialog saves the shared printer when it closes, so its changes apply to this
        /// form's printer object too.
        /// </summary>
        private void viewSNMP(Object sender, EventArgs evt) {
            using (frmViewSNMP frm = new frmViewSNMP(printer)) {
                frm.ShowDialog(this);

            }
        }

        private void deleteDevice(Object sender, EventArgs evt) {
            FormClosing -= formClosing; // a changed type must not save the deleted device again
            // The record is deleted before the grid row is removed, so a reload of the parent list
            // no longer finds it.
            printer.delete();
            // The row removed is the first selected row of the parent grid, which is taken to be
            // the row for this device.
            int rowindex = parent.dvPrinters.Rows.GetFirstRow(DataGridViewElementStates.Selected);
            parent.dvPrinters.Rows.RemoveAt(rowindex);

            // for some reason we need to do an explicity return on linux boxes
            OperatingSystem os = System.Environment.OSVersion;
            // Only on the Unix and MacOSX platform IDs is the parent list also reloaded from disk;
            // on other platforms removing the row is the only grid update.
            switch (os.Platform) {
                case System.PlatformID.Unix:
                case System.PlatformID.MacOSX:
                    parent.loadPrinters();
                    break;
            }

            // Closing raises FormClosing, but formClosing was detached above, so no type save
            // follows the delete.
            Close();
        }

        // save the device type when it was changed
        private void formClosing(Object sender, FormClosingEventArgs evt) {
            // A save happens only when the selection differs from the stored type, so closing
            // without a change writes nothing; when no item is selected (index -1), neither branch
            // runs.
            if (cbType.SelectedIndex == 0 && !printer.deviceType.Equals("printer")) {
                printer.deviceType = "printer";
                printer.save();
                // The list is reloaded so that the parent tab shows the new type.
                parent.loadPrinters();
            } else if (cbType.SelectedIndex == 1 && !printer.deviceType.Equals("other")) {
                printer.deviceType = "other";
                printer.save();
                parent.loadPrinters();
            }
        }

        /// <summary>
        /// Sets a 292x273 client size, a Segoe UI 9 point font and the icon resource; the
        /// constructor sets its own Size and icon directly.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPrnDetails));
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmPrnDetails";
            this.ResumeLayout(false);
        }
    }
}
