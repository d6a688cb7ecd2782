/*
 * Edits a device's SNMP settings: community, timeout, version, and the user, authentication and
 * privacy protocols and keys. loadFrm fills the controls from the printer and hooks
 * saveSNMPSettings to FormClosing, which copies the controls back and calls printer.save().
 * Because saving is tied to closing, every way of closing the dialog writes the settings. When the
 * dialog is opened from the details dialog, it changes the same printer instance that dialog
 * holds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using teldefen;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Labrador_DCA {
    public class frmViewSNMP : Form {
        private LabradorPrinter printer;
        /// <summary>
        /// The input controls are kept as fields so that saveSNMPSettings can read them when the
        /// form closes.
        /// </summary>
        private TextBox txtCommunity;
        private TextBox txtTimeout;
        private ComboBox cbSNMPVersion;
        private TextBox txtUsername;
        private ComboBox cbAuthProtocol;
        private TextBox txtAuthKey;
        private ComboBox cbPrivProtocol;
        private TextBox txtPrivKey;

        /// <summary>
        /// file is relative to LabradorPrinter.printerDir; the record is loaded fresh from disk.
        /// </summary>
        public frmViewSNMP(string file) {
            printer = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + file);
            loadFrm();
        }

        /// <summary>
        /// Uses the caller's instance, so the save on close changes that caller's object too.
        /// </summary>
        public frmViewSNMP(LabradorPrinter prn) {
            printer = prn;
            loadFrm();
        }

        private void loadFrm() {
            // get the dca icon
            ComponentResourceManager resources = new ComponentResourceManager(typeof (frmViewSNMP));
            Icon = ((Icon) (resources.GetObject("$this.Icon")));

            // get the correct title
            string title = printer.description;
            // Title falls back from description to macAddress only.
            if (title == null || title.Equals("")) title = printer.macAddress;

            Text = "Device SNMP - " + title;
            Size = new Size(350, 300);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ////////////////////////////////////////
            //
            //  Community
            //
            ////////////////////////////////////////

            // the lable
            Label lblCommunity = new Label();
            lblCommunity.Text = "Community";
            lblCommunity.Font = new Font(lblCommunity.Font, FontStyle.Bold);
            lblCommunity.TextAlign = ContentAlignment.MiddleRight;
            lblCommunity.Width = 100;
            lblCommunity.Location = new Point(10, 10);
            lblCommunity.Parent = this;

            // the input
            txtCommunity = new TextBox();
            txtCommunity.Text = printer.community;
            txtCommunity.Width = 150;
            txtCommunity.Location = new Point(120, 10);
            txtCommunity.Parent = this;

            ////////////////////////////////////////
            //
            //  Timeout
            //
            ////////////////////////////////////////

            // the lable
            Label lblTimeout = new Label();
            lblTimeout.Text = "Timeout";
            lblTimeout.Font = new Font(lblTimeout.Font, FontStyle.Bold);
            lblTimeout.TextAlign = ContentAlignment.MiddleRight;
            lblTimeout.Width = 100;
            lblTimeout.Location = new Point(10, 40);
            lblTimeout.Parent = this;

            // the input
            txtTimeout = new TextBox();
            txtTimeout.Text = printer.timeout.ToString();
            txtTimeout.Width = 150;
            txtTimeout.Location = new Point(120, 40);
            txtTimeout.Parent = this;

            ////////////////////////////////////////
            //
            //  SNMP Version
            //
            ////////////////////////////////////////


            // the lable
            Label lblSNMPVersion = new Label();
            lblSNMPVersion.Text = "SNMP Version";
            lblSNMPVersion.Font = new Font(lblSNMPVersion.Font, FontStyle.Bold);
            lblSNMPVersion.TextAlign = ContentAlignment.MiddleRight;
            lblSNMPVersion.Width = 100;
            lblSNMPVersion.Location = new Point(10, 70);
            lblSNMPVersion.Parent = this;

            // the input
            cbSNMPVersion = new ComboBox();
            // Version items carry display text plus a value string of "1", "2" or "3";
            // saveSNMPSettings parses that value back into the integer snmpVersion.
            ComboBoxItem v1 = new ComboBoxItem();
            v1.text = "Version 1";
            v1.value = "1";
            cbSNMPVersion.Items.Add(v1);
            ComboBoxItem v2 = new ComboBoxItem();
            v2.text = "Version 2";
            v2.value = "2";
            cbSNMPVersion.Items.Add(v2);
            ComboBoxItem v3 = new ComboBoxItem();
            v3.text = "Version 3";
            v3.value = "3";
            cbSNMPVersion.Items.Add(v3);
            cbSNMPVersion.Width = 150;
            cbSNMPVersion.Location = new Point(120, 70);
            cbSNMPVersion.Parent = this;

            // Versions 1 to 3 map to indexes 0 to 2; any other stored value leaves no item
            // selected.
            switch (printer.snmpVersion) {
                case 1:
                    cbSNMPVersion.SelectedIndex = 0;
                    break;
                case 2:
                    cbSNMPVersion.SelectedIndex = 1;
                    break;
                case 3:
                    cbSNMPVersion.SelectedIndex = 2;
                    break;
                default:
                    break;

            }

            ////////////////////////////////////////
            //
            //  SNMP User Name
            //
            ////////////////////////////////////////

            // the lable
            Label lblUsername = new Label();
            lblUsername.Text = "User Name";
            lblUsername.Font = new Font(lblUsername.Font, FontStyle.Bold);
            lblUsername.TextAlign = ContentAlignment.MiddleRight;
            lblUsername.Width = 100;
            lblUsername.Location = new Point(10, 100);
            lblUsername.Parent = this;

            // the input
            txtUsername = new TextBox();
            txtUsername.Text = printer.snmpUser;
            txtUsername.Width = 150;
            txtUsername.Location = new Point(120, 100);
            txtUsername.Parent = this;

            ////////////////////////////////////////
            //
            //  SNMP Auth Protocol
            //
            ////////////////////////////////////////

            // the lable
            Label lblAuthProtocol = new Label();
            lblAuthProtocol.Text = "Auth Protocol";
            lblAuthProtocol.Font = new Font(lblAuthProtocol.Font, FontStyle.Bold);
            lblAuthProtocol.TextAlign = ContentAlignment.MiddleRight;
            lblAuthProtocol.Width = 100;
            lblAuthProtocol.Location = new Point(10, 130);
            lblAuthProtocol.Parent = this;

            // the input
            cbAuthProtocol = new ComboBox();
            cbAuthProtocol.Items.Add("None");
            cbAuthProtocol.Items.Add("MD5");
            cbAuthProtocol.Items.Add("SHA");
            // DropDownList limits the choice to the three listed strings, so the value saved is
            // one of them or null.
            cbAuthProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
            cbAuthProtocol.Width = 150;
            cbAuthProtocol.Location = new Point(120, 130);
            cbAuthProtocol.Parent = this;

            // The stored protocol must match "None", "MD5" or "SHA" exactly. Any other value
            // leaves nothing selected, and the save then writes null to authProtocol.
            switch(printer.authProtocol) {
                case "None":
                    cbAuthProtocol.SelectedIndex = 0;
                    break;
                case "MD5":
                    cbAuthProtocol.SelectedIndex = 1;
                    break;
                case "SHA":
                    cbAuthProtocol.SelectedIndex = 2;
                    break;
                default:
                    break;
            }

            ////////////////////////////////////////
            //
            //  Auth Key
            //
            ////////////////////////////////////////

            // the lable
            Label lblAuthKey = new Label();
            lblAuthKey.Text = "Auth Key";
            lblAuthKey.Font = new Font(lblAuthKey.Font, FontStyle.Bold);
            lblAuthKey.TextAlign = ContentAlignment.MiddleRight;
            lblAuthKey.Width = 100;
            lblAuthKey.Location = new Point(10, 160);
            lblAuthKey.Parent = this;

            // the input
            txtAuthKey = new TextBox();
            // The key is read through getAuthKey and written back through setAuthKey on close;
            // PasswordChar only masks what is shown on screen.
            txtAuthKey.Text = printer.getAuthKey();
            txtAuthKey.PasswordChar = '*';
            txtAuthKey.Width = 150;
            txtAuthKey.Location = new Point(120, 160);
            txtAuthKey.Parent = this;

            ////////////////////////////////////////
            //
            //  SNMP Priv Protocol
            //
            ////////////////////////////////////////

            // the lable
            Label lblPrivProtocol = new Label();
            lblPrivProtocol.Text = "Priv Protocol";
            lblPrivProtocol.Font = new Font(lblPrivProtocol.Font, FontStyle.Bold);
            lblPrivProtocol.TextAlign = ContentAlignment.MiddleRight;
            lblPrivProtocol.Width = 100;
            lblPrivProtocol.Location = new Point(10, 190);
            lblPrivProtocol.Parent = this;

            // the input
            cbPrivProtocol = new ComboBox();
            cbPrivProtocol.Items.Add("None");
            cbPrivProtocol.Items.Add("DES");
            // Like the auth list, this list allows only its own items: "None" or "DES".
            cbPrivProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
            cbPrivProtocol.Width = 150;
            cbPrivProtocol.Location = new Point(120, 190);
            cbPrivProtocol.Parent = this;

            // An unmatched stored value leaves nothing selected, and the save then writes null to
            // privProtocol.
            switch (printer.privProtocol) {
                case "None":
                    cbPrivProtocol.SelectedIndex = 0;
                    break;
                case "DES":
                    cbPrivProtocol.SelectedIndex = 1;
                    break;
                default:
                    break;
            }

            ////////////////////////////////////////
            //
            //  SNMP Priv Key
            //
            ////////////////////////////////////////

            // the lable
            Label lblPrivKey = new Label();
            lblPrivKey.Text = "Priv Key";
            lblPrivKey.Font = new Font(lblPrivKey.Font, FontStyle.Bold);
            lblPrivKey.TextAlign = ContentAlignment.MiddleRight;
            lblPrivKey.Width = 100;
            lblPrivKey.Location = new Point(10, 220);
            lblPrivKey.Parent = this;

            // the input
            txtPrivKey = new TextBox();
            // Read through getPrivKey and written back with setPrivKey, masked on screen the same
            // way as the auth key.
            txtPrivKey.Text = printer.getPrivKey();
            txtPrivKey.PasswordChar = '*';
            txtPrivKey.Width = 150;
            txtPrivKey.Location = new Point(120, 220);
            txtPrivKey.Parent = this;

            // called when the form is closed
            FormClosing += new FormClosingEventHandler(saveSNMPSettings);
        }

        /// <summary>
        /// Runs on every close, including the window's close button; only timeout and version are
        /// checked, and all other fields are copied as they stand before save() writes the record.
        /// </summary>
        private void saveSNMPSettings(Object sender, FormClosingEventArgs evt) {
            // copy in the values of the gui 
            printer.community = txtCommunity.Text;
            int timeout; // a timeout that is not a number keeps the saved one
            // For example, "abc" leaves printer.timeout unchanged, while "5" sets it to 5.
            if (Int32.TryParse(txtTimeout.Text, out timeout)) printer.timeout = timeout;
            ComboBoxItem selSNMPVer = (ComboBoxItem) cbSNMPVersion.SelectedItem;
            if (selSNMPVer != null) printer.snmpVersion = Int32.Parse(selSNMPVer.value); // none selected: the saved version stays
            printer.snmpUser = txtUsername.Text;
            // The cast gives null when no item is selected, and that null is stored.
            printer.authProtocol = (string) cbAuthProtocol.SelectedItem;
            printer.setAuthKey(txtAuthKey.Text);
            printer.privProtocol = (string) cbPrivProtocol.SelectedItem;
            printer.setPrivKey(txtPrivKey.Text);
            // Writes the record, including a changed community or keys, at once.
            printer.save();



        } // end saveSNMPSettings

        /// <summary>
        /// Sets a 292x273 client size, a Segoe UI 8.25 point font and the icon resource; loadFrm
        /// sets its own Size and icon.
        /// </summary>
        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof (frmViewSNMP));
            this.SuspendLayout();
            this.ClientSize = new Size(292, 273);
            this.Font = new Font("Segoe UI", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((Icon) (resources.GetObject("$this.Icon")));
            this.Name = "frmViewSNMP";
            this.ResumeLayout(false);
        }

    }
}
