/*
 * Runs an SNMP MIB walk against one printer on a background worker and offers to submit the
 * results to the server. performMibWalk builds a LabradorPrinter from the form fields and swaps
 * the button's handler to cancelMibWalk. It then starts a BackgroundWorker whose DoWork is
 * walker.walk. bw_ProgressChanged appends any results not yet shown, tracked by walk_index. When
 * the walk finishes, bw_RunWorkerCompleted logs an error, or on success shows frmSendMibWalk and
 * posts the results with the dialog's answers as a JObject, and in every case restores the button.
 * frmSendMibWalk only checks its own fields and closes with OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using teldefen;
using Newtonsoft.Json.Linq;

using Labrador_MibWalk;
using Labrador_server;

namespace Labrador_DCA
	{
	public class tabMibWalk : TabPage
		{
		/// <summary>
		/// A new worker and walker are made for each walk. The progress, completion and cancel
		/// handlers act on whichever pair is current.
		/// </summary>
		private BackgroundWorker bw = null;
		private LabradorMibWalk walker = null;
		
		private TextBox txtIP, txtCommunity, txtTimeout;
		private ComboBox cbVersion, cbAuthProtocol, cbPrivProtocol;
		private TextBox txtUsername, txtAuthKey, txtPrivKey;
		private TextBox txtOutput;		
		private Button btnMibWalk;
		
		//Constructor
		public tabMibWalk(LabradorSettings settings)
			{
			// The left column has labels at x=5, 100 wide, and inputs at x=110, with rows 30 px
			// apart; the output box sits to the right at x=250.
			Text = "Mib Walk";
			
			//IP address of the printer
			Label labIp = new Label();
			labIp.Text = "IP Address :";
			labIp.TextAlign = ContentAlignment.MiddleRight;
			labIp.Width = 100;
			labIp.Location = new Point(5,10);
			labIp.Parent = this;

			txtIP = new TextBox();
			txtIP.Width = 110;
			txtIP.Location = new Point(110, 10);
			txtIP.Parent = this;
			
			//Community V1
			Label labCommunity = new Label();
			labCommunity.Text = "Community :";
			labCommunity.TextAlign = ContentAlignment.MiddleRight;
			labCommunity.Width=100;
			labCommunity.Location = new Point(5,40);
			labCommunity.Parent=this;
			
			txtCommunity = new TextBox();
			txtCommunity.Text = "public";
			txtCommunity.Width = 110;
			txtCommunity.Location = new Point(110,40);
			txtCommunity.Parent=this;
			
			//Timeout
			Label labTimeout = new Label();
			labTimeout.Text = "Timeout :";
			labTimeout.TextAlign = ContentAlignment.MiddleRight;
			labTimeout.Width=100;
			labTimeout.Location = new Point(5,70);
			labTimeout.Parent=this;
			
			txtTimeout = new TextBox();
			// Only the initial text comes from the constructor's settings; performMibWalk loads
			// settings again and falls back to that value.
			txtTimeout.Text = settings.timeout.ToString();
			txtTimeout.Width = 110;
			txtTimeout.Location = new Point(110,70);
			txtTimeout.Parent=this;
			
			//SNMP version
			Label labVersion = new Label();
			labVersion.Text = "SNMP Version :";
			labVersion.TextAlign = ContentAlignment.MiddleRight;
			labVersion.Width=100;
			labVersion.Location = new Point(5,100);
			labVersion.Parent=this;
			
			cbVersion = new ComboBox();
			cbVersion.Items.Add("Version 1");
			cbVersion.Items.Add("Version 2");
			cbVersion.Items.Add("Version 3");
			cbVersion.SelectedIndex = 0;
			cbVersion.Width=110;
			cbVersion.Location = new Point(110, 100);
			cbVersion.Parent = this;
			cbVersion.SelectedIndexChanged += cbVersion_SelectedIndexChanged;
			
			//Username
			Label labUsername = new Label();
			labUsername.Text = "User Name :";
			labUsername.TextAlign = ContentAlignment.MiddleRight;
			labUsername.Width = 100;
			labUsername.Location = new Point(5,130);
			labUsername.Parent = this;
			
			txtUsername = new TextBox();
			txtUsername.Width = 110;
			txtUsername.Location = new Point(110,130);
			txtUsername.Parent = this;
			// The version 3 fields start disabled to match the default "Version 1" selection, and
			// cbVersion_SelectedIndexChanged keeps them in step afterwards.
			txtUsername.Enabled = false;
			
			//Auth Protocol
			Label labAuthProtocol = new Label();
			labAuthProtocol.Text = "Auth Protocol :";
			labAuthProtocol.TextAlign = ContentAlignment.MiddleRight;
			labAuthProtocol.Width = 100;
			labAuthProtocol.Location = new Point(5,160);
			labAuthProtocol.Parent = this;
			
			cbAuthProtocol = new ComboBox();
			cbAuthProtocol.Items.Add("None");
			cbAuthProtocol.Items.Add("MD5");
			cbAuthProtocol.Items.Add("SHA");
			cbAuthProtocol.SelectedIndex = 0;
			cbAuthProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
			cbAuthProtocol.Width = 110;
			cbAuthProtocol.Location = new Point(110,160);
			cbAuthProtocol.Parent = this;
			cbAuthProtocol.Enabled = false;
			
			//Auth Key
			Label labAuthKey = new Label();
			labAuthKey.Text = "Auth Key :";
			labAuthKey.TextAlign = ContentAlignment.MiddleRight;
			labAuthKey.Width = 100;
			labAuthKey.Location = new Point(5,190);
			labAuthKey.Parent = this;
			
			txtAuthKey = new TextBox();
			txtAuthKey.PasswordChar = '*';
			txtAuthKey.Width = 110;
			txtAuthKey.Location = new Point(110,190);
			txtAuthKey.Parent = this;
			txtAuthKey.Enabled = false;
			
			//Priv Protocol
			Label labPrivProtocol = new Label();
			labPrivProtocol.Text = "Priv Protocol :";
			labPrivProtocol.TextAlign = ContentAlignment.MiddleRight;
			labPrivProtocol.Width = 100;
			labPrivProtocol.Location = new Point(5,220);
			labPrivProtocol.Parent = this;
			
			cbPrivProtocol = new ComboBox();
			cbPrivProtocol.Items.Add("None");
			cbPrivProtocol.Items.Add("DES");
			cbPrivProtocol.SelectedIndex = 0;
			cbPrivProtocol.DropDownStyle = ComboBoxStyle.DropDownList;
			cbPrivProtocol.Width = 110;
			cbPrivProtocol.Location = new Point(110,220);
			cbPrivProtocol.Parent = this;
			cbPrivProtocol.Enabled = false;
			
			//Priv Key
			Label labPrivKey = new Label();
			labPrivKey.Text = "Priv Key :";
			labPrivKey.TextAlign = ContentAlignment.MiddleRight;
			labPrivKey.Width = 100;
			labPrivKey.Location = new Point(5,250);
			labPrivKey.Parent = this;
			
			txtPrivKey = new TextBox();
			txtPrivKey.PasswordChar = '*';
			txtPrivKey.Width = 110;
			txtPrivKey.Location = new Point(110,250);
			txtPrivKey.Parent = this;
			txtPrivKey.Enabled = false;
			
			//Mib Walk Button
			btnMibWalk = new Button();
			btnMibWalk.Text = "Perform Mib Walk";
			btnMibWalk.Width = 150;
			btnMibWalk.Location = new Point(45,290);
			// While a walk runs, this single button is rewired to cancelMibWalk and back, so one
			// control both starts and cancels.
			btnMibWalk.Click += performMibWalk;
			btnMibWalk.Parent = this;
			
			//Output
			txtOutput = new TextBox();
			txtOutput.Size = new Size(380,328);
			txtOutput.Location = new Point(250,10);
			txtOutput.Multiline = true;
			txtOutput.ScrollBars = ScrollBars.Both;
			txtOutput.WordWrap = false;
			txtOutput.Parent = this;
			}
		
		//Enable snmp version 3 when it is selected on cbVersion
		private void cbVersion_SelectedIndexChanged(object sender, EventArgs e)
			{
			// Any selection other than "Version 3" disables all five fields, but their text is
			// kept and still copied into the printer by performMibWalk.
			if(cbVersion.SelectedItem.Equals("Version 3"))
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
			
		private void performMibWalk(object sender, EventArgs evt)
			{
			LabradorSettings settings = LabradorSettings.load();
			
			LabradorPrinter printer = new LabradorPrinter();
			labIP ip = new labIP(txtIP.Text);
			// An address whose parsed ip is null changes nothing on the tab and only shows a
			// message.
			if(ip.ip != null)
				{
				btnMibWalk.Text = "Cancel Mib Walk";
				// The handler is removed before the other is added so exactly one Click handler is
				// attached; bw_RunWorkerCompleted reverses this.
				btnMibWalk.Click -= performMibWalk;
				btnMibWalk.Click += cancelMibWalk;
				// Reset before the new walker exists so the progress handler starts at that
				// walker's first result rather than the previous walk's count.
				walk_index = 0;
			printer.ipAddress = ip.ToString();
			printer.port = settings.port;
			printer.community = txtCommunity.Text;
			printer.timeout = settings.timeout;			
			int timeout; // a timeout that is not a number keeps the one from the settings
			// For example "abc" or "" keeps settings.timeout, while "5000" replaces it; any parsed
			// integer is used, including zero or negative.
			if (Int32.TryParse(txtTimeout.Text, out timeout)) printer.timeout = timeout;
			
			// Indexes 0 to 2 map to versions 1 to 3; any other index leaves snmpVersion at
			// whatever LabradorPrinter holds by default.
			switch (cbVersion.SelectedIndex)
				{
				case 0:
					printer.snmpVersion = 1;
					break;
				case 1:
					printer.snmpVersion = 2;
					break;
				case 2:
					printer.snmpVersion = 3;
					break;
				}
				
			// The version 3 credentials are copied whatever version is chosen, even while their
			// controls are disabled.
			printer.snmpUser = txtUsername.Text;
			printer.authProtocol = (string)cbAuthProtocol.SelectedItem;
			printer.setAuthKey(txtAuthKey.Text);
			printer.privProtocol = (string)cbPrivProtocol.SelectedItem;
			printer.setPrivKey(txtPrivKey.Text);
					
			txtOutput.Text = "";
			
			walker = new LabradorMibWalk(printer);
			
			bw = new BackgroundWorker();
			bw.WorkerSupportsCancellation = true;
			bw.WorkerReportsProgress = true;
			// DoWork runs on a pool thread, while ProgressChanged and RunWorkerCompleted are
			// raised back on the UI thread that called RunWorkerAsync, so those handlers may touch
			// controls.
			bw.DoWork += walker.walk;
			bw.ProgressChanged += bw_ProgressChanged;
			bw.RunWorkerCompleted += bw_RunWorkerCompleted;
			
			bw.RunWorkerAsync();
				}
			else
				MessageBox.Show("Invalid IP Address.");
			}
		
		//Event handler for bw.ProgressChanged
		private int walk_index = 0;
		private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
			{
			string output = "";
			// The reported percentage is ignored. Each call drains every result added since the
			// last one; with Count 7 and walk_index 4 it appends entries 4, 5 and 6 in one
			// AppendText and leaves walk_index at 7.
			while (walk_index < walker.results.Count)
				{
				output += walker.results[walk_index++] + "\r\n";
				}
			if (output != "") txtOutput.AppendText(output);
			}
		
		//Event Handler for bw.RunWorkerCompleted
		//Mib Walk is complete.  Prompt user to send walk to Labrador
		private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
			{
			// On cancel, no dialog is shown and nothing is sent; the partial results stay in
			// txtOutput and the button is restored below.
			if(e.Cancelled)
				{
				}
      else if (e.Error != null)
        {
        // On error, only the log records it; the user sees no message and nothing is sent.
        LabLogger.logMessage("Worker Error: " + e.Error.Message + " ::STACK:: " + e.Error.StackTrace);
        }
			else
				{	
				// The using block disposes the dialog after its fields have been read.
				using(frmSendMibWalk sendForm = new frmSendMibWalk())
					{
					if(sendForm.ShowDialog(this) == DialogResult.OK)
						{
						LabradorSettings settings = LabradorSettings.load();
						// The counts are sent as the text typed, not as numbers; "data" holds each
						// result string in walk order.
						JObject mibWalk = new JObject();
						mibWalk["email"] = sendForm.txtEmail.Text;
						mibWalk["mono"] = sendForm.txtMono.Text;
						mibWalk["color"] = sendForm.txtColor.Text;
						mibWalk["scan"] = sendForm.txtScan.Text;
						mibWalk["reason"] = sendForm.txtReason.Text;
						mibWalk["siteid"] = settings.siteid;
						mibWalk["data"] = new JArray();
						foreach(string result in walker.results)
              {
							((JArray)mibWalk["data"]).Add(result);
              }
              
						Server.sendMibWalk(mibWalk);
						}					
					}
				}
			
			// Reached on cancel, error and success alike, so the button always returns to starting
			// a walk.
			btnMibWalk.Text = "Perform Mib Walk";
			btnMibWalk.Click += performMibWalk;
			btnMibWalk.Click -= cancelMibWalk;
			}
		
		//Cancel the mib walk
		private void cancelMibWalk(object sender, EventArgs evt)
			{
			// CancelAsync only sets the worker's CancellationPending flag; e.Cancelled is true in
			// the completion handler only if the DoWork handler stops and marks itself cancelled.
			bw.CancelAsync();
			}
		}

	//This class defines the prompt used to submit the mib walk to the server
	public class frmSendMibWalk : Form
		{
		/// <summary>
		/// The fields are public so the tab can read the answers after ShowDialog returns OK.
		/// </summary>
		public TextBox txtEmail, txtMono, txtColor, txtScan, txtReason;
		
		//Constructor
		public frmSendMibWalk()
			{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSendMibWalk));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			Text = "Submit MIB Walk";
			Size = new Size(290,300);
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			MinimizeBox = false;
			
			//Email address
			Label labEmail = new Label();
			labEmail.Text = "Email Address  :  ";
			labEmail.Font = new Font(labEmail.Font, FontStyle.Bold);
			labEmail.TextAlign = ContentAlignment.MiddleRight;
			labEmail.Width = 100;
			labEmail.Location = new Point(5,10);
			labEmail.Parent = this;
			
			txtEmail = new TextBox();
			txtEmail.Width = 150;
			txtEmail.Location = new Point(115,10);
			txtEmail.Parent = this;
			
			//Mono count
			Label labMono = new Label();
			labMono.Text = "Mono Count  :  ";
			labMono.Font = new Font(labMono.Font, FontStyle.Bold);
			labMono.TextAlign = ContentAlignment.MiddleRight;
			labMono.Width = 100;
			labMono.Location = new Point(5,40);
			labMono.Parent = this;
			
			txtMono = new TextBox();
			txtMono.Width = 50;
			txtMono.Location = new Point(115,40);
			txtMono.Parent = this;
			
			//Color Count
			Label labColor = new Label();
			labColor.Text = "Color Count  :  ";
			labColor.Font = new Font(labColor.Font, FontStyle.Bold);
			labColor.TextAlign = ContentAlignment.MiddleRight;
			labColor.Width = 100;
			labColor.Location = new Point(5,70);
			labColor.Parent = this;
			
			txtColor = new TextBox();
			txtColor.Width = 50;
			txtColor.Location = new Point(115,70);
			txtColor.Parent = this;
			
			//Scan Count
			Label labScan = new Label();
			labScan.Text = "Scan Count  :  ";
			labScan.Font = new Font(labScan.Font, FontStyle.Bold);
			labScan.TextAlign = ContentAlignment.MiddleRight;
			labScan.Width = 100;
			labScan.Location = new Point(5,100);
			labScan.Parent = this;
			
			txtScan = new TextBox();
			txtScan.Width = 50;
			txtScan.Location = new Point(115,100);
			txtScan.Parent = this;
			
			//Reason
			Label labReason = new Label();
			labReason.Text = "Reason  :  ";
			labReason.Font = new Font(labReason.Font, FontStyle.Bold);
			labReason.TextAlign = ContentAlignment.MiddleRight;
			labReason.Width = 100;
			labReason.Location = new Point(5,127);
			labReason.Parent = this;
			
			txtReason = new TextBox();
			txtReason.Multiline = true;
			txtReason.Size = new Size(150,100);
			txtReason.Location = new Point(115,130);
			txtReason.Parent = this;
			
			//Send Button
			Button btnSendWalk = new Button();
			btnSendWalk.Text = "Send Mib Walk";
			btnSendWalk.Width = 100;
			btnSendWalk.Location = new Point(95,240);
			btnSendWalk.Parent = this;
			btnSendWalk.Click += sendMibWalk;
			}
		
		//Validate all the fields and close the form to send the mib walk
		private void sendMibWalk(object sender, EventArgs evt)
			{
			// The email check needs only non-blank text containing "@"; for example "a@" passes.
			if(txtEmail.Text.Trim().Equals("") || txtEmail.Text.Contains("@") == false)
				MessageBox.Show("Please enter an email address.");
			else
				{
				// count is reused for all three checks and only proves each text is a non-negative
				// integer; the parsed values are discarded and the tab sends the raw text.
				int count=-1;
				if(Int32.TryParse(txtMono.Text, out count) == false || count < 0)
					MessageBox.Show("Mono must be an integer greater than or equal to zero");
				else if(Int32.TryParse(txtColor.Text, out count) == false || count < 0)
					MessageBox.Show("Color must be an integer greater than or equal to zero");
				else if(Int32.TryParse(txtScan.Text, out count) == false || count < 0)
					MessageBox.Show("Scan must be an integer greater than or equal to zero");
				else if(txtReason.Text.Trim().Equals(""))
					MessageBox.Show("Please enter the reason for this Mib Walk.");
				else
					{
					// Setting DialogResult on a modal form ends ShowDialog with OK; any other way
					// of closing gives a result other than OK, which the tab treats as "do not
					// send".
					DialogResult = DialogResult.OK;
					Close();
					}
				}
			}
         
		private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmSendMibWalk));
            this.SuspendLayout();
            // 
            // frmSendMibWalk
            // 
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmSendMibWalk";
            this.ResumeLayout(false);

        }
		}
	}
