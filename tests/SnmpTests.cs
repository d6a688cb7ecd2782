// labrador_snmp (SNMP v1, v2c, v3) against the printer stand-in: snmpd on 127.0.0.2:16100 (stubs/printer).
using System.Linq;
using Newtonsoft.Json.Linq;
using teldefen;
using Xunit;

namespace Labrador.Tests
{
	public class SnmpTests
	{
		private const string Supplies = "1.3.6.1.2.1.43.11.1.1";

		/// <summary>What DeviceScanner reads: name, id, error state bytes, supply columns (over more
		/// rows than one getbulk gives), the getNext into the Printer-MIB, and the MAC.</summary>
		private static void ReadsPrinter(LabradorPrinter p, LabradorSettings s)
		{
			Assert.Equal("PRN-STANDIN-1", labrador_snmp.getOID(p, "1.3.6.1.2.1.1.5.0"));
			Assert.Equal(".1.3.6.1.4.1.2435.2.3.9.1", labrador_snmp.getOID(p, "1.3.6.1.2.1.1.2.0"));
			Assert.Equal("3", labrador_snmp.getOID(p, "1.3.6.1.2.1.25.3.5.1.1.1"));
			Assert.Equal(new byte[] { 0x20, 0x00 }, labrador_snmp.getOIDRaw(p, "1.3.6.1.2.1.25.3.5.1.2.1"));
			Assert.Equal(new[] { "Black Toner Cartridge", "Drum Unit", "Waste Toner Box" }, labrador_snmp.walk(p, Supplies + ".6.1"));
			string[] all = labrador_snmp.walk(p, Supplies);
			Assert.Equal(15, all.Length);
			Assert.Equal(new[] { "3", "3", "4", "3", "9", "4" }, all.Take(6));
			Assert.Equal(new[] { "300", "9000", "20000" }, all.Skip(12));
			Assert.Equal(new[] { ".1.3.6.1.2.1.43.10.2.1.4.1.1", "12345" }, labrador_snmp.getNext(p, ".1.3.6.1.2.1.43"));
			s.communities = new JArray("private", "public");
			p.getMacAddress(s);
			Assert.Equal("02:00:4C:42:00:01", p.macAddress);
		}

		[Fact]
		public void V1AndV2ReadThePrinterAndTryCommunitiesInTurn()
		{
			LabradorSettings s = TestEnv.Settings();
			for (int version = 1; version <= 2; version++)
			{
				LabradorPrinter p = TestEnv.Printer(TestEnv.Printer1, version);
				ReadsPrinter(p, s);
				Assert.Equal("public", p.community);
			}
		}

		/// <summary>v3 users of the printer: MD5 + DES (authPriv), SHA alone (authNoPriv), and none
		/// (authProtocol "None", noAuthNoPriv); keys are stored encrypted as the forms store them.</summary>
		[Fact]
		public void V3ReadsThePrinterWithMd5DesShaAndNoAuthentication()
		{
			LabradorSettings s = TestEnv.Settings();
			LabradorPrinter p = TestEnv.Printer(TestEnv.Printer1, 3);
			p.snmpUser = "labrador";
			p.authProtocol = "MD5";
			p.setAuthKey("labauth-pass");
			p.privProtocol = "DES";
			p.setPrivKey("labpriv-pass");
			ReadsPrinter(p, s);
			Assert.Empty(SNMPv3.getOIDRaw(p, "1.3.6.1.2.1.1.99.0")); // no such object: empty, as with v1 and v2
			p.snmpUser = "labsha";
			p.authProtocol = "SHA";
			p.setAuthKey("labsha-pass");
			p.privProtocol = "None";
			Assert.Equal("PRN-STANDIN-1", labrador_snmp.getOID(p, "1.3.6.1.2.1.1.5.0"));
			Assert.Equal(new[] { "300", "9000", "20000" }, labrador_snmp.walk(p, Supplies + ".9.1"));
			p.snmpUser = "labnone";
			p.authProtocol = "None";
			Assert.Equal("Lab room 1", labrador_snmp.getOID(p, "1.3.6.1.2.1.1.6.0"));
			Assert.Equal(new[] { ".1.3.6.1.2.1.43.10.2.1.4.1.1", "12345" }, labrador_snmp.getNext(p, "1.3.6.1.2.1.43"));
		}

		[Fact]
		public void WrongCommunityGivesNullAndEmptyResults()
		{
			TestEnv.Settings();
			for (int version = 1; version <= 2; version++)
			{
				LabradorPrinter p = TestEnv.Printer(TestEnv.Printer1, version);
				p.community = "private";
				p.timeout = 300;
				Assert.Equal("Null", labrador_snmp.getOID(p, "1.3.6.1.2.1.1.5.0"));
				Assert.Empty(labrador_snmp.getOIDRaw(p, "1.3.6.1.2.1.25.3.5.1.2.1"));
				Assert.Empty(labrador_snmp.walk(p, Supplies));
				Assert.Empty(labrador_snmp.walkRaw(p, "1.3.6.1.2.1.2.2.1.6"));
				Assert.Empty(labrador_snmp.getNext(p, "1.3.6.1.2.1.43"));
			}
		}
	}
}
