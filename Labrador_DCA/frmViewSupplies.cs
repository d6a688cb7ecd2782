/*
 * Shows a device's supplies in a read-only grid with description, capacity, level and a computed
 * percent. The device is loaded from a file name under LabradorPrinter.printerDir or passed in,
 * and loadFrm builds the form in both cases. Each printer.supplies entry is a JSON object whose
 * "capacity" and "level" are read as strings and parsed to integers, and the percent is derived
 * from those two values.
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
    public class frmViewSupplies : Form {
        private LabradorPrinter printer;

        public frmViewSupplies(string file) {
            printer = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + file);
            loadFrm();
        }

        public frmViewSupplies(LabradorPrinter prn) {
            printer = prn;
            loadFrm();
        }

        private void loadFrm() {
            // get the dca icon
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmViewSupplies));
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            // Set on the form, so the grid created below takes this font.
            Font = new System.Drawing.Font("Segoe UI", 9f);

            // get the correct title
            string title = printer.description;
            // Title falls back from description to macAddress only.
            if (title == null || title.Equals(""))
                title = printer.macAddress;

            Text = "Device Supplies - " + title;
            Size = new System.Drawing.Size(350, 300);
            StartPosition = FormStartPosition.CenterParent;

            // draw the DataGrid
            DataGridView canvas = new DataGridView();
            canvas.Size = new System.Drawing.Size(315, 235);
            canvas.Location = new System.Drawing.Point(10, 10);
            canvas.Anchor = ((System.Windows.Forms.AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                                                                    | AnchorStyles.Left) | AnchorStyles.Right)));
            canvas.RowHeadersVisible = false;
            canvas.AllowUserToAddRows = false;
            canvas.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            canvas.EditMode = DataGridViewEditMode.EditProgrammatically;
            canvas.ReadOnly = true;
            canvas.Parent = this;


            // create data set
            DataTable dt = new DataTable();
            dt.Columns.Add("Description");
            dt.Columns.Add("Capacity", typeof(int));
            dt.Columns.Add("Level", typeof(int));
            dt.Columns.Add("Percent", typeof(int));


            // popoulate the dataSet
            if (printer != null && printer.supplies != null) {
                foreach (JObject item in printer.supplies) {

                    DataRow newRow = dt.NewRow();
                    newRow["Description"] = (string)item["label"];
                    // Int32.Parse requires capacity and level strings that hold whole numbers.
                    newRow["Capacity"] = Int32.Parse((string)item["capacity"]);
                    newRow["Level"] = Int32.Parse((string)item["level"]);

                    int percent = 0;
                    // Integer division truncates; for example, level 350 of capacity 1000 gives
                    // 35000 / 1000 = 35. A capacity of 0 or less, or a level above capacity, gives
                    // 0, unless the level is -3.
                    if ((int)newRow["Capacity"] > 0 && (int)newRow["Capacity"] >= (int) newRow["Level"]) {
                        percent = (100 * (int)newRow["Level"] / (int)newRow["Capacity"]);
                    } else if ((int)newRow["Level"] == -3) {
                        percent = 100;
                    } //end if
                    
                    newRow["Percent"] = percent;
                    dt.Rows.Add(newRow);
                }
            }

            // load the dataset into the grid
            canvas.DataSource = dt;

        }//end loadFrm

        /// <summary>
        /// Sets a 292x273 client size, a Segoe UI 9 point font and the icon resource; loadFrm sets
        /// its own Size, Font and icon.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager
                resources = new System.ComponentModel.ComponentResourceManager(typeof(frmViewSupplies));
            this.SuspendLayout();
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmViewSupplies";
            this.ResumeLayout(false);
        }

    }
}
