// teldefen's own rules: settings file, device records, encryption, IP stepping and ranges.
using System;
using System.Linq;
using System.Security.Cryptography;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
	/// <summary>
	/// Exercises teldefen types directly; only the settings and record tests go through TestEnv and
	/// touch files.
	/// </summary>
	public class TeldefenTests
	{
		[Fact]
		public void SettingsSaveLoadPasswordAndServerNormalisation()
		{
			TestEnv.Settings();
			LabradorSettings s = LabradorSettings.load();
			// The saved password is not the plain text, yet getPassword gives it back.
			Assert.NotEqual(TestEnv.Password, s.password);
			Assert.Equal(TestEnv.Password, s.getPassword());
			Assert.Equal("https://" + TestEnv.Server + "/", s.server);
			Assert.Equal(TestEnv.Port, s.port);
			Assert.Equal("127.0.0.5", (string)s.IPRanges[0]["end"]);
			s.password = "left-plain";
			// A password assigned directly, never encrypted, still comes back unchanged from
			// getPassword.
			Assert.Equal("left-plain", s.getPassword());
			// The server setter normalises its input: blank gives a default host, a plain name
			// gets its own host, http becomes https, and a trailing slash is added.
			string[][] cases = {
				new[] { " ", "https://dcaserver.example/" }, new[] { "CyVotix", "https://partnerportal.example/" },
				new[] { "Acme_1", "https://acme_1.dcaserver.example/" }, new[] { "http://localhost:8443", "https://localhost:8443/" },
				new[] { "https://localhost/x/", "https://localhost/x/" } };
			foreach (string[] c in cases)
			{
				s.server = c[0];
				Assert.Equal(c[1], s.server);
			}
			// Spaces and leading and trailing slashes are trimmed from uri.
			s.uri = " /labrador/x.php/ ";
			Assert.Equal("labrador/x.php", s.uri);
		}

		[Fact]
		public void PrinterRecordSaveLoadExistsDeleteAndReplaceByLabel()
		{
			TestEnv.Settings();
			LabradorPrinter p = TestEnv.Printer();
			p.macAddress = "02:00:00:00:00:0A";
			p.addMeter("total", 10);
			p.addMeter("total", 12);
			p.addMeter("color", -5);
			p.addSupplies("Black", "3", "3", "100", "50");
			p.addSupplies("Black", "3", "3", "100", "40");
			p.updateSupplyLevel("Black", "30");
			p.updateSupplyLevel("Cyan", "1");
			p.setAuthKey("auth-phrase");
			Assert.False(p.exists());
			p.save();
			Assert.True(p.exists());
			string file = LabradorPrinter.printerDir + "/02000000000A.json";
			LabradorPrinter l = LabradorPrinter.load(file);
			Assert.Equal(TestEnv.Port, l.port);
			// Adding a meter with an existing name replaces it, so two meters remain, total is 12,
			// and the negative color reading is stored as 0.
			Assert.Equal(2, l.meters.Count);
			Assert.Equal(12, l.getMeterValue("total"));
			Assert.Equal(0, l.getMeterValue("color"));
			// A second supply with the same label replaces the first, and updating the unknown
			// label "Cyan" adds nothing.
			Assert.Single(l.supplies);
			Assert.Equal("30", (string)l.supplies[0]["level"]);
			Assert.Equal("auth-phrase", l.getAuthKey());
			Assert.Equal("", l.getPrivKey());
			l.delete();
			Assert.False(p.exists());
			// Loading a file that no longer exists gives null rather than throwing.
			Assert.Null(LabradorPrinter.load(file));
		}

		[Fact]
		public void EncryptionRoundTripAndWrongPassPhrase()
		{
			string c = Encryption.Encrypt("s3cret pass", "phrase-one");
			Assert.Equal("s3cret pass", Encryption.Decrypt(c, "phrase-one"));
			string wrong = null;
			// A wrong pass phrase may throw CryptographicException or give other text; either way
			// the secret must not come back.
			try { wrong = Encryption.Decrypt(c, "phrase-two"); } catch (CryptographicException) { }
			Assert.NotEqual("s3cret pass", wrong);
		}

		[Fact]
		public void IpIncrementCompareOctetsAndRanges()
		{
			// Incrementing carries into the next octet, as far as the first octet.
			Assert.Equal("127.0.1.0", new labIP("127.0.0.255").increment().ToString());
			Assert.Equal("128.0.0.0", new labIP("127.255.255.255").increment().ToString());
			Assert.True(new labIP("127.0.0.9").CompareTo(new labIP("127.0.0.10")) < 0);
			Assert.True(new labIP("127.0.1.0").CompareTo(System.Net.IPAddress.Parse("127.0.0.200")) > 0);
			// Comparing with DBNull gives 1, while a string argument throws.
			Assert.Equal(1, new labIP("127.0.0.1").CompareTo(DBNull.Value));
			Assert.Throws<ArgumentException>(() => new labIP("127.0.0.1").CompareTo("127.0.0.1"));
			Assert.Single(new[] { new labIP("127.0.0.1"), new labIP("127.0.0.1") }.Distinct()); // equal, so the same hash code
			labIP ip = new labIP("127.20.30.40");
			Assert.True(ip.containsOctetBeforeIndex(2, 20));
			Assert.False(ip.containsOctetBeforeIndex(2, 30));
			Assert.True(ip.containsOctetBeforeIndex(9, 40));
			Assert.False(ip.containsOctetBeforeIndex(-1, 127));
			// Ranges include both ends and cross octet boundaries.
			Assert.Equal(new[] { "127.0.0.254", "127.0.0.255", "127.0.1.0", "127.0.1.1" },
				new IPRange("127.0.0.254", "127.0.1.1").ToArray().Select(i => i.ToString()));
			IPRange r = new IPRange("127.0.0.10", "127.0.0.20");
			// Ranges that share just one endpoint still intersect.
			Assert.True(r.intersects(new IPRange("127.0.0.20", "127.0.0.30")));
			Assert.True(r.intersects(new IPRange("127.0.0.1", "127.0.0.10")));
			Assert.False(r.intersects(new IPRange("127.0.0.21", "127.0.0.30")));
			Assert.False(r.intersects(new IPRange("127.0.0.1", "127.0.0.9")));
		}
	}
}
