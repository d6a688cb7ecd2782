/*
 * Shows a device's meter readings in a read-only grid with a description column and an integer
 * count column. The device is either loaded from a file name under LabradorPrinter.printerDir or
 * passed in already loaded, and both constructors then build the form in loadFrm. Each entry in
 * printer.meters is read as a JSON object with "label" and "count" keys.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using teldefen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Labrador_DCA {
    public class frmViewMeters : Form {
        private LabradorPrinter printer = null;

        /// <summary>
        /// file is relative to LabradorPrinter.printerDir; the record is loaded fresh from disk.
        /// </summary>
        public frmViewMeters(string file) {
            printer = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + file);
            loadFrm();
            
        }

        /// <summary>
        /// Uses the caller's printer instance as is, with no reload.
        /// </summary>
        public frmViewMeters(LabradorPrinter prn) {
            printer = prn;
            loadFrm();
            
        }

        private void loadFrm() {
            // get the dca icon
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmViewMeters));
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));

            // get the correct title

            string title = printer.description;
           

            // Unlike the details dialog, the fallback here goes straight from description to
            // macAddress and skips deviceName.
            if (title == null || title.Equals(""))
                title = printer.macAddress;

            Text = "Device Meters - " + title;
            Size = new System.Drawing.Size(350, 300);
            StartPosition = FormStartPosition.CenterParent;

            // draw the DataGrid
            DataGridView canvas = new DataGridView();
            canvas.Font = new System.Drawing.Font("Segoe UI", 9f);
            canvas.Size = new System.Drawing.Size(315, 235);
            canvas.Location = new System.Drawing.Point(10, 10);
            // Anchored on all four sides, so the grid grows and shrinks with the window; this form
            // keeps a resizable border.
            canvas.Anchor = ((System.Windows.Forms.AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                | AnchorStyles.Left)| AnchorStyles.Right)));
            canvas.RowHeadersVisible = false;
            canvas.AllowUserToAddRows = false;
            canvas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            canvas.EditMode = DataGridViewEditMode.EditProgrammatically;
            canvas.ReadOnly = true;
            canvas.Parent = this;


            // create data set
            DataTable dt = new DataTable();
            dt.Columns.Add("Description");
            // Count is typed int, so the grid holds numbers rather than text.
            dt.Columns.Add("Count", typeof(int));
            
            // popoulate the dataSet
            if (printer != null && printer.meters != null) {
                foreach (JObject item in printer.meters) {

                    DataRow newRow = dt.NewRow();
                    newRow["Description"] = (string) item["label"];
                    // The explicit cast requires every item to carry a count that converts to an
                    // int.
                    newRow["Count"] = (int) item["count"];
                    dt.Rows.Add(newRow);
                }
            }

            // load the dataset into the grid
            canvas.DataSource = dt;

        }//end loadFrm

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmViewMeters));
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmViewMeters";
            this.ResumeLayout(false);
        }

    }
}
