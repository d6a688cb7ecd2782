/*
 * Holds a discovery-scan tab page with a list of IP ranges to scan, a list of IPs to skip and a
 * grid of printers read from saved JSON files. The constructor places every control at a fixed
 * position, fills both lists from the settings object in sorted order and then loads the grid. The
 * add buttons open modal dialogs that receive this tab through discoveryTab, and saveSettings
 * writes both lists back into a settings object in the same shape the constructor reads. Each
 * printer row is tied to its file by its MAC address with the colons removed plus ".json".
 * startScan runs the find, script-update, scan and send dialogs in order and reloads the grid
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using teldefen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace Labrador_DCA
{
    /// <summary>
    /// Built entirely in code by the constructor, so each control's size and location are set by
    /// hand.
    /// </summary>
    public class tabDiscoveryScan : TabPage
    {
        /// <summary>
        /// Items are IPRange objects; saveSettings casts every item to IPRange, so adding any other
        /// type would throw when settings are saved.
        /// </summary>
        public ListBox IPRanges;
        /// <summary>
        /// Items are labIP objects, cast back to labIP by saveSettings.
        /// </summary>
        public ListBox IgnoreIPs;
        /// <summary>
        /// Its DataSource is replaced with a new table on every loadPrinters call, so no rows
        /// persist between reloads.
        /// </summary>
        public DataGridView dvPrinters = null;
        /// <summary>
        /// Shown by printerMenu on right-click; each of its handlers acts on the first selected
        /// grid row.
        /// </summary>
        ContextMenu printerOptions;
        private PictureBox pbLabDiscoveryLogo;
        /// <summary>
        /// Used only by startScan, to save settings before any scan dialog opens.
        /// </summary>
        frmLabradorDCA parent;

        public tabDiscoveryScan(LabradorSettings settings,frmLabradorDCA parent)
        {
            this.parent = parent;
            Text = "Discovery Scan";

            // Created early but given its parent, image and size later, after the grid is built.
            pbLabDiscoveryLogo = new PictureBox();

            //Add IP Range button
            Button btnRange = new Button();
            btnRange.Text = "Add Range";
            btnRange.Width = 105;
            btnRange.Parent = this;
            btnRange.Click += new EventHandler(this.addIPRange);
            btnRange.Location = new System.Drawing.Point(5,105);

            //Remove IP Range button
            Button btnRemRange = new Button();
            btnRemRange.Text = "Remove Range";
            btnRemRange.Width = 105;
            btnRemRange.Parent = this;
            btnRemRange.Click += new EventHandler(this.removeIPRange);
            btnRemRange.Location = new System.Drawing.Point(134,105);

            //Add IP To Ingore list
            Button btnIP = new Button();
            btnIP.Text = "Add IP";
            btnIP.Width = 105;
            btnIP.Parent = this;
            btnIP.Click += new EventHandler(this.addIgnoreIP);
            btnIP.Location = new System.Drawing.Point(405,105);

            //Remove IP from the ignore list
            Button btnIPRemove = new Button();
            btnIPRemove.Text = "Remove IP";
            btnIPRemove.Width = 105;
            btnIPRemove.Parent = this;
            btnIPRemove.Click += new EventHandler(this.removeIgnoreIP);
            btnIPRemove.Location = new System.Drawing.Point(536,105);

            //Lable for the IP Range List
            Label lblRangeList = new Label();
            lblRangeList.Text = "IP Ranges :";
            lblRangeList.Font = new System.Drawing.Font("Segoe UI",9,System.Drawing.FontStyle.Bold);
            lblRangeList.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblRangeList.Width = 90;
            lblRangeList.Parent = this;
            lblRangeList.Location = new System.Drawing.Point(5,0);

            //Label for the IP Ignore List
            Label lblIPList = new Label();
            lblIPList.Text = "Ignored IPs :";
            lblIPList.Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold);
            lblIPList.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            lblIPList.Width = 90;
            lblIPList.Parent = this;
            lblIPList.Location = new System.Drawing.Point(405,0);
           
            //Find IP Range List Button
            Button btnFindRange = new Button();
            btnFindRange.Text = "Scan for IP Ranges";
            btnFindRange.Width = 130;
            btnFindRange.Parent = this;
            btnFindRange.Click += new EventHandler(this.findIPRange);
            btnFindRange.Location = new System.Drawing.Point(258,80);

            //Button to start the discovery scan
            Button btnScan = new Button();
            btnScan.Text = "Start Scan";
            btnScan.Parent = this;
            btnScan.Width = 130;
            btnScan.Location = new System.Drawing.Point(258,105);
            btnScan.Click += new EventHandler(this.startScan);

            //List of known IP ranges
            IPRanges = new ListBox();
            // Collected into a typed list first so they can be sorted before they reach the list
            // box.
            List<IPRange> ranges = new List<IPRange>();
            foreach (JObject o in settings.IPRanges)
            {
                // Each stored range must have "start" and "end" keys; a missing key gives null and
                // ToString would throw.
                ranges.Add(new IPRange(o["start"].ToString(), o["end"].ToString()));
            }
            // List.Sort uses IPRange's own comparison; a type without one would make Sort throw
            // InvalidOperationException.
            ranges.Sort();
            IPRanges.Items.AddRange(ranges.ToArray());
            IPRanges.Height = 90;
            IPRanges.Width = 235;
            IPRanges.Parent = this;
            IPRanges.Location = new System.Drawing.Point(5,24);

            //List of ignored ip addresses
            IgnoreIPs = new ListBox();
            List<labIP> ips = new List<labIP>();
            // Each ignored IP is stored as a plain string token.
            foreach (JToken o in settings.ignoreIPs)
            {
                ips.Add(new labIP(o.ToString()));
            }
            ips.Sort();
            IgnoreIPs.Items.AddRange(ips.ToArray());
            IgnoreIPs.Height = 90;
            IgnoreIPs.Width = 235;
            IgnoreIPs.Parent = this;
            IgnoreIPs.Location = new System.Drawing.Point(405,24);

            //Grid view for the printers
            dvPrinters = new DataGridView();
            dvPrinters.Parent = this;
            dvPrinters.Location = new System.Drawing.Point(5,135);
            dvPrinters.Width = 636;
            dvPrinters.Height = 200;
            dvPrinters.RowHeadersVisible = false;
            dvPrinters.AllowUserToAddRows = false;
            dvPrinters.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Together with ReadOnly, this stops users from editing cells, so the grid only
            // changes through loadPrinters or row deletion.
            dvPrinters.EditMode = DataGridViewEditMode.EditProgrammatically;
            dvPrinters.ReadOnly = true;
            dvPrinters.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Single selection makes "first selected row" in the menu handlers unambiguous.
            dvPrinters.MultiSelect = false;
            dvPrinters.AllowUserToResizeRows = false;
            dvPrinters.CellDoubleClick += new DataGridViewCellEventHandler(this.cellDoubleClick);
            dvPrinters.MouseClick += new MouseEventHandler(this.printerMenu);
            // A row deleted with the Delete key removes its JSON file through deletePrinterRow,
            // and the grid then drops the row itself.
            dvPrinters.UserDeletingRow += new DataGridViewRowCancelEventHandler(this.deletePrinterRow);


            pbLabDiscoveryLogo.Parent = this;
            pbLabDiscoveryLogo.Image = global::Labrador_DCA.Properties.Resources.labDCAlogo3;
            pbLabDiscoveryLogo.InitialImage = global::Labrador_DCA.Properties.Resources.labDCAlogo3;
            pbLabDiscoveryLogo.Location = new System.Drawing.Point(255,10);
            pbLabDiscoveryLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            pbLabDiscoveryLogo.Name = "pbLabDiscoveryLogo";
            pbLabDiscoveryLogo.Size = new System.Drawing.Size(138,65);

            printerOptions = new System.Windows.Forms.ContextMenu();
            printerOptions.MenuItems.Add(new MenuItem("View Meters",new System.EventHandler(this.showDeviceMeters)));
            printerOptions.MenuItems.Add(new MenuItem("View Supplies",new System.EventHandler(this.showDeviceSupplies)));
            printerOptions.MenuItems.Add(new MenuItem("View SNMP Settings",new System.EventHandler(this.viewDeviceSNMP)));
            printerOptions.MenuItems.Add(new MenuItem("Delete",new System.EventHandler(this.deleteDevice)));
            printerOptions.MenuItems.Add(new MenuItem("Debug",new System.EventHandler(this.showDebug)));

            // Must come after dvPrinters is created, because loadPrinters assigns its DataSource.
            loadPrinters();

        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(tabDiscoveryScan));
            this.pbLabDiscoveryLogo = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbLabDiscoveryLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // pbLabDiscoveryLogo
            // 
            this.pbLabDiscoveryLogo.Image = global::Labrador_DCA.Properties.Resources.labDCAlogo3;
            this.pbLabDiscoveryLogo.InitialImage = global::Labrador_DCA.Properties.Resources.labDCAlogo3;
            this.pbLabDiscoveryLogo.Location = new System.Drawing.Point(0, 0);
            this.pbLabDiscoveryLogo.Name = "pbLabDiscoveryLogo";
            this.pbLabDiscoveryLogo.Size = new System.Drawing.Size(150, 100);
            ((System.ComponentModel.ISupportInitialize)(this.pbLabDiscoveryLogo)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// After removal the selection stays near the same place: with three items and index 2
        /// removed, two remain, so index 1 is selected; removing the only item leaves nothing
        /// selected.
        /// </summary>
        private void removeIPRange(Object sender, EventArgs evt)
        {
            if (IPRanges.SelectedIndex > -1)
            {
                int selected = IPRanges.SelectedIndex;
                IPRanges.Items.RemoveAt(selected);
                if ( IPRanges.Items.Count > selected )
                    IPRanges.SelectedIndex = selected;
                else if (IPRanges.Items.Count > 0 && selected > 0)
                    IPRanges.SelectedIndex = selected -1;

            }
            else
            {
                MessageBox.Show("Please select an IP range from the list to remove.", "Important Note", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// Modal: this waits until the dialog closes, and the dialog gets this tab through
        /// discoveryTab.
        /// </summary>
        private void findIPRange(Object sender, EventArgs e)
        {
            using (frmFindIPRanges frm = new frmFindIPRanges())
            {
                frm.discoveryTab = this;
                frm.ShowDialog(this);
            }
        }
     
        /// <summary>
        /// Rebuilds the grid from scratch: one row for each JSON file in the printer folder that
        /// loads, with any file that fails to load deleted from disk.
        /// </summary>
        public void loadPrinters()
        {
            DataTable dt = new DataTable();
            // The IP column holds labIP objects rather than strings so that the sort below uses
            // labIP's ordering instead of text order.
            dt.Columns.Add("IP", typeof(labIP) );
            dt.Columns.Add("MAC Address");
            dt.Columns.Add("Brand");
            dt.Columns.Add("Description");
            dt.Columns.Add("Serial Number");
            dt.Columns.Add("Mono",typeof(int));
            dt.Columns.Add("Color",typeof(int));
            dt.Columns.Add("Scan",typeof(int));
            dt.Columns.Add("Device Name");
            dt.Columns.Add("Device Type");
            dt.Columns.Add("Device Location");
            dt.Columns.Add("Console Display");
            dt.Columns.Add("Scan Time",typeof(DateTime));

            // Stays empty when the folder does not exist, which gives an empty grid rather than an
            // error.
            string[] files = new string[0];
            if (Directory.Exists(LabradorPrinter.printerDir))
            {
                files = Directory.GetFiles(LabradorPrinter.printerDir, "*.json");
            }
            
            
            LabradorPrinter prn = null;
            DataRow dr = null;
            foreach (string f in files)
            {
                prn = LabradorPrinter.load(f);
                if (prn != null)
                {
                    dr = dt.NewRow();
                    dr["IP"] = new labIP(prn.ipAddress);
                    // DataRow name lookup ignores case when no exact match exists, so "Mac
                    // Address" reaches the "MAC Address" column; the grid handlers use the same
                    // spelling.
                    dr["Mac Address"] = prn.macAddress;
                    dr["Brand"] = prn.brand;
                    dr["Description"] = prn.description;
                    dr["Serial Number"] = prn.serial;
                    dr["Mono"] = prn.mono;
                    dr["Color"] = prn.color;
                    dr["Scan"] = prn.scan;
                    dr["Device Name"] = prn.deviceName;
                    dr["Device Type"] = prn.deviceType;
                    dr["Device Location"] = prn.deviceLocation;
                    dr["Console Display"] = prn.consoleDisplay;
                    // An empty scan time leaves the cell as DBNull instead of trying to convert
                    // it.
                    if ( !prn.scantime.Equals(""))
                    {
                        dr["Scan Time"] = Convert.ToDateTime(prn.scantime);
                    }
                    dt.Rows.Add(dr);
                }
                else if (prn == null)
                {
                    // A file that LabradorPrinter.load returns null for is removed so it is not
                    // retried on the next reload; a failed delete is only logged.
                    try
                    {
                        File.Delete(f);
                    }catch(Exception e)
                    {
                        LabLogger.logMessage("Failed to delete bad file :::: " + f + " :: " + e.Message);
                    }
                }
            }
            // ToTable copies the rows in the view's sort order, so the bound table itself is
            // sorted by IP.
            dt.DefaultView.Sort = "IP  ASC";
            dt = dt.DefaultView.ToTable();
            dvPrinters.DataSource = dt;
        }

        /// <summary>
        /// RowIndex is -1 for a header double-click, which is ignored.
        /// </summary>
        private void cellDoubleClick(Object sender, DataGridViewCellEventArgs evt)
        {
            if (evt.RowIndex != -1)
            {
                DataGridViewRow row = dvPrinters.Rows[evt.RowIndex];
                string mac = row.Cells["Mac Address"].Value.ToString();
                // Turns the MAC into the printer's file name, e.g. "00:11:22:33:44:55" becomes
                // "001122334455.json".
                string filename = mac.Replace(":", "") + ".json";
                // The details form gets this tab as well as the file name.
                using (frmPrnDetails frm = new frmPrnDetails(filename, this))
                {
                    frm.ShowDialog(this);
                }
            }
         }

        /// <summary>
        /// Selects the row under the pointer before showing the menu, because every menu handler
        /// reads the first selected row rather than the clicked one.
        /// </summary>
        private void printerMenu(object sender,MouseEventArgs evt)
        {
            if ( evt.Button == MouseButtons.Right )
            {
                int currentMouseOverRow = dvPrinters.HitTest(evt.X,evt.Y).RowIndex;
                // A click below the last row or on a header gives a negative index and shows no
                // menu.
                if (currentMouseOverRow < 0)
                    return;

                dvPrinters.ClearSelection();
                dvPrinters.Rows[currentMouseOverRow].Selected = true;

                printerOptions.Show(dvPrinters, new System.Drawing.Point(evt.X,evt.Y));
            }
        }

        /// <summary>
        /// Deletes the first selected printer's JSON file and reloads the grid so the row
        /// disappears.
        /// </summary>
        private void printerKeyPress(object sender, KeyEventArgs evt)
        {
            if (evt.KeyCode == Keys.Delete)
            {
                if (dvPrinters.SelectedRows.Count > 0)
                {
                    DataGridViewRow row = dvPrinters.SelectedRows[0];
                    string mac = row.Cells["Mac Address"].Value.ToString();
                    string filename = mac.Replace(":", "") + ".json";
                    LabradorPrinter prn = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + filename);
                    prn.delete();
                    loadPrinters();
                }
            }
        }

        /// <summary>
        /// Deletes only the file; the row itself is removed by the grid after this handler unless
        /// the event is cancelled.
        /// </summary>
        private void deletePrinterRow(object sender, DataGridViewRowCancelEventArgs evt)
        {
            string mac = evt.Row.Cells["Mac Address"].Value.ToString();
            string filename = mac.Replace(":", "") + ".json";
            LabradorPrinter prn = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + filename);
            prn.delete();
        }

        private void showDeviceMeters(object sender,EventArgs evt)
        {
            // Relies on printerMenu having selected the clicked row; GetFirstRow returns -1 when
            // no row is selected.
            int selectedIndex = dvPrinters.Rows.GetFirstRow(DataGridViewElementStates.Selected);
            string mac = dvPrinters.Rows[selectedIndex].Cells["Mac Address"].Value.ToString();
            string filename = mac.Replace(":", "") + ".json";
            using (frmViewMeters frm = new frmViewMeters(filename))
            {
                // Sets the same font the tab's labels use.
                frm.Font = new System.Drawing.Font("Segoe UI", 9);
                frm.ShowDialog(this);
            }     
        }
        
        private void showDeviceSupplies(object sender, EventArgs evt)
        {
            int selectedIndex = dvPrinters.Rows.GetFirstRow(DataGridViewElementStates.Selected);
            string mac = dvPrinters.Rows[selectedIndex].Cells["Mac Address"].Value.ToString();
            string filename = mac.Replace(":", "") + ".json";
            using (frmViewSupplies frm = new frmViewSupplies(filename))
            {
                frm.ShowDialog(this);
            }    
        }
        
        private void viewDeviceSNMP(object sender, EventArgs evt)
        {
            int selectedIndex = dvPrinters.Rows.GetFirstRow(DataGridViewElementStates.Selected);
            string mac = dvPrinters.Rows[selectedIndex].Cells["Mac Address"].Value.ToString();
            string filename = mac.Replace(":", "") + ".json";

            using (frmViewSNMP frm = new frmViewSNMP(filename))
            {
                frm.ShowDialog(this);
            }    
        }

       /// <summary>
       /// Removes the grid row directly rather than reloading, then deletes the printer's file.
       /// </summary>
       private void deleteDevice(Object sender, EventArgs evt)
       {
            int selectedIndex = dvPrinters.Rows.GetFirstRow(DataGridViewElementStates.Selected);
            string mac = dvPrinters.Rows[selectedIndex].Cells["Mac Address"].Value.ToString();
            string filename = mac.Replace(":", "") + ".json";
            // The printer is loaded before its row is removed, while the selected index still
            // points at it.
            LabradorPrinter prn = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + filename);
            dvPrinters.Rows.RemoveAt(selectedIndex);
            prn.delete();

       }

       /// <summary>
       /// Writes the printer's debug field to standard output.
       /// </summary>
       private void showDebug(object sender, EventArgs evt)
        {
            int selectedIndex = dvPrinters.Rows.GetFirstRow(DataGridViewElementStates.Selected);
            string mac = dvPrinters.Rows[selectedIndex].Cells["Mac Address"].Value.ToString();
            string filename = mac.Replace(":", "") + ".json";
            LabradorPrinter prn = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + filename);
            Console.WriteLine(prn.debug);
        }

        /// <summary>
        /// Runs the scan as a fixed chain of modal dialogs; each step begins only after the
        /// previous one closes.
        /// </summary>
        private void startScan(object sender, EventArgs evt)
        {
            // Settings are saved through the parent form first, so the later dialogs work with the
            // current range and ignore lists.
            parent.saveSettings();
            bool cancelled = false;
            using (frmFind frm = new frmFind())
            {
                if (frm.ShowDialog(this) == DialogResult.Cancel)
                    cancelled = true;
            }

            // Reloads even when the find step is cancelled, so any printers it had already saved
            // still appear in the grid.
            loadPrinters();

            if (cancelled)
                return;
            //Make sure all the scripts are updated!
            using (frmUpdateScripts frm = new frmUpdateScripts())
            {
                // Cancelling the script update or the printer scan ends the chain, so results are
                // sent only after a completed scan.
                if (frm.ShowDialog(this) == DialogResult.Cancel)
                    return;
            }

            using (frmScanPrn frm = new frmScanPrn())
            {
                if (frm.ShowDialog(this) == DialogResult.Cancel )
                    return;

            }
            // Refreshes the grid with the scan results before they are sent.
            loadPrinters();
            using (frmSendPrinters frm = new frmSendPrinters())
            {
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Replaces both settings lists with the current list box contents: each range becomes an
        /// object with "start" and "end" strings, the same shape the constructor reads.
        /// </summary>
        public void saveSettings(LabradorSettings settings)
        {
            settings.IPRanges.Clear();
            foreach (IPRange range in IPRanges.Items)
            {
                JObject jRange = new JObject();
                jRange["start"] = range.start.ToString();
                jRange["end"] = range.end.ToString();
                settings.IPRanges.Add(jRange);
            }

            settings.ignoreIPs.Clear();
            foreach (labIP ip in IgnoreIPs.Items)
            {
                settings.ignoreIPs.Add(ip.ToString());
            }
        }
        
        /// <summary>
        /// Same selection-keeping rule as removeIPRange, but it checks SelectedItem for null
        /// instead of SelectedIndex.
        /// </summary>
        private void removeIgnoreIP(Object sender, EventArgs evt)
        {
            if (IgnoreIPs.SelectedItem != null)
            {
                int selected = IgnoreIPs.SelectedIndex;
                IgnoreIPs.Items.RemoveAt(selected);
                if (IgnoreIPs.Items.Count > selected)
                    IgnoreIPs.SelectedIndex = selected;
                else if (IgnoreIPs.Items.Count > 0 && selected > 0)
                    IgnoreIPs.SelectedIndex = selected - 1;

            }
            else
            {
                MessageBox.Show("Please select an IP address from the list to remove.", "Important Note", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>
        /// The dialog gets this tab through discoveryTab.
        /// </summary>
        private void addIgnoreIP(Object sender, EventArgs evt)
        {
            using (frmIgnoreIP frm = new frmIgnoreIP())
            {
                frm.discoveryTab = this;
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// The dialog gets this tab through discoveryTab.
        /// </summary>
        private void addIPRange(Object sender, EventArgs evt)
        {
            using (frmAddIPRange frm = new frmAddIPRange())
            {
                frm.discoveryTab = this;
                frm.ShowDialog(this);
            }
        }
    }
}
