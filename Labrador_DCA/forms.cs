/*
 * Windows Forms dialogs for the data collection agent. frmFindIPRanges and frmSendPrinters (with
 * its subclasses frmFind and frmUpdateScripts) start a BackgroundWorker in their constructor,
 * mirror its progress on a bar, and close themselves when it completes; closing early requests
 * cancellation. The add dialogs (community, ignored IP, IP range) check the typed text and write
 * it into lists owned by another window, which the caller hands over through a constructor
 * argument or the public discoveryTab field. frmAddPrinter queries the device over SNMP before
 * saving it. FrmLogin stores its values in LabradorSettings before calling Server.login.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using Newtonsoft.Json;
using Lextm.SharpSnmpLib;
using teldefen;
using Labrador_server;
using Labrador_find_snmp;
using labrador_script_updater;

namespace Labrador_DCA {
	public class frmFindIPRanges : Form {
		/// <summary>
		/// Must be assigned by whoever opens the dialog before the worker completes, because the
		/// completion handler writes the merged ranges straight into its IPRanges list.
		/// </summary>
		public tabDiscoveryScan discoveryTab;
		private BackgroundWorker bw = new BackgroundWorker();
		private ProgressBar pgBar = new ProgressBar();

		public frmFindIPRanges() {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmFindIPRanges));
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Text = "Scan for IP Ranges";
			this.Size = new Size(300, 120);
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;

			pgBar.Location = new Point(50, 30);
			pgBar.Width = 200;
			pgBar.Style = ProgressBarStyle.Continuous;
			pgBar.Parent = this;

			// Both flags must be set before RunWorkerAsync; otherwise ReportProgress and
			// CancelAsync throw InvalidOperationException.
			bw.WorkerSupportsCancellation = true;
			bw.WorkerReportsProgress = true;
			bw.DoWork += new DoWorkEventHandler(ScanIP.scanIPRanges);
			bw.ProgressChanged += new ProgressChangedEventHandler(this.bw_ProgressChanged);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bw_RunWorkerCompleted);

			// The scan starts from the constructor, before the form is shown, so the caller must
			// set discoveryTab immediately after constructing the form.
			if (!bw.IsBusy) { bw.RunWorkerAsync(); }
			this.FormClosing += new FormClosingEventHandler(this.closeWorker);
		}

		private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			// ProgressBar keeps its default 0 to 100 range, so the scanner must report percentages
			// within it or the assignment throws.
			pgBar.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Runs on the UI thread. It merges ScanIP.foundRanges into the tab's list and then closes
		/// the dialog with a result matching how the worker ended.
		/// </summary>
		private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			ArrayList ranges = new ArrayList();
			// Starts from the ranges already on the tab, so existing entries are never dropped or
			// replaced by scan results.
			ranges.AddRange(discoveryTab.IPRanges.Items);
			foreach (IPRange range in ScanIP.foundRanges) {
				bool inRange = false;
				foreach (IPRange knownRange in ranges)
					if (knownRange.intersects(range))
						inRange = true;
				if (!inRange) ranges.Add(range);
			}
			// Uses IPRange's own ordering through IComparable; the list is then rebuilt in one
			// pass.
			ranges.Sort();
			discoveryTab.IPRanges.Items.Clear();
			discoveryTab.IPRanges.Items.AddRange(ranges.ToArray());
			discoveryTab.Refresh();
			// The merge above has already run, so ranges collected before a cancellation or an
			// error still end up on the tab. On error no DialogResult is assigned here; the
			// exception is only written to the console.
			if (e.Cancelled == true) {
				this.DialogResult = DialogResult.Cancel;
			} else if (!(e.Error == null)) {
				Console.WriteLine("Worker Error: " + e.Error.Message);
				Console.WriteLine(e.Error.StackTrace);
			} else {
				this.DialogResult = DialogResult.OK;
			}
			this.Close();
		}

		private void closeWorker(object sender, FormClosingEventArgs evt) {
			// Closing the form, including the Close call at the end of the completion handler,
			// asks the worker to stop. The work method only stops if it polls CancellationPending.
			if (this.bw.WorkerSupportsCancellation) {
				this.bw.CancelAsync();
			}
		}

		private void InitializeComponent() {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmFindIPRanges));
			this.SuspendLayout();
			this.ClientSize = new Size(292, 273);
			this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Name = "frmFindIPRanges";
			this.ResumeLayout(false);
		}
	}


	public class frmAddCommunity : Form {
		private TextBox input;
		/// <summary>
		/// The configuration tab whose communities list receives the new entry; supplied by the
		/// constructor.
		/// </summary>
		private tabConfig config;
		public frmAddCommunity(tabConfig config) {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmAddCommunity));
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.config = config;
			this.Text = "Add Community";
			this.Size = new Size(250, 100);
			this.StartPosition = FormStartPosition.CenterParent;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			input = new TextBox();
			input.Width = 200;
			input.Location = new Point(20, 10);
			input.Parent = this;

			Button done = new Button();
			done.Text = "Add";
			done.Width = 60;
			done.Click += new EventHandler(this.addCommunity);
			done.Location = new Point(160, 40);
			done.Parent = this;
		}

		/// <summary>
		/// Duplicates are found by exact, case-sensitive string equality. On a duplicate the method
		/// returns without a message and the dialog stays open.
		/// </summary>
		private void addCommunity(object sender, EventArgs evt) {
			foreach (object o in config.communities.Items)
				if (input.Text.Equals(o)) return;
			config.communities.Items.Add(input.Text);
			// Selects the item just appended, which is always last because Add appends to the end.
			config.communities.SelectedIndex = config.communities.Items.Count - 1;
			this.Close();
		}

		private void InitializeComponent() {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmAddCommunity));
			this.SuspendLayout();
			this.ClientSize = new Size(292, 273);
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Name = "frmAddCommunity";
			this.ResumeLayout(false);
		}
	}

	public class frmSendPrinters : Form {
		private ProgressBar pgBar;
		private BackgroundWorker bw = new BackgroundWorker();

		/// <summary>
		/// The default work is Server.sendPrinters; the title and handler pair is the only thing
		/// subclasses change.
		/// </summary>
		public frmSendPrinters() : this("Sending Devices to Website", Server.sendPrinters) { }

		// frmFind and frmUpdateScripts show their own work through this form.
		protected frmSendPrinters(string title, DoWorkEventHandler work) {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmSendPrinters));
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Text = title;
			this.Size = new Size(290, 70);
			this.StartPosition = FormStartPosition.CenterParent;
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			pgBar = new ProgressBar();
			pgBar.Parent = this;
			pgBar.Width = 260;
			pgBar.Location = new Point(10, 10);
			pgBar.Style = ProgressBarStyle.Continuous;

			bw.WorkerSupportsCancellation = true;
			bw.WorkerReportsProgress = true;
			// The worker is created with the form, so it is never busy here and can be started
			// unconditionally below.
			bw.DoWork += work;
			bw.ProgressChanged += new ProgressChangedEventHandler(this.bw_ProgressChanged);
			bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bw_RunWorkerCompleted);
			bw.RunWorkerAsync();
			this.FormClosing += new FormClosingEventHandler(this.closeWorker);
		}

		private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e) {
			pgBar.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Same outcome mapping as frmFindIPRanges: Cancel when cancelled, OK on success, and on an
		/// error only a console message with no result assigned.
		/// </summary>
		private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Cancelled == true) {
				this.DialogResult = DialogResult.Cancel;
			} else if (!(e.Error == null)) {
				Console.WriteLine("Worker Error: " + e.Error.Message);
				Console.WriteLine(e.Error.StackTrace);
			} else {
				this.DialogResult = DialogResult.OK;
			}
			this.Close();
		}

		private void closeWorker(object sender, FormClosingEventArgs evt) {
			// Also fires when bw_RunWorkerCompleted closes the form, after the worker has already
			// finished.
			if (this.bw.WorkerSupportsCancellation) {
				this.bw.CancelAsync();
			}
		}

		private void InitializeComponent() {
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmSendPrinters));
			this.SuspendLayout();
			this.ClientSize = new Size(292, 273);
			this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Name = "frmSendPrinters";
			this.ResumeLayout(false);
		}
	}

	public class frmAddPrinter : Form
	{
		private TextBox txtIp;
		private TextBox txtCommunity;
		private TextBox txtTimeout;
		/// <summary>
		/// The five controls below the version selector apply only to SNMP version 3; they start
		/// disabled and are switched together by cbSNMPVersion_SelectedIndexChanged.
		/// </summary>
		private ComboBox cbSNMPVersion;
		private TextBox txtUsername;
		private ComboBox cbAuthProtocol;
		private TextBox txtAuthKey;

		private ComboBox cbPrivProtocol;
		private TextBox txtPrivKey;

		public frmAddPrinter()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmAddPrinter));
			this.Icon = (Icon)resources.GetObject("$this.Icon");

			// Loaded only to prefill the timeout box; addPrinter reloads settings for the port.
			LabradorSettings settings = LabradorSettings.load();
			this.Font = new Font("Segoe UI", 9);
			this.Text = "Add Printer";
			this.Size = new Size(290, 340);
			this.StartPosition = FormStartPosition.CenterParent;
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			Label lblIp = new Label();
			lblIp.Text = "IP Address :";
			lblIp.Font = new Font(lblIp.Font, FontStyle.Bold);
			lblIp.TextAlign = ContentAlignment.MiddleRight;
			lblIp.Width = 100;
			lblIp.Location = new Point(0, 10);
			lblIp.Parent = this;

			txtIp = new TextBox();
			txtIp.Width = 150;
			txtIp.Location = new Point(110, 10);
			txtIp.Parent = this;

			Label lblCommunity = new Label();
			lblCommunity.Text = "Community :";
			lblCommunity.Font = new Font(lblCommunity.Font, FontStyle.Bold);
			lblCommunity.TextAlign = ContentAlignment.MiddleRight;
			lblCommunity.Width = 100;
			lblCommunity.Location = new Point(0, 40);
			lblCommunity.Parent = this;

			txtCommunity = new TextBox();
			txtCommunity.Width = 150;
			txtCommunity.Location = new Point(110, 40);
			txtCommunity.Parent = this;

			Label lblTimeout = new Label();
			lblTimeout.Text = "Timeout :";
			lblTimeout.Font = new Font(lblTimeout.Font, FontStyle.Bold);
			lblTimeout.TextAlign = ContentAlignment.MiddleRight;
			lblTimeout.Width = 100;
			lblTimeout.Location = new Point(0, 70);
			lblTimeout.Parent = this;

			txtTimeout = new TextBox();
			txtTimeout.Text = settings.timeout.ToString();
			txtTimeout.Width = 150;
			txtTimeout.Location = new Point(110, 70);
			txtTimeout.Parent = this;

			Label lblSNMPVersion = new Label();
			lblSNMPVersion.Text = "SNMP Version :";
			lblSNMPVersion.Font = new Font(lblSNMPVersion.Font, FontStyle.Bold);
			lblSNMPVersion.TextAlign = ContentAlignment.MiddleRight;
			lblSNMPVersion.Width = 100;
			lblSNMPVersion.Location = new Point(0, 100);
			lblSNMPVersion.Parent = this;

			Label lblUsername = new Label();
			lblUsername.Text = "User Name :";
			lblUsername.Font = new Font(lblUsername.Font, FontStyle.Bold);
			lblUsername.TextAlign = ContentAlignment.MiddleRight;
			lblUsername.Width = 100;
			lblUsername.Location = new Point(0, 130);
			lblUsername.Parent = this;

			txtUsername = new TextBox();
			txtUsername.Width = 150;
			txtUsername.Location = new Point(110, 130);
			txtUsername.Parent = this;
			txtUsername.Enabled = false;

			Label lblAuthProtocol = new Label();
			lblAuthProtocol.Text = "Auth Protocol :";
			lblAuthProtocol.Font = new Font(lblAuthProtocol.Font, FontStyle.Bold);
			lblAuthProtocol.TextAlign = ContentAlignment.MiddleRight;
			lblAuthProtocol.Width = 100;
			lblAuthProtocol.Location = new Point(0, 160);
			lblAuthProtocol.Parent = this;

			cbAuthProtocol = new ComboBox();
			cbAuthProtocol.Items.Add("None");
			cbAuthProtocol.Items.Add("MD5");
			cbAuthProtocol.Items.Add("SHA");
			cbAuthProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
			cbAuthProtocol.Width = 150;
			cbAuthProtocol.Location = new Point(110, 160);
			cbAuthProtocol.Parent = this;
			// Index 0 is "None", so a version 1 or 2 printer still carries a defined protocol
			// string.
			cbAuthProtocol.SelectedIndex = 0;
			cbAuthProtocol.Enabled = false;

			Label lblAuthKey = new Label();
			lblAuthKey.Text = "Auth Key :";
			lblAuthKey.Font = new Font(lblAuthKey.Font, FontStyle.Bold);
			lblAuthKey.TextAlign = ContentAlignment.MiddleRight;
			lblAuthKey.Width = 100;
			lblAuthKey.Location = new Point(0, 190);
			lblAuthKey.Parent = this;

			txtAuthKey = new TextBox();
			txtAuthKey.PasswordChar = '*';
			txtAuthKey.Width = 150;
			txtAuthKey.Location = new Point(110, 190);
			txtAuthKey.Parent = this;
			txtAuthKey.Enabled = false;

			Label lblPrivProtocol = new Label();
			lblPrivProtocol.Text = "Priv Protocol :";
			lblPrivProtocol.Font = new Font(lblPrivProtocol.Font, FontStyle.Bold);
			lblPrivProtocol.TextAlign = ContentAlignment.MiddleRight;
			lblPrivProtocol.Width = 100;
			lblPrivProtocol.Location = new Point(0, 220);
			lblPrivProtocol.Parent = this;

			cbPrivProtocol = new ComboBox();
			cbPrivProtocol.Items.Add("None");
			cbPrivProtocol.Items.Add("DES");
			cbPrivProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
			cbPrivProtocol.Width = 150;
			cbPrivProtocol.Location = new Point(110, 220);
			cbPrivProtocol.Parent = this;
			cbPrivProtocol.SelectedIndex = 0;
			cbPrivProtocol.Enabled = false;

			Label lblPrivKey = new Label();
			lblPrivKey.Text = "Priv Key :";
			lblPrivKey.Font = new Font(lblPrivKey.Font, FontStyle.Bold);
			lblPrivKey.TextAlign = ContentAlignment.MiddleRight;
			lblPrivKey.Width = 100;
			lblPrivKey.Location = new Point(0, 250);
			lblPrivKey.Parent = this;

			txtPrivKey = new TextBox();
			txtPrivKey.PasswordChar = '*';
			txtPrivKey.Width = 150;
			txtPrivKey.Location = new Point(110, 250);
			txtPrivKey.Parent = this;
			txtPrivKey.Enabled = false;

			// Created after the v3 controls, and its handler is attached after SelectedIndex = 0,
			// so setting the initial selection does not run the handler.
			cbSNMPVersion = new ComboBox();
			cbSNMPVersion.Items.Add("Version 1");
			cbSNMPVersion.Items.Add("Version 2");
			cbSNMPVersion.Items.Add("Version 3");
			cbSNMPVersion.SelectedIndex = 0;
			cbSNMPVersion.Width = 150;
			cbSNMPVersion.Location = new Point(110, 100);
			cbSNMPVersion.Parent = this;
			cbSNMPVersion.SelectedIndexChanged += new EventHandler(cbSNMPVersion_SelectedIndexChanged);

			Button addPrinter = new Button();
			addPrinter.Text = "Add Printer";
			addPrinter.Width = 100;
			addPrinter.Location = new Point(95, 280);
			addPrinter.Click += new EventHandler(this.addPrinter);
			addPrinter.Parent = this;
		}

		/// <summary>
		/// Checks the IP and timeout, builds a LabradorPrinter, and saves it only if an SNMP walk
		/// returns a 6-byte physical address to use as its MAC.
		/// </summary>
		private void addPrinter(object sender, EventArgs evt)
		{
			LabradorPrinter printer = new LabradorPrinter();
			labIP ip = new labIP(txtIp.Text);
			if (ip.ip == null)
			{
				MessageBox.Show("Invalid IP Address");
				return;
			}

			printer.ipAddress = ip.ToString();
			printer.community = txtCommunity.Text;
			int timeout = -1;
			// TryParse writes 0 on failure, so the -1 start value never survives. "abc" becomes 0
			// and is rejected, "799" is rejected, and "800" passes.
			Int32.TryParse(txtTimeout.Text, out timeout);
			if (timeout < 800)
			{
				MessageBox.Show("Timeout must be an integer atleast 800 or greater");
				return;
			}

			printer.timeout = timeout;
			printer.manuAdded = true;
			// Relies on the item order above: "Version 1" at index 0 gives 1, and "Version 3" at
			// index 2 gives 3.
			printer.snmpVersion = cbSNMPVersion.SelectedIndex + 1;

			// The v3 fields are copied whatever the version. Disabling the controls does not clear
			// them, so text typed while version 3 was selected is stored too.
			printer.snmpUser = txtUsername.Text;
			printer.authProtocol = (string)cbAuthProtocol.SelectedItem;
			printer.setAuthKey(txtAuthKey.Text);

			printer.privProtocol = (string)cbPrivProtocol.SelectedItem;
			printer.setPrivKey(txtPrivKey.Text);

			LabradorSettings settings = LabradorSettings.load();
			printer.port = settings.port;

			// Walks the standard IF-MIB ifPhysAddress column, one value per interface. An empty
			// result is treated as the device not answering.
			OctetString[] result = labrador_snmp.walkRaw(printer, "1.3.6.1.2.1.2.2.1.6");
			Console.WriteLine("results: " + result.Length);

			if (result.Length == 0)
			{
				MessageBox.Show("Could not locate device.");
				return;
			}
			string mac = null;
			foreach (OctetString val in result)
			{
				Console.WriteLine("result length: " + val.GetRaw().Length);
				// Only 6-byte values count as MAC addresses; empty or other-length interface
				// addresses are skipped, and the first match wins.
				if (val.GetRaw().Length == 6)
				{
					System.Net.NetworkInformation.PhysicalAddress physicalAddress = val.ToPhysicalAddress();
					Console.WriteLine(physicalAddress);
					// Formats each byte as two uppercase hex digits joined by colons. Bytes 00 1B
					// 2C 3D 4E 5F give "00:1B:2C:3D:4E:5F".
					mac = String.Join(":", physicalAddress.GetAddressBytes().Select(z => z.ToString("X2")).ToArray());
					break;
				}
			}

			if (mac == null || mac.Equals(""))
				MessageBox.Show("Could not locate device.", "Important Note", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			else
			{
				printer.macAddress = mac;
				// Reached only when a MAC was found, so every saved manually added printer carries
				// one.
				printer.save();
				MessageBox.Show("Device successfully added.");
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
		}

		private void cbSNMPVersion_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Matches the item text exactly, so renaming the "Version 3" entry would leave the v3
			// fields disabled.
			if (cbSNMPVersion.SelectedItem.Equals("Version 3"))
			{
				txtPrivKey.Enabled = true;
				cbPrivProtocol.Enabled = true;
				txtAuthKey.Enabled = true;
				cbAuthProtocol.Enabled = true;
				txtUsername.Enabled = true;
			}
			else
			{
				txtPrivKey.Enabled = false;
				cbPrivProtocol.Enabled = false;
				txtAuthKey.Enabled = false;
				cbAuthProtocol.Enabled = false;
				txtUsername.Enabled = false;
			}
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(frmAddPrinter));
			this.SuspendLayout();
			this.ClientSize = new Size(292, 273);
			this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.Icon = (Icon)resources.GetObject("$this.Icon");
			this.Name = "frmAddPrinter";
			this.ResumeLayout(false);
		}
	}

	public class FrmLogin : Form {
		private TextBox txtServer;
		private TextBox txtUsername;
		private TextBox txtPassword;

		public FrmLogin() {
			LabradorSettings settings = LabradorSettings.load();
			this.Text = "Labrador Login";
			this.Size = new Size(300, 170);
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;

			txtServer = addBox("Server :", settings.server, 10);
			txtUsername = addBox("User Name :", settings.username, 40);
			txtPassword = addBox("Password :", "", 70);
			txtPassword.PasswordChar = '*';

			Button login = new Button();
			login.Text = "Login";
			login.Width = 80;
			login.Location = new Point(110, 100);
			login.Click += new EventHandler(this.login);
			login.Parent = this;
			this.AcceptButton = login;
		}

		/// <summary>
		/// Places a right-aligned label and a text box on the same row at height y and returns the
		/// box so the caller can keep it.
		/// </summary>
		private TextBox addBox(string text, string value, int y) {
			Label lbl = new Label();
			lbl.Text = text;
			lbl.TextAlign = ContentAlignment.MiddleRight;
			lbl.Width = 90;
			lbl.Location = new Point(0, y);
			lbl.Parent = this;

			TextBox box = new TextBox();
			box.Text = value;
			box.Width = 170;
			box.Location = new Point(100, y);
			box.Parent = this;
			return box;
		}

		private void login(object sender, EventArgs evt) {
			// Server and user name must be non-blank after trimming. The password is checked
			// untrimmed, so a password of spaces is accepted but an empty one is not.
			if (txtServer.Text.Trim().Equals("") || txtUsername.Text.Trim().Equals("") || txtPassword.Text.Equals("")) {
				MessageBox.Show("Please enter the server, user name and password.");
				return;
			}
			LabradorSettings settings = LabradorSettings.load();
			settings.server = txtServer.Text;
			settings.username = txtUsername.Text.Trim();
			settings.setPassword(txtPassword.Text);
			// The entered values are saved before Server.login is called, so they stay stored
			// whether or not the login succeeds.
			settings.save();
			try {
				if (Server.login()) {
					this.DialogResult = DialogResult.OK;
					this.Close();
				} else {
					MessageBox.Show("Invalid user name or password.");
				}
			} catch (System.Net.WebException ex) {
				LabLogger.logMessage("Failed to connect to server", System.Diagnostics.EventLogEntryType.Error);
				MessageBox.Show("Failed to connect to server. Check the Proxy Settings :: " + ex.Message + " ::", "Important Note", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
			}
		}
	}

	public class frmAbout : Form {
		public frmAbout() {
			this.Text = "About";
			this.Size = new Size(300, 210);
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;

			PictureBox logo = new PictureBox();
			logo.Image = Labrador_DCA.Properties.Resources.labDCAlogo3;
			logo.SizeMode = PictureBoxSizeMode.StretchImage;
			logo.Size = new Size(138, 65);
			logo.Location = new Point(76, 10);
			logo.Parent = this;

			Label name = new Label();
			name.Text = "Labrador Data Collection Agent";
			name.TextAlign = ContentAlignment.MiddleCenter;
			name.Width = 270;
			name.Location = new Point(5, 85);
			name.Parent = this;

			Label version = new Label();
			version.Text = "Version " + LabradorSettings.VERSION;
			version.TextAlign = ContentAlignment.MiddleCenter;
			version.Width = 270;
			version.Location = new Point(5, 110);
			version.Parent = this;

			Button ok = new Button();
			ok.Text = "OK";
			ok.Width = 60;
			// A button with a DialogResult closes a dialog opened with ShowDialog when clicked, so
			// no Click handler is needed.
			ok.DialogResult = DialogResult.OK;
			ok.Location = new Point(110, 140);
			ok.Parent = this;
			this.AcceptButton = ok;
		}
	}

	public class frmFind : frmSendPrinters {
		/// <summary>
		/// A new Scanner is created for each dialog, and its scan method becomes the worker's
		/// DoWork handler, started by the base constructor.
		/// </summary>
		public frmFind() : base("Finding Devices", new Scanner().scan) { }
	}

	public class frmUpdateScripts : frmSendPrinters {
		/// <summary>
		/// As with frmFind, a fresh ScriptUpdater is created and its update method runs on the base
		/// class's worker.
		/// </summary>
		public frmUpdateScripts() : base("Updating Scripts", new ScriptUpdater().update) { }
	}

	public class frmIgnoreIP : Form {
		/// <summary>
		/// Must be set before Add is clicked; addIP reads and rewrites its IgnoreIPs list.
		/// </summary>
		public tabDiscoveryScan discoveryTab;
		private TextBox input;

		public frmIgnoreIP() {
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.Text = "Add Ignored IP";
			this.Size = new Size(250, 100);
			this.StartPosition = FormStartPosition.CenterParent;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			input = new TextBox();
			input.Width = 200;
			input.Location = new Point(20, 10);
			input.Parent = this;

			Button done = new Button();
			done.Text = "Add";
			done.Width = 60;
			done.Click += new EventHandler(this.addIP);
			done.Location = new Point(160, 40);
			done.Parent = this;
			this.AcceptButton = done;
		}

		/// <summary>
		/// An invalid address keeps the dialog open with a message; a duplicate closes it silently
		/// without changing the list.
		/// </summary>
		private void addIP(object sender, EventArgs evt) {
			labIP ip = new labIP(input.Text.Trim());
			if (ip.ip == null) {
				MessageBox.Show("Invalid IP Address");
				return;
			}
			// Duplicate detection uses labIP's Equals. The Cast below requires the list to hold
			// only labIP objects.
			if (!discoveryTab.IgnoreIPs.Items.Contains(ip)) {
				// The list is copied, extended, sorted with labIP's ordering, and written back, so
				// the displayed list stays sorted.
				System.Collections.Generic.List<labIP> ips = discoveryTab.IgnoreIPs.Items.Cast<labIP>().ToList();
				ips.Add(ip);
				ips.Sort();
				discoveryTab.IgnoreIPs.Items.Clear();
				discoveryTab.IgnoreIPs.Items.AddRange(ips.ToArray());
			}
			this.Close();
		}
	}

	public class frmAddIPRange : Form {
		/// <summary>
		/// Must be set before Add is clicked; addRange reads and rewrites its IPRanges list.
		/// </summary>
		public tabDiscoveryScan discoveryTab;
		private TextBox txtStart;
		private TextBox txtEnd;

		public frmAddIPRange() {
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.Text = "Add IP Range";
			this.Size = new Size(250, 130);
			this.StartPosition = FormStartPosition.CenterParent;
			this.MaximizeBox = false;
			this.MinimizeBox = false;

			Label lblStart = new Label();
			lblStart.Text = "Start :";
			lblStart.TextAlign = ContentAlignment.MiddleRight;
			lblStart.Width = 50;
			lblStart.Location = new Point(5, 10);
			lblStart.Parent = this;

			txtStart = new TextBox();
			txtStart.Width = 160;
			txtStart.Location = new Point(60, 10);
			txtStart.Parent = this;

			Label lblEnd = new Label();
			lblEnd.Text = "End :";
			lblEnd.TextAlign = ContentAlignment.MiddleRight;
			lblEnd.Width = 50;
			lblEnd.Location = new Point(5, 40);
			lblEnd.Parent = this;

			txtEnd = new TextBox();
			txtEnd.Width = 160;
			txtEnd.Location = new Point(60, 40);
			txtEnd.Parent = this;

			Button done = new Button();
			done.Text = "Add";
			done.Width = 60;
			done.Click += new EventHandler(this.addRange);
			done.Location = new Point(160, 70);
			done.Parent = this;
			this.AcceptButton = done;
		}

		/// <summary>
		/// Both ends must parse as IPs or the dialog stays open. Otherwise the range is added
		/// unless a duplicate exists, and the dialog closes either way.
		/// </summary>
		private void addRange(object sender, EventArgs evt) {
			labIP start = new labIP(txtStart.Text.Trim());
			labIP end = new labIP(txtEnd.Text.Trim());
			if (start.ip == null || end.ip == null) {
				MessageBox.Show("Invalid IP Address");
				return;
			}
			IPRange range = new IPRange(start, end);
			System.Collections.Generic.List<IPRange> ranges = discoveryTab.IPRanges.Items.Cast<IPRange>().ToList();
			// Only ranges that IPRange.CompareTo ranks equal count as duplicates. Unlike the scan
			// merge in frmFindIPRanges, intersects is not consulted here.
			if (!ranges.Exists(r => r.CompareTo(range) == 0)) {
				ranges.Add(range);
				ranges.Sort();
				discoveryTab.IPRanges.Items.Clear();
				discoveryTab.IPRanges.Items.AddRange(ranges.ToArray());
			}
			this.Close();
		}
	}

	/// <summary>
	/// Pairs a display string with a separate value for combo boxes. ComboBox shows an item's
	/// ToString when no DisplayMember is set, so only text is visible.
	/// </summary>
	public class ComboBoxItem {
		public string text;
		public string value;

		public override string ToString() {
			return text;
		}
	}
}
