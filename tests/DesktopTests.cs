// The desktop program (Labrador_DCA) driven as a user drives it, under xvfb-run: forms made, boxes filled, buttons clicked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using Labrador_DCA;
using Newtonsoft.Json.Linq;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
    public class DesktopTests
    {
        /// <summary>
        /// These flags reach the forms' private fields and methods, which the helpers below use by
        /// name.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Get and Call look members up by name. A name that is not there gives null, which fails
        /// with a NullReferenceException. Type sets a control's Text as typing into it would.
        /// </summary>
        static object Get(object o, string field) => o.GetType().GetField(field, Any).GetValue(o);
        static void Type(object o, string box, string text) => ((Control)Get(o, box)).Text = text;
        static object Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, Any).Invoke(o, args);

        /// <summary>Runs act, answering each message box Yes as it shows (and handing each other dialog,
        /// once, to other); returns the boxes' texts.</summary>
        static List<string> Answering(Action act, Action<Form> other = null)
        {
            // The WinForms Timer ticks on the UI thread only while messages are pumped, which a
            // modal dialog's own loop does. Setting DialogResult on a modal form closes it. Mono
            // shows message boxes as a form named MessageBoxForm whose text is in the private
            // field msgbox_text.
            var texts = new List<string>();
            var seen = new HashSet<Form>();
            var t = new Timer { Interval = 50 };
            t.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.GetType().Name == "MessageBoxForm" && f.DialogResult == DialogResult.None)
                    {
                        texts.Add((string)f.GetType().GetField("msgbox_text", Any).GetValue(f));
                        f.DialogResult = DialogResult.Yes;
                    }
                    else if (other != null && f.Modal && seen.Add(f)) other(f);
            };
            t.Start();
            // The timer is disposed even when act throws, so no later dialog is answered by a
            // finished helper.
            try { act(); } finally { t.Dispose(); }
            return texts;
        }

        /// <summary>Shows the form (or tab) and clicks the button with this text.</summary>
        static List<string> Click(Control c, string button)
        {
            // A hidden form is shown and pumped once so that its button is clicked as a user would
            // click it. First throws if no button has that text.
            if (c is Form f && !f.Visible) { f.Show(); Application.DoEvents(); }
            if (c is TabPage p) (p.Parent as TabControl)?.SelectTab(p);
            Button b = c.Controls.OfType<Button>().First(x => x.Text == button);
            return Answering(() => b.PerformClick());
        }

        /// <summary>Shows a tab page in a window, as the main window holds it (a grid binds its rows only there).</summary>
        static T Shown<T>(T tab) where T : TabPage
        {
            // The throwaway window and tab control hold the page as the main window does, so that
            // bound grids fill their rows.
            var f = new Form();
            new TabControl { Parent = f, Size = new Size(655, 370) }.TabPages.Add(tab);
            f.Show();
            Application.DoEvents();
            return tab;
        }

        static LabradorPrinter SavedPrinter()
        {
            LabradorPrinter p = TestEnv.Printer();
            // This MAC makes the file 020000000002.json, the name the grid test opens. There are
            // two meters and one supply, with capacity and level stored as strings.
            p.macAddress = "02:00:00:00:00:02";
            p.deviceType = "printer";
            p.meters = new JArray { new JObject { ["label"] = "Total", ["count"] = 1200 }, new JObject { ["label"] = "Mono", ["count"] = 1000 } };
            p.supplies = new JArray { new JObject { ["label"] = "Black Toner", ["capacity"] = "100", ["level"] = "40" } };
            p.save();
            return p;
        }

        [Fact]
        public void DiscoveryListsAddRemoveAndSave()
        {
            LabradorSettings s = TestEnv.Settings();
            var tab = new tabDiscoveryScan(s, null);
            var range = new frmAddIPRange { discoveryTab = tab };
            Type(range, "txtStart", "127.0.0.1");
            Type(range, "txtEnd", "127.0.0.1");
            // The first add gives no message box. The same range added again after the two invalid
            // ends still shows once in the list, beside the range the settings started with.
            Assert.Empty(Click(range, "Add"));
            foreach (string bad in new[] { "127.0.0.x", "" })
            {
                range = new frmAddIPRange { discoveryTab = tab };
                Type(range, "txtStart", "127.0.0.1");
                Type(range, "txtEnd", bad);
                Assert.Equal(new[] { "Invalid IP Address" }, Click(range, "Add"));
            }
            range = new frmAddIPRange { discoveryTab = tab };
            Type(range, "txtStart", "127.0.0.1");
            Type(range, "txtEnd", "127.0.0.1");
            Click(range, "Add");
            Assert.Equal(new[] { "127.0.0.1 - 127.0.0.1", "127.0.0.2 - 127.0.0.5" }, tab.IPRanges.Items.Cast<object>().Select(o => o.ToString()));

            foreach (string ip in new[] { "127.0.0.9", "127.0.0.3", "127.0.0.9", "300.1.1.1" })
            {
                var ignore = new frmIgnoreIP { discoveryTab = tab };
                Type(ignore, "input", ip);
                Assert.Equal(ip == "300.1.1.1" ? 1 : 0, Click(ignore, "Add").Count(m => m == "Invalid IP Address"));
            }
            Assert.Equal(new[] { "127.0.0.3", "127.0.0.9" }, tab.IgnoreIPs.Items.Cast<object>().Select(o => o.ToString()));

            // Index 1 removes the settings' range and index 0 removes 127.0.0.3. Removing with
            // nothing selected only shows the message.
            tab.IPRanges.SelectedIndex = 1;
            Click(tab, "Remove Range");
            tab.IgnoreIPs.SelectedIndex = 0;
            Click(tab, "Remove IP");
            tab.IPRanges.SelectedIndex = -1;
            Assert.Equal(new[] { "Please select an IP range from the list to remove." }, Click(tab, "Remove Range"));
            // saveSettings writes the lists back into s, which is what the JSON comparisons read.
            tab.saveSettings(s);
            Assert.Equal("[{\"start\":\"127.0.0.1\",\"end\":\"127.0.0.1\"}]", s.IPRanges.ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("[\"127.0.0.9\"]", s.ignoreIPs.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void PortCheckGreenWhenFreeRedWhenInUse()
        {
            var tab = new tabConfig(TestEnv.Settings());
            var box = (TextBox)Get(tab, "port");
            using (var held = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                // The held socket keeps its port bound with ReuseAddress off, so the check sees it
                // in use. The free port comes from a client bound and then disposed at once.
                held.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                held.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                int free;
                using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) free = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
                foreach (var c in new[] { (free, 160), (((IPEndPoint)held.LocalEndPoint).Port, 0) })
                {
                    box.Text = c.Item1.ToString();
                    // The Return key runs the check. The orb's pixel (8, 8) is expected to have
                    // green 160 for the free port and 0 for the port in use.
                    Call(tab, "portCheck", box, new KeyEventArgs(Keys.Return));
                    Assert.Equal(c.Item2, ((Bitmap)((PictureBox)Get(tab, "pbGreenOrb")).Image).GetPixel(8, 8).G);
                }
            }
        }

        [Fact]
        public void DeviceGridDetailsSnmpMetersSuppliesDelete()
        {
            TestEnv.Settings();
            LabradorPrinter p = SavedPrinter();
            string file = "020000000002.json";
            var tab = Shown(new tabDiscoveryScan(LabradorSettings.load(), null));
            Assert.Equal("printer", tab.dvPrinters.Rows[0].Cells["Device Type"].Value);

            var details = new frmPrnDetails(file, tab);
            details.Show();
            ((ComboBox)Get(details, "cbType")).SelectedIndex = 1;
            details.Close();
            Assert.Equal("other", LabradorPrinter.load(LabradorPrinter.printerDir + "/" + file).deviceType);
            Assert.Equal("other", tab.dvPrinters.Rows[0].Cells["Device Type"].Value);

            var snmp = new frmViewSNMP(file);
            snmp.Show();
            Type(snmp, "txtCommunity", "private");
            ((ComboBox)Get(snmp, "cbSNMPVersion")).SelectedIndex = 2;
            ((ComboBox)Get(snmp, "cbAuthProtocol")).SelectedIndex = 2;
            Assert.Equal("Version 3", ((ComboBox)Get(snmp, "cbSNMPVersion")).Text);
            snmp.Close();
            LabradorPrinter saved = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + file);
            Assert.Equal(("private", 3, "SHA"), (saved.community, saved.snmpVersion, saved.authProtocol));
            saved.snmpVersion = 4; // no version in the list is selected: closing still saves, the version stays
            saved.save();
            snmp = new frmViewSNMP(file);
            snmp.Show();
            Type(snmp, "txtCommunity", "public");
            snmp.Close();
            saved = LabradorPrinter.load(LabradorPrinter.printerDir + "/" + file);
            Assert.Equal(("public", 4), (saved.community, saved.snmpVersion));

            // The meters form opens by file name and the supplies form by the loaded record. The
            // supply's "100" and "40" are expected as numbers in the grid, since the comparison is
            // with int values.
            foreach (Form f in new Form[] { new frmViewMeters(file), new frmViewSupplies(saved) })
            {
                f.Show();
                Application.DoEvents();
                var grid = f.Controls.OfType<DataGridView>().Single();
                Assert.Equal(f is frmViewMeters ? new object[] { "Total", 1200 } : new object[] { "Black Toner", 100, 40, 40 },
                    grid.Rows[0].Cells.Cast<DataGridViewCell>().Select(c => c.Value));
                Assert.Equal(f is frmViewMeters ? 2 : 1, grid.Rows.Count);
                f.Close();
            }

            tab.dvPrinters.Rows[0].Selected = true;
            // The handler deletes the selected row's file and removes the row.
            Call(tab, "deleteDevice", null, EventArgs.Empty);
            Assert.False(File.Exists(LabradorPrinter.printerDir + "/" + file));
            Assert.Equal(0, tab.dvPrinters.Rows.Count);
        }

        [Fact]
        public void SendMibWalkRefusesMissingEmail()
        {
            var frm = new frmSendMibWalk();
            foreach (var box in new[] { "txtMono", "txtColor", "txtScan", "txtReason" }) Type(frm, box, "1");
            // Without an address the form only shows a message and its DialogResult stays None, so
            // it stays open.
            Assert.Equal(new[] { "Please enter an email address." }, Click(frm, "Send Mib Walk"));
            Assert.Equal(DialogResult.None, frm.DialogResult);
            Type(frm, "txtEmail", "user@example.com");
            Assert.Empty(Click(frm, "Send Mib Walk"));
            Assert.Equal(DialogResult.OK, frm.DialogResult);
        }

        // logoutUser ends in Application.Restart, which would start the test host again; in a domain of its
        // own there is no entry assembly, so Restart throws NotSupportedException instead, after the logout.
        static void Logout()
        {
            try { Answering(() => frmLabradorDCA.logoutUser(null, EventArgs.Empty)); } catch (NotSupportedException) { }
        }

        [Fact]
        public void LogoutClearsPasswordAndSite()
        {
            TestEnv.Settings();
            // The domain gets the current setup information so the same assemblies load in it. It
            // is unloaded even when the callback throws.
            AppDomain d = AppDomain.CreateDomain("logout", null, AppDomain.CurrentDomain.SetupInformation);
            try { d.DoCallBack(Logout); } finally { AppDomain.Unload(d); }
            LabradorSettings s = LabradorSettings.load();
            // The password and site are cleared while the user name is kept.
            Assert.Equal(("", 0, TestEnv.User), (s.getPassword(), s.siteid, s.username));
        }

        [Fact]
        public void StartScanFindsUpdatesScansAndSends()
        {
            TestEnv.Settings();
            var main = new frmLabradorDCA();
            main.Show();
            var forms = new List<Form>();
            // Every modal dialog the scan opens is collected once and handed on, while message
            // boxes are answered Yes.
            Answering(() => Click(main.discoveryTab, "Start Scan"), forms.Add);
            // each of the four dialogs seen ended OK (a fast one may close unseen); their work shows below
            Assert.NotEmpty(forms);
            Assert.All(forms, f => Assert.Equal(DialogResult.OK, f.DialogResult));
            // The scan fetches the MIB script, its device answers fill Printer1's row, and the
            // server side receives the counts.
            Assert.True(File.Exists(LabradorSettings.getAppDataDir() + "/mibScripts/1.3.6.1.4.1.2435.ls"));
            // The IP cell holds a labIP, so it is matched by Equals. Single fails unless exactly
            // one row has Printer1's address.
            DataGridViewRow row = main.discoveryTab.dvPrinters.Rows.Cast<DataGridViewRow>().Single(r => r.Cells["IP"].Value.Equals(new labIP(TestEnv.Printer1)));
            Assert.Equal(("02:00:4C:42:00:01", 12345), (row.Cells["MAC Address"].Value, row.Cells["Mono"].Value));
            Assert.Contains("12345", File.ReadAllText("/tmp/labrador-standins/dcaserver/devices/1/02004C420001.json"));
            main.Close();
        }

        [Fact]
        public void LoginRightAndWrong()
        {
            TestEnv.Settings(loggedIn: false);
            // The cases are an empty user name, a wrong password, and the right login. Only the
            // last gives no message box and a DialogResult of OK.
            foreach (var c in new[] { ("", "x", "Please enter the server, user name and password."), (TestEnv.User, "wrong", "Invalid user name or password."), (TestEnv.User, TestEnv.Password, null) })
            {
                var frm = new FrmLogin();
                Type(frm, "txtServer", TestEnv.Server);
                Type(frm, "txtUsername", c.Item1);
                Type(frm, "txtPassword", c.Item2);
                Assert.Equal(c.Item3 == null ? new string[0] : new[] { c.Item3 }, Click(frm, "Login"));
                Assert.Equal(c.Item3 == null ? DialogResult.OK : DialogResult.None, frm.DialogResult);
            }
            LabradorSettings s = LabradorSettings.load();
            // Only the successful login is saved, with the server exactly as shown and the site id
            // from the server.
            Assert.Equal(("https://localhost:8443/", TestEnv.User, TestEnv.Password, TestEnv.SiteId), (s.server, s.username, s.getPassword(), s.siteid));
        }

        [Fact]
        public void MainWindowShowsSiteAndSaves()
        {
            TestEnv.Settings();
            SavedPrinter();
            var main = new frmLabradorDCA();
            main.Show();
            Application.DoEvents();
            // The title carries the site's name, and the config tab shows the city loaded from the
            // saved settings.
            Assert.Equal("Labrador Data Collection Agent - Demo Site", main.Text);
            Assert.Equal(new labIP(TestEnv.Printer1), main.discoveryTab.dvPrinters.Rows[0].Cells["IP"].Value);
            LabradorSettings site = LabradorSettings.load();
            Assert.Equal(site.city, ((TextBox)Get(main.configTab, "city")).Text);

            Type(main.configTab, "address", "1 Test Way");
            Type(main.configTab, "timeout", "1500");
            Type(main.configTab, "port", "x"); // not a number: the saved port stays
            var add = new frmAddCommunity(main.configTab);
            Type(add, "input", "private");
            Click(add, "Add");
            // Saving asks to confirm, and the Yes answer is followed by the server's confirmation.
            // The timeout, address and the added community are saved; the community goes after
            // public.
            Assert.Equal(new[] { "Are you sure that you want to save?", "Your settings have been saved on the server." }, Click(main, "Save"));
            LabradorSettings saved = LabradorSettings.load();
            Assert.Equal(("1 Test Way", 1500, TestEnv.Port, "[\"public\",\"private\"]"), (saved.address, saved.timeout, saved.port, saved.communities.ToString(Newtonsoft.Json.Formatting.None)));
            Assert.Equal("1 Test Way", Labrador_server.Server.loadSiteInfo().address);
            site.save();
            Labrador_server.Server.saveSettings(); // the stand-in's site as it was, for the tests after this one

            var titles = new List<string>();
            // The About dialog is handed to the handler once. Its last label holds the version,
            // and its AcceptButton closes it.
            Answering(() => main.showAbout(null, EventArgs.Empty), f => { titles.Add(f.Controls.OfType<Label>().Last().Text); f.AcceptButton.PerformClick(); });
            Assert.Equal(new[] { "Version " + LabradorSettings.VERSION }, titles);
            main.Close();
        }

        /// <summary>
        /// Index 2 is version 3. Privacy index 1 is saved as DES, as the add-printer assertions
        /// show.
        /// </summary>
        static void V3(object form, string version, string user)
        {
            ((ComboBox)Get(form, version)).SelectedIndex = 2;
            Type(form, "txtUsername", user);
            ((ComboBox)Get(form, "cbAuthProtocol")).SelectedIndex = 1;
            Type(form, "txtAuthKey", "labauth-pass");
            ((ComboBox)Get(form, "cbPrivProtocol")).SelectedIndex = 1;
            Type(form, "txtPrivKey", "labpriv-pass");
        }

        [Fact]
        public void AddPrinterByMacV1V3AndNobody()
        {
            TestEnv.Settings();
            string file = LabradorPrinter.printerDir + "/02004C420001.json";
            // The three cases are Printer1 by version 1, Printer1 by version 3, and an address
            // with no device. The file is named after Printer1's MAC and exists only when that
            // device answers.
            foreach (var c in new[] { (TestEnv.Printer1, 1, "Device successfully added."), (TestEnv.Printer1, 3, "Device successfully added."), (TestEnv.Nobody, 1, "Could not locate device.") })
            {
                var frm = new frmAddPrinter();
                Type(frm, "txtIp", c.Item1);
                Type(frm, "txtCommunity", "public");
                if (c.Item2 == 3) V3(frm, "cbSNMPVersion", "labrador");
                Assert.Equal(new[] { c.Item3 }, Click(frm, "Add Printer"));
                Assert.Equal(c.Item1 == TestEnv.Printer1, File.Exists(file));
                if (File.Exists(file))
                {
                    LabradorPrinter p = LabradorPrinter.load(file);
                    Assert.Equal((c.Item2, true, c.Item2 == 3 ? "DES" : "None"), (p.snmpVersion, p.manuAdded, p.privProtocol));
                    // The file is deleted after each case, so the next case's File.Exists checks
                    // only its own add.
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void MibWalkV3ThenSubmit()
        {
            TestEnv.Settings();
            // The tab is shown in a window so that its controls work as they do in the main
            // window.
            var tab = Shown(new tabMibWalk(LabradorSettings.load()));
            Type(tab, "txtIP", TestEnv.Printer1);
            V3(tab, "cbVersion", "labrador");
            var sent = new List<Form>();
            Answering(() =>
            {
                Click(tab, "Perform Mib Walk");
                // The loop waits up to 600 × 50 ms, which is 30 seconds, pumping events until the
                // button's text returns to "Perform Mib Walk".
                for (int i = 0; i < 600 && ((Button)Get(tab, "btnMibWalk")).Text != "Perform Mib Walk"; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            }, f =>
            {
                sent.Add(f);
                foreach (var box in new[] { "txtMono", "txtColor", "txtScan", "txtReason" }) Type(f, box, "1");
                Type(f, "txtEmail", "user@example.com");
                // The send form is filled and sent through its only button. Single fails if it has
                // more than one.
                f.Controls.OfType<Button>().Single().PerformClick();
            });
            Assert.Single(sent);
            Assert.Contains("Laser printer stand-in", ((TextBox)Get(tab, "txtOutput")).Text);
            // The walk output shows the device's description, and a file the server received holds
            // the count and the address typed in.
            Assert.Contains(Directory.GetFiles("/tmp/labrador-standins/dcaserver/mibwalks/1").Select(File.ReadAllText), w => w.Contains("12345") && w.Contains("user@example.com"));
        }
    }
}
