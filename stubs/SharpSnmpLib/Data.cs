// Stand-in for Lextm.SharpSnmpLib (no registry here serves it), written from its callers in this
// project and RFC 1157 / 3416 / 3414: the SNMP data types and their BER encoding.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;

namespace Lextm.SharpSnmpLib
{
	public interface ISnmpData { }
	public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }
	public enum SnmpType { GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, SetRequestPdu = 0xA3, GetBulkRequestPdu = 0xA5, ReportPdu = 0xA8 }
	/// <summary>
	/// The real library's ErrorCode also names the SNMPv2 error codes that follow GenError; here a
	/// status above 5 casts to an unnamed value.
	/// </summary>
	public enum ErrorCode { NoError = 0, TooBig, NoSuchName, BadValue, ReadOnly, GenError }

	public class OctetString : ISnmpData
	{
		private readonly byte[] raw;
		public OctetString(string text) { raw = Encoding.UTF8.GetBytes(text ?? ""); }
		internal OctetString(byte[] raw) { this.raw = raw; }
		public byte[] GetRaw() { return raw; }
		public PhysicalAddress ToPhysicalAddress() { return new PhysicalAddress(raw); }
		public override string ToString() { return Encoding.UTF8.GetString(raw); }
	}

	/// <summary>Takes "1.3.6..." or ".1.3.6..."; ToString gives the leading dot.</summary>
	public class ObjectIdentifier : ISnmpData
	{
		internal readonly uint[] Parts;
		public ObjectIdentifier(string id) { Parts = id.Trim().Trim('.').Split('.').Select(uint.Parse).ToArray(); }
		internal ObjectIdentifier(uint[] parts) { Parts = parts; }
		internal bool StartsWith(ObjectIdentifier root) { return Parts.Length > root.Parts.Length && root.Parts.SequenceEqual(Parts.Take(root.Parts.Length)); }
		public override string ToString() { return "." + string.Join(".", Parts); }
	}

	public class Integer32 : ISnmpData
	{
		private readonly int value;
		/// <summary>
		/// This constructor is internal here, whereas the real Integer32(int) constructor is
		/// public, so code outside this assembly cannot build one.
		/// </summary>
		internal Integer32(int value) { this.value = value; }
		public int ToInt32() { return value; }
		public ErrorCode ToErrorCode() { return (ErrorCode)value; }
		public override string ToString() { return value.ToString(); }
	}

	/// <summary>The other types an agent returns: unsigned numbers, IpAddress, Null and the v2 exceptions.</summary>
	internal class Other : ISnmpData
	{
		/// <summary>
		/// Counter32, Gauge32, TimeTicks, IP, Null and the v2 exception values are each a public
		/// class in the real library; here they all come back as this one internal type that keeps
		/// only the tag and a text form.
		/// </summary>
		private readonly string text;
		internal readonly int Tag;
		internal Other(int tag, string text) { Tag = tag; this.text = text; }
		public override string ToString() { return text; }
	}

	public class Variable
	{
		public Variable(ObjectIdentifier id) { Id = id; }
		/// <summary>
		/// This constructor is internal here, whereas the real Variable(ObjectIdentifier,
		/// ISnmpData) constructor is public, so callers can only make variables that hold an id.
		/// </summary>
		internal Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
		public ObjectIdentifier Id { get; private set; }
		public ISnmpData Data { get; private set; }
	}

	/// <summary>BER (X.690) as SNMP uses it: definite lengths, one-byte tags.</summary>
	internal static class Ber
	{
		internal static byte[] Tlv(int tag, byte[] content)
		{
			MemoryStream m = new MemoryStream();
			m.WriteByte((byte)tag);
			int n = content.Length;
			if (n < 0x80) { m.WriteByte((byte)n); }
			else
			{
				byte[] len = BitConverter.GetBytes(n).Reverse().SkipWhile(b => b == 0).ToArray();
				m.WriteByte((byte)(0x80 | len.Length));
				m.Write(len, 0, len.Length);
			}
			m.Write(content, 0, n);
			return m.ToArray();
		}

		internal static byte[] Seq(int tag, params byte[][] items) { return Tlv(tag, items.SelectMany(i => i).ToArray()); }

		internal static byte[] Int(long v)
		{
			List<byte> b = new List<byte>();
			do { b.Insert(0, (byte)v); v >>= 8; } while (!(v == 0 && b[0] < 0x80 || v == -1 && b[0] >= 0x80));
			return Tlv(0x02, b.ToArray());
		}

		internal static byte[] Str(byte[] s) { return Tlv(0x04, s); }

		internal static byte[] Oid(ObjectIdentifier id)
		{
			uint[] p = id.Parts;
			List<byte> b = new List<byte> { (byte)(p[0] * 40 + (p.Length > 1 ? p[1] : 0)) };
			foreach (uint x in p.Skip(2))
			{
				List<byte> sub = new List<byte> { (byte)(x & 0x7F) };
				for (uint y = x >> 7; y > 0; y >>= 7) { sub.Insert(0, (byte)(0x80 | (y & 0x7F))); }
				b.AddRange(sub);
			}
			return Tlv(0x06, b.ToArray());
		}

		/// <summary>Reads one TLV at pos: its tag and content; pos moves past it.</summary>
		internal static byte[] Read(byte[] buf, ref int pos, out int tag)
		{
			tag = buf[pos++];
			int n = buf[pos++];
			if (n >= 0x80)
			{
				int k = n & 0x7F;
				n = 0;
				while (k-- > 0) { n = (n << 8) | buf[pos++]; }
			}
			if (n < 0 || pos + n > buf.Length) { throw new InvalidDataException("BER length past the end"); }
			byte[] c = new byte[n];
			Array.Copy(buf, pos, c, 0, n);
			pos += n;
			return c;
		}

		/// <summary>The TLVs inside a constructed content.</summary>
		internal static List<KeyValuePair<int, byte[]>> Items(byte[] content)
		{
			List<KeyValuePair<int, byte[]>> l = new List<KeyValuePair<int, byte[]>>();
			int pos = 0, tag;
			while (pos < content.Length)
			{
				byte[] c = Read(content, ref pos, out tag);
				l.Add(new KeyValuePair<int, byte[]>(tag, c));
			}
			return l;
		}

		internal static long ToLong(byte[] c, bool signed = true)
		{
			long v = signed && c.Length > 0 && c[0] >= 0x80 ? -1 : 0;
			foreach (byte b in c) { v = (v << 8) | b; }
			return v;
		}

		internal static ObjectIdentifier ToOid(byte[] c)
		{
			List<uint> p = new List<uint>();
			uint x = 0;
			for (int i = 0; i < c.Length; i++)
			{
				x = (x << 7) | (uint)(c[i] & 0x7F);
				if ((c[i] & 0x80) != 0) { continue; }
				if (p.Count == 0) { p.Add(Math.Min(x / 40, 2)); p.Add(x - p[0] * 40); }
				else { p.Add(x); }
				x = 0;
			}
			return new ObjectIdentifier(p.ToArray());
		}

		internal static ISnmpData Data(int tag, byte[] c)
		{
			switch (tag)
			{
				case 0x02: return new Integer32((int)ToLong(c));
				case 0x04: return new OctetString(c);
				case 0x06: return ToOid(c);
				case 0x40: return new Other(tag, string.Join(".", c));
				case 0x41: case 0x42: case 0x43: case 0x46: return new Other(tag, ((ulong)ToLong(c, false)).ToString());
				case 0x80: return new Other(tag, "NoSuchObject");
				case 0x81: return new Other(tag, "NoSuchInstance");
				case 0x82: return new Other(tag, "EndOfMibView");
				case 0x05: return new Other(tag, "Null");
				default: return new Other(tag, BitConverter.ToString(c).Replace("-", " "));
			}
		}
	}
}
