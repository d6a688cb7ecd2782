/*
 * Shows a site's contact details, community list, UDP port and timeout, all taken from a
 * LabradorSettings object, and lets the user edit them. saveSettings writes the edited values back
 * into a settings object. The constructor builds every control by hand at fixed pixel positions.
 * Pressing Enter in the port box runs a loopback UDP self-test: udpSrv binds the port and starts a
 * background echo thread, then udpClient sends a greeting and waits for the reply, and the shared
 * running flag tells the echo loop when to stop. The outcome is shown as a green or red orb image.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;
using teldefen;

namespace Labrador_DCA {
    public class tabConfig : TabPage {
        /// <summary>
        /// The editable fields are kept as fields, not locals, so that saveSettings can read them
        /// back after the constructor has finished.
        /// </summary>
        TextBox address = null;
		TextBox city = null;
		/// <summary>
		/// State is shown in a Label rather than a TextBox, so it cannot be edited here, yet
		/// saveSettings still copies its text back.
		/// </summary>
		Label state = null;
		TextBox zip = null;
		TextBox phone = null;
		TextBox fax = null;
        TextBox port;
        TextBox timeout;
        PictureBox pbGreenOrb;
        PictureBox pbRedOrb;
        /// <summary>
        /// udpSrv sets this to true and udpClient sets it to false when it finishes; the echo
        /// thread reads it to decide whether to keep looping.
        /// </summary>
        bool running;
        /// <summary>
        /// Public, unlike the other controls, so code outside this class can reach the community
        /// list.
        /// </summary>
        public ComboBox communities;

		public tabConfig(LabradorSettings settings) {
            Console.WriteLine(settings.sitename);
            Text = "Configuration";

			Label siteName = new Label();
			// With mnemonics off, an ampersand in the site name is drawn as is instead of being
			// treated as an access-key marker.
			siteName.UseMnemonic = false;
			siteName.Text = settings.sitename;
            siteName.TextAlign = ContentAlignment.MiddleCenter;
			siteName.AutoSize = false;
			siteName.Font = new Font("Segoe UI", 15, FontStyle.Bold);
			siteName.Height = 50;
			siteName.Width = 600;
			siteName.Parent = this;
			siteName.Location = new Point(20, 18);

			Label addressLabel = new Label();
            addressLabel.Text = "Address :";
            addressLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            addressLabel.TextAlign = ContentAlignment.MiddleRight;
            addressLabel.Width = 70;
            addressLabel.Parent = this;
            addressLabel.Location = new Point(5, 85);

            address = new TextBox();
            address.Text = settings.address;
            address.Height = 15;
            address.Width = 200;
            address.Parent = this;
            address.Location = new Point(84, 85);

			Label cityLabel = new Label();
			cityLabel.Text = "City :";
			cityLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
			cityLabel.TextAlign = ContentAlignment.MiddleRight;
			cityLabel.Width = 70;
			cityLabel.Parent = this;
			cityLabel.Location = new Point(5, 115);

			city = new TextBox();
			city.Text = settings.city;
			city.Height = 15;
			city.Width = 200;
			city.Parent = this;
			city.Location = new Point(84, 115);

			Label stateLabel = new Label();
			stateLabel.Text = "State :";
			stateLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
			stateLabel.TextAlign = ContentAlignment.MiddleRight;
			stateLabel.Width = 70;
			stateLabel.Parent = this;
			stateLabel.Location = new Point(5, 145);

			state = new Label();
			state.Text = settings.state;
			state.Height = 15;
			state.Width = 200;
			state.Parent = this;
			// Moved down 3 pixels because this Label draws its text at its top edge, while the
			// caption beside it is vertically centred.
			state.Location = new Point(84, 145 + 3);

			Label zipLabel = new Label();
			zipLabel.Text = "Zip :";
			zipLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
			zipLabel.TextAlign = ContentAlignment.MiddleRight;
			zipLabel.Width = 70;
			zipLabel.Parent = this;
			zipLabel.Location = new Point(5, 175);

			zip = new TextBox();
			zip.Text = settings.zip;
			zip.Height = 15;
			zip.Width = 200;
			zip.Parent = this;
			zip.Location = new Point(84, 175);

			Label phoneLabel = new Label();
			phoneLabel.Text = "Phone :";
			phoneLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
			phoneLabel.TextAlign = ContentAlignment.MiddleRight;
			phoneLabel.Width = 70;
			phoneLabel.Parent = this;
			phoneLabel.Location = new Point(5, 205);

			phone = new TextBox();
			phone.Text = settings.phone;
			phone.Height = 15;
			phone.Width = 200;
			phone.Parent = this;
			phone.Location = new Point(84, 205);

			Label faxLabel = new Label();
			faxLabel.Text = "Fax :";
			faxLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
			faxLabel.TextAlign = ContentAlignment.MiddleRight;
			faxLabel.Width = 70;
			faxLabel.Parent = this;
			faxLabel.Location = new Point(5, 235);

			fax = new TextBox();
			fax.Text = settings.fax;
			fax.Height = 15;
			fax.Width = 200;
			fax.Parent = this;
			fax.Location = new Point(84, 235);

			Label communitiesLabel = new Label();
            communitiesLabel.Text = "Communities :";
            communitiesLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            communitiesLabel.TextAlign = ContentAlignment.MiddleRight;
            communitiesLabel.Width = 90;
            communitiesLabel.Parent = this;
            communitiesLabel.Location = new Point(305, 84);

            communities = new ComboBox();
            // DropDownList stops the user from typing free text, so new entries can only come
            // through the Add button.
            communities.DropDownStyle = ComboBoxStyle.DropDownList;
			// Each entry is stored as the JToken itself. The list shows each token's ToString, and
			// saveSettings puts the same objects back into a new array.
			foreach (JToken s in settings.communities) {
				communities.Items.Add(s);
			}
			communities.Height = 15;
			communities.Width = 200;
			communities.Parent = this;
			communities.Location = new Point(405, 84);
            // Preselecting the first entry gives Remove a target. An empty list leaves
            // SelectedIndex at -1.
            if (communities.Items.Count > 0) communities.SelectedIndex = 0;

            Button btnAddCommunity = new Button();
            btnAddCommunity.Text = "Add";
            btnAddCommunity.Width = 80;
            btnAddCommunity.Parent = this;
            btnAddCommunity.Location = new Point(405, 115);
            btnAddCommunity.Click += addCommunity;

            Button btnRemoveCommunity = new Button();
            btnRemoveCommunity.Text = "Remove";
            btnRemoveCommunity.Width = 80;
            btnRemoveCommunity.Parent = this;
            btnRemoveCommunity.Location = new Point(525, 115);
            btnRemoveCommunity.Click += removeCommunity;

            Label portLabel = new Label();
            portLabel.Text = "Port :";
            portLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            portLabel.TextAlign = ContentAlignment.MiddleRight;
            portLabel.Width = 90;
            portLabel.Parent = this;
            portLabel.Location = new Point(305, 175);

            port = new TextBox();
            port.Text = settings.port.ToString();
            port.Height = 15;
            port.Width = 200;
            // Only the port box is hooked. The timeout value is never tested, only parsed on save.
            port.KeyDown += portCheck;
            port.Parent = this;
            port.Location = new Point(405, 175);

            // This one image box shows both outcomes. It starts with no image, so nothing appears
            // until the first check runs.
            pbGreenOrb = new PictureBox();
            pbGreenOrb.Size = new Size(16, 16);
            pbGreenOrb.Location = new Point(612, 178);
            pbGreenOrb.Parent = this;

            Label timeoutLabel = new Label();
            timeoutLabel.Text = "Timeout :";
            timeoutLabel.Font = new Font("Segoe UI", 8, FontStyle.Bold);
            timeoutLabel.TextAlign = ContentAlignment.MiddleRight;
            timeoutLabel.Width = 90;
            timeoutLabel.Parent = this;
            timeoutLabel.Location = new Point(305, 145);

            timeout = new TextBox();
            timeout.Text = settings.timeout.ToString();
            timeout.Height = 15;
            timeout.Width = 200;
            timeout.Parent = this;
            timeout.Location = new Point(405, 145);

		}

        void removeCommunity(Object sender, EventArgs e) {
            // Keeps a selection after removal. For example, removing index 2 of 3 items leaves 2
            // items, so index 2 is gone and the selection moves to 1. Removing index 0 of 3 keeps
            // index 0, which now holds the former second item. Removing the only item sets -1 and
            // clears the selection.
            if (communities.Items.Count < 1) return;
            int i = communities.SelectedIndex;
            if (i < 0) return;
            if (i < communities.Items.Count) {
                communities.Items.RemoveAt(i);
                if (i < communities.Items.Count) communities.SelectedIndex = i;
                else communities.SelectedIndex = i - 1;
            }
        }

        void portCheck(Object sender, KeyEventArgs e) {
            // Only Enter starts a check. Text that is not a number does nothing and leaves the
            // previous orb image in place.
            if (e.KeyCode == Keys.Return) {
                Int32 portnum;
                if (Int32.TryParse(port.Text, out portnum)) {
                    try {
                        LabLogger.logMessage("Testing UDP start", EventLogEntryType.Information);
                        // The server must be bound and its thread started before the client sends,
                        // so the greeting arrives at a listening socket.
                        udpSrv(portnum);
                        udpClient(portnum);
                        pbGreenOrb.Image = Labrador_DCA.Properties.Resources.greenorbM2;
                    }
                    catch (TimeoutException tox) {
                        LabLogger.logMessage("Port Check Timeout :: " + tox.Message);
                        pbGreenOrb.Image = Labrador_DCA.Properties.Resources.redORB4;
                    }
                    catch (SocketException sox) {
                        LabLogger.logMessage("Port Check Invalid Socket :: " + sox.Message);
                        pbGreenOrb.Image = Labrador_DCA.Properties.Resources.redORB4;
                    }
                }
            }
        }

		void udpClient(Int32 pPort) {
			byte[] data = new byte[1024];
			string stringData, input;

			// Targets loopback on the same port udpSrv just bound.
			IPEndPoint ipep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), pPort);
			Socket newsock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			newsock.ReceiveTimeout = 1000; // no answer in time: SocketException, the red orb
			try { // the socket is closed on every path, also when no answer comes

			string welcome = "Hello, are you there?";
			data = Encoding.ASCII.GetBytes(welcome);
			newsock.SendTo(data, data.Length, SocketFlags.None, ipep);
			// ReceiveFrom overwrites Remote with the real sender's address. Any:0 is only the
			// starting value the ref parameter needs.
			IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
			EndPoint Remote = sender;

			data = new byte[1024];
			// Blocks for up to 1000 ms. When the test works, the reply is the server's welcome
			// text.
			int recv = newsock.ReceiveFrom(data, ref Remote);

			Console.WriteLine("Message received from {0}:", Remote.ToString());
			Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));

			while (true) {
				input = "exit"; // no console to read from: the check ends at the first answer
				if (input == "exit") {
					break;
				}
				newsock.SendTo(Encoding.ASCII.GetBytes(input), Remote);
				data = new byte[1024];
				recv = newsock.ReceiveFrom(data, ref Remote);
				stringData = Encoding.ASCII.GetString(data, 0, recv);
				Console.WriteLine(stringData);
			}
			Console.WriteLine("Stopping client");
			} finally { newsock.Close(); }
            // Reached only when the client finishes without an exception. Otherwise the echo
            // thread still stops through its own one-second receive timeout.
            running = false;
		}

        void udpSrv(Int32 pPort) {
            // Set before the thread starts, so the echo loop's condition is already true when it
            // is first tested.
            running = true;
            int recv;
            byte[] data = new byte[1024];

            IPEndPoint ipep = new IPEndPoint(IPAddress.Loopback, pPort);
            Socket newsock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // Binding runs on the calling thread, so a port already in use throws straight back to
            // portCheck and udpClient is never called.
            newsock.Bind(ipep);
            // Every receive on the echo thread waits at most one second, and the resulting
            // SocketException is what ends the thread.
            newsock.ReceiveTimeout = 1000;
            Console.WriteLine("Waiting for a client...");

            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            EndPoint Remote = sender;
            new Thread(() => { try { // echoes on its own thread, so udpClient can run; ends when nothing comes in time

            recv = newsock.ReceiveFrom(data, ref Remote);

            Console.WriteLine("Message received from {0}:", Remote.ToString());
            Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));

            string welcome = "Welcome to my test server";
            data = Encoding.ASCII.GetBytes(welcome);
            // Replies to the address taken from the first datagram, which is the client's own
            // socket.
            newsock.SendTo(data, data.Length, SocketFlags.None, Remote);
            // Sends each further datagram back unchanged, using recv so that only the bytes
            // actually received are echoed.
            while (running) {
                data = new byte[1024];
                recv = newsock.ReceiveFrom(data, ref Remote);
                Console.WriteLine(Encoding.ASCII.GetString(data, 0, recv));
                newsock.SendTo(data, recv, SocketFlags.None, Remote);
            }
            } catch (SocketException) { } newsock.Close(); }) { IsBackground = true }.Start();
        }

        void addCommunity(Object sender, EventArgs e) {
            // The dialog receives this tab. The using block disposes the dialog once the modal
            // call returns.
            using (frmAddCommunity form = new frmAddCommunity(this)) {
                form.Font = new Font("Segoe UI", 9);
                form.ShowDialog(this);
            }
        }

		public void saveSettings(LabradorSettings settings) {
			settings.address = address.Text.Trim();
			settings.city = city.Text.Trim();
			settings.state = state.Text.Trim();
			settings.zip = zip.Text.Trim();
			settings.phone = phone.Text.Trim();
			settings.fax = fax.Text.Trim();
			// A fresh array replaces the old one, so removed entries drop out. The cast reaches
			// Add through JContainer, which JArray derives from.
			settings.communities = new JArray();
            foreach (var o in communities.Items) ((JContainer)settings.communities).Add(o);
			// For example, a port box holding "80a" fails TryParse, and settings.port keeps its
			// old value.
			int value; // a port or timeout that is not a number keeps the one saved before
			if (Int32.TryParse(port.Text, out value)) settings.port = value;
			if (Int32.TryParse(timeout.Text, out value)) settings.timeout = value;
		}

        private void InitializeComponent() {

        }
    }
}
