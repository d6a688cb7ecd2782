/*
 * Builds and runs the main window of a desktop data collection agent. Main loads the stored
 * settings and replaces a settings file that does not load. It tries to log in with the stored
 * credentials and shows a login dialog if that fails, before it opens the form. The form
 * constructor loads site information from the server, then builds a menu, three tabs that share
 * one settings object, and three buttons that one handler routes by caption. Several tool actions
 * write tab values to the stored settings before opening a dialog, and the save actions write
 * local settings before calling the server save.
 */
using Labrador_MibWalk;
using labrador_script_updater;
using Labrador_server;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Labrador_DCA
{
    public class frmLabradorDCA : Form
    {
        public tabConfig configTab;
        public tabDiscoveryScan discoveryTab;
        private Button btnSave;
        private Button btnCancel;
        /// <summary>
        /// Filled by loadSite from the server's site information and handed to every tab, so the
        /// tabs and the form share one instance.
        /// </summary>
        public teldefen.LabradorSettings settings;
        private frmAbout fAbout = new frmAbout();

        public frmLabradorDCA()
        {
            this.AutoSize = true;
            Font = new System.Drawing.Font("Segoe UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmLabradorDCA));
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            
            // loadSite must run before addTabs, because the tabs are built from the settings field
            // it fills.
            loadSite();
            addMenuStrip();
            addTabs();

            btnCancel = new Button();
            btnCancel.Font = new System.Drawing.Font("Segoe UI", 9f);
            btnCancel.Text = "Exit";
            btnCancel.Parent = this;
            btnCancel.Width = 150;
            // The tab control spans y 25 to 395 (25 + 370), so the buttons at y 397 sit just below
            // it; the three buttons start at x 25, 255 and 485, each 150 wide.
            btnCancel.Location = new Point(25, 397);
            btnCancel.Click += new EventHandler(butPush);

            btnSave = new Button();
            btnSave.Font = new System.Drawing.Font("Segoe UI", 9f);
            btnSave.Text = "Save";
            btnSave.Parent = this;
            btnSave.Width = 150;
            btnSave.Location = new Point(255, 397);
            btnSave.Click += new EventHandler(butPush);

            Button btnSaveAndExit = new Button();
            btnSaveAndExit.Font = new System.Drawing.Font("Segoe UI", 9f);
            // A doubled ampersand shows one literal ampersand in the caption; butPush matches on
            // this exact text.
            btnSaveAndExit.Text = "Save && Exit";
            btnSaveAndExit.Parent = this;
            btnSaveAndExit.Width = 150;
            btnSaveAndExit.Location = new Point(485, 397);
            btnSaveAndExit.Click += new EventHandler(butPush);

            CenterToScreen();
        }

        private void loadSite()
        {
            try
            {
                settings = Server.loadSiteInfo();
                Text = "Labrador Data Collection Agent - " + settings.sitename;
            }
            catch (NullReferenceException ex)
            {
                teldefen.LabLogger.logMessage("Failed loading siteinfo :: Error :: " + ex.Message);

                // A new local settings object hides the field here. Clearing the password and site
                // id and saving them means that, after the restart, Main finds no site id and
                // shows the login dialog.
                teldefen.LabradorSettings settings = teldefen.LabradorSettings.load();
                settings.setPassword("");
                settings.siteid = 0;
                settings.save();

                Application.Restart();
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and the form goes on building with whatever
                // the settings field holds.
                teldefen.LabLogger.logMessage("Failed loading siteinfo :: Error :: " + ex.Message);
            }
        }

        private void addTabs()
        {
            TabControl tabControl = new TabControl();
            tabControl.Font = new System.Drawing.Font("Segoe UI", 9f);
            tabControl.Size = new System.Drawing.Size(655, 370);
            tabControl.Location = new Point(2, 25);
            tabControl.Parent = this;

            configTab = new tabConfig(settings);
            tabControl.TabPages.Add(configTab);

            // The discovery tab also receives the form itself as well as the shared settings.
            discoveryTab = new tabDiscoveryScan(settings, this);
            tabControl.TabPages.Add(discoveryTab);

            var mibWalkTab = new tabMibWalk(settings);
            tabControl.TabPages.Add(mibWalkTab);
        }

        private void addMenuStrip()
        {
            MenuStrip menuStrip = new MenuStrip();
            menuStrip.Parent = this;
            menuStrip.Font = new System.Drawing.Font("Segoe UI", 9f);

            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            ToolStripMenuItem dataFolderMenuItem = new ToolStripMenuItem("&Explore Data Folder", null, OpenDataFolder);
            fileMenu.DropDownItems.Add(dataFolderMenuItem);
            ToolStripMenuItem logoutMenuItem = new ToolStripMenuItem("&Logout", null, logoutUser);
            fileMenu.DropDownItems.Add(logoutMenuItem);
            menuStrip.Items.Add(fileMenu);

            ToolStripMenuItem toolsMenu = new ToolStripMenuItem("&Tools");
            ToolStripMenuItem addMenuItem = new ToolStripMenuItem("&Add Printer", null, addPrint);
            toolsMenu.DropDownItems.Add(addMenuItem);
            ToolStripMenuItem findMenuItem = new ToolStripMenuItem("&Find Devices", null, findDevices);
            toolsMenu.DropDownItems.Add(findMenuItem);
            ToolStripMenuItem updateMenuItem = new ToolStripMenuItem("&Update Scripts", null, updateScripts);
            toolsMenu.DropDownItems.Add(updateMenuItem);
            ToolStripMenuItem scanMenuItem = new ToolStripMenuItem("&Scan Devices", null, scanDevices);
            toolsMenu.DropDownItems.Add(scanMenuItem);
            ToolStripMenuItem sendDataMenuItem = new ToolStripMenuItem("&Send Data to Website", null, sendPrinterInfo);
            toolsMenu.DropDownItems.Add(sendDataMenuItem);
            menuStrip.Items.Add(toolsMenu);

            ToolStripMenuItem aboutMenu = new ToolStripMenuItem("&About", null, showAbout);
            menuStrip.Items.Add(aboutMenu);

            // Registers the strip as the form's main menu, so the form handles its keyboard
            // access.
            MainMenuStrip = menuStrip;
        }

        public void showAbout(object sender, EventArgs e)
        {
            using (frmAbout frm = new frmAbout())
            {
                frm.ShowDialog();
            }
        }

        public void loadPrinters()
        {
            discoveryTab.loadPrinters();
        }

        private void Exit()
        {
            Application.Exit();
        }

        private void butPush(object sender, EventArgs e)
        {
            // Dispatch depends on the button caption, so renaming a button in the constructor
            // without changing the matching case here leaves that button doing nothing. The
            // strings passed on to confirmPress use a single ampersand.
            switch (((Button)sender).Text)
            {
                case "Exit":
                    {
                        if (confirmPress("Exit")) Exit();
                        break;
                    }
                case "Save && Exit":
                    {
                        if (confirmPress("Save & Exit")) saveAndExit();
                        break;
                    }
                case "Save":
                    {
                        if (confirmPress("Save")) save();
                        break;
                    }
            }
        }
        
        private void OpenDataFolder(object sender, System.EventArgs e)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", teldefen.LabradorSettings.getAppDataDir()); // Mono cannot shell-open a folder
            else Process.Start(teldefen.LabradorSettings.getAppDataDir());
        }

        /// <summary>
        /// Asks for confirmation, then clears the stored password and site id and restarts, so that
        /// Main opens the login dialog. It is static and reads settings from storage rather than
        /// from the form.
        /// </summary>
        public static void logoutUser(object sender, System.EventArgs e)
        {
            DialogResult res = MessageBox.Show("Are you sure you want to logout?", "Logout", MessageBoxButtons.YesNo);
            if (res != DialogResult.Yes)
            {
                return;
            }

            teldefen.LabradorSettings settings = teldefen.LabradorSettings.load();
            settings.setPassword("");
            settings.siteid = 0;
            settings.save();

            Application.Restart();
        }

        private void findDevices(object sender, System.EventArgs evt)
        {
            // Stores the current tab values before the dialog opens, and after the dialog closes
            // it reloads the printer list into the discovery tab.
            saveSettings();
            using (frmFind frm = new frmFind())
            {
                frm.ShowDialog(this);
            }
            loadPrinters();
        }

        private void updateScripts(object sender, System.EventArgs evt)
        {
            using (frmUpdateScripts frm = new frmUpdateScripts())
            {
                frm.ShowDialog(this);
            }
        }

        private void scanDevices(object sender, System.EventArgs evt)
        {
            // Follows the same pattern as findDevices: store the tab values, show the modal
            // dialog, then refresh the discovery tab's printers.
            saveSettings();
            using (frmScanPrn frm = new frmScanPrn())
            {
                frm.ShowDialog(this);
            }
            loadPrinters();
        }

        private void sendPrinterInfo(object sender, System.EventArgs evt)
        {
            using (frmSendPrinters frm = new frmSendPrinters())
            {
                frm.ShowDialog(this);
            }
        }

        private void addPrint(object sender, System.EventArgs evt)
        {
            // Stores the tab values before the dialog but does not reload printers afterwards.
            saveSettings();

            using (frmAddPrinter frm = new frmAddPrinter())
            {
                frm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Appends a question that fits the label. An unknown label leaves only the bare prefix.
        /// Returns true only when the user picks Yes.
        /// </summary>
        private bool confirmPress(string button)
        {
            string question = "Are you sure that you want to ";
            switch (button)
            {
                case "Save":
                    {
                        question += "save?";
                        break;
                    }
                case "Save & Exit":
                    {
                        question += "save and exit?";
                        break;
                    }
                case "Exit":
                    {
                        question += "exit? Any unsaved data will be lost.";
                        break;
                    }
            }

            string caption = "Warning!";
            DialogResult res = MessageBox.Show(question, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            return (res == DialogResult.Yes);
        }

        /// <summary>
        /// Loads a fresh copy from storage instead of using the settings field. The config tab and
        /// then the discovery tab write their values into it, and the result is saved.
        /// </summary>
        public void saveSettings()
        {
            teldefen.LabradorSettings settings = teldefen.LabradorSettings.load();
            configTab.saveSettings(settings);
            discoveryTab.saveSettings(settings);
            settings.save();
        }
        
        private void save()
        {
            //lets save our settings first
            saveSettings();

            // The server save runs only after the local settings have been written.
            Server.saveSettings();

            MessageBox.Show("Your settings have been saved on the server.");
        }

        private void saveAndExit()
        {
            //lets save our settings first
            saveSettings();

            Server.saveSettings();
            // Exits only after both the local and the server save have returned; an exception from
            // either would stop it before Exit.
            Exit();
        }

        [STAThread]
        public static void Main(string[] args)
        {
            //lets load our settings and see if we have a site
            //if so verify it and load site info
            teldefen.LabradorSettings settings = teldefen.LabradorSettings.load();

            // Stays false unless a server login is tried and succeeds, so a missing site id, an
            // empty username or password, or a connection failure all lead to the login dialog.
            bool logged_in = false;

            // A null result means the settings file did not load. The file is deleted and loading
            // is tried again.
            if (settings == null)
            {
                //bad read the json. lets delete it.
                string json_path = teldefen.LabradorSettings.getAppDataDir() + "/LabradorSettings.json";
                File.Delete(json_path);

                settings = teldefen.LabradorSettings.load();
            }

            //let's see if we are already logged in...
            if (settings.siteid != 0 && !settings.username.Equals("") && !settings.getPassword().Equals(""))
            {
                // A WebException is shown to the user and leaves logged_in false; other exceptions
                // from login are not caught here.
                try
                {
                    //see if our credentials are correct.
                    logged_in = Server.login();
                }
                catch (WebException ex)
                {
                    //we had a webexception while logging in.
                    teldefen.LabLogger.logMessage("Failed to connect to server", EventLogEntryType.Error);
                    MessageBox.Show("Failed to connect to server. Check the Proxy Settings :: " + ex.Message + " ::", "Important Note", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                }
            }

            //if we aren't logged in. lets logout
            if (!logged_in)
            {
                // The stored password is cleared before the login dialog, so a failed automatic
                // login does not keep stale credentials on disk.
                settings.setPassword("");
                settings.save();

                using (FrmLogin loginFrm = new FrmLogin())
                {
                    // The main form opens only when the login dialog returns OK; otherwise Main
                    // returns and the application ends.
                    if (loginFrm.ShowDialog() == DialogResult.OK)
                    {
                        using (frmLabradorDCA mainForm = new frmLabradorDCA())
                        {
                            Application.Run(mainForm);
                        }
                    }
                }
            }
            else //we are logged in. open app
            {
                // Reached only after a successful automatic login, and it opens the main form
                // without showing the login dialog.
                using (frmLabradorDCA mainForm = new frmLabradorDCA())
                {
                    Application.Run(mainForm);
                }
            }

        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmLabradorDCA));
            this.SuspendLayout();
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmLabradorDCA";
            this.ResumeLayout(false);
        }
    }
}
