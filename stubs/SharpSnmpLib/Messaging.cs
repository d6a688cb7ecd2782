// Stand-in for Lextm.SharpSnmpLib (no registry here serves it), written from its callers in this
// project and RFC 1157 / 3416 / 3412 / 3414: messages, PDUs and their exchange over UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
	public enum WalkMode { Default, WithinSubtree }

	/// <summary>No answer within the timeout.</summary>
	public class TimeoutException : Exception
	{
		/// <summary>
		/// Here the exception carries only a message; the real TimeoutException also exposes the
		/// timeout and the agent it was waiting on.
		/// </summary>
		public TimeoutException(string message) : base(message) { }
	}

	public interface ISnmpPdu { IList<Variable> Variables { get; } Integer32 ErrorStatus { get; } }
	public interface ISnmpMessage { ISnmpPdu Pdu(); }

	internal class SnmpPdu : ISnmpPdu
	{
		internal SnmpType Type;
		internal int RequestId, Status, Index;	// getbulk: Status = non-repeaters, Index = max-repetitions
		public IList<Variable> Variables { get; internal set; }
		public Integer32 ErrorStatus { get { return new Integer32(Status); } }

		internal byte[] Encode()
		{
			// Every binding is sent with a Null value, whatever the Variable holds; the real
			// library encodes each variable's own data, so a set built on this stub would carry no
			// values.
			byte[][] vbs = Variables.Select(v => Ber.Seq(0x30, Ber.Oid(v.Id), Ber.Tlv(0x05, new byte[0]))).ToArray();
			return Ber.Seq((int)Type, Ber.Int(RequestId), Ber.Int(Status), Ber.Int(Index), Ber.Seq(0x30, vbs));
		}

		internal static SnmpPdu Decode(int tag, byte[] content)
		{
			var f = Ber.Items(content);
			return new SnmpPdu
			{
				Type = (SnmpType)tag, RequestId = (int)Ber.ToLong(f[0].Value), Status = (int)Ber.ToLong(f[1].Value), Index = (int)Ber.ToLong(f[2].Value),
				Variables = Ber.Items(f[3].Value).Select(vb => Ber.Items(vb.Value))
					.Select(vb => new Variable(Ber.ToOid(vb[0].Value), Ber.Data(vb[1].Key, vb[1].Value))).ToList()
			};
		}
	}

	/// <summary>A whole message of any version (RFC 1157, 1901, 3412), as sent or received.</summary>
	internal class Envelope : ISnmpMessage
	{
		internal VersionCode Version;
		internal byte[] Name = new byte[0];	// community (v1, v2c) or user name (v3)
		internal int MessageId, MaxSize = 65507, Boots, Time;
		internal byte[] EngineId = new byte[0];
		internal IPrivacyProvider Privacy;
		internal SnmpPdu P;
		public ISnmpPdu Pdu() { return P; }

		internal byte[] Encode()
		{
			if (Version != VersionCode.V3) { return Ber.Seq(0x30, Ber.Int((int)Version), Ber.Str(Name), P.Encode()); }
			IAuthenticationProvider auth = Usm.Auth(Privacy);
			DESPrivacyProvider des = Privacy as DESPrivacyProvider;
			byte flags = (byte)(4 | (auth != null ? 1 : 0) | (des != null ? 2 : 0));
			byte[] scoped = Ber.Seq(0x30, Ber.Str(EngineId), Ber.Str(new byte[0]), P.Encode());
			byte[] salt = new byte[0];
			if (des != null) { scoped = Ber.Str(Usm.Encrypt(des, EngineId, Boots, scoped, out salt)); }
			Func<byte[], byte[]> build = authParams => Ber.Seq(0x30, Ber.Int(3),
				Ber.Seq(0x30, Ber.Int(MessageId), Ber.Int(MaxSize), Ber.Str(new[] { flags }), Ber.Int(3)),
				Ber.Str(Ber.Seq(0x30, Ber.Str(EngineId), Ber.Int(Boots), Ber.Int(Time), Ber.Str(Name), Ber.Str(authParams), Ber.Str(salt))),
				scoped);
			if (auth == null) { return build(new byte[0]); }
			return build(Usm.Sign(auth, EngineId, build(new byte[12])));
		}

		internal static Envelope Decode(byte[] buf, IPrivacyProvider privacy)
		{
			int pos = 0, tag;
			var f = Ber.Items(Ber.Read(buf, ref pos, out tag));
			Envelope e = new Envelope { Version = (VersionCode)Ber.ToLong(f[0].Value), Privacy = privacy };
			if (e.Version != VersionCode.V3)
			{
				e.Name = f[1].Value;
				e.P = SnmpPdu.Decode(f[2].Key, f[2].Value);
				return e;
			}
			e.MessageId = (int)Ber.ToLong(Ber.Items(f[1].Value)[0].Value);
			var usm = Ber.Items(Ber.Items(f[2].Value)[0].Value);
			e.EngineId = usm[0].Value;
			e.Boots = (int)Ber.ToLong(usm[1].Value);
			e.Time = (int)Ber.ToLong(usm[2].Value);
			e.Name = usm[3].Value;
			byte[] scoped = f[3].Value;
			if (f[3].Key == 0x04)
			{
				scoped = Usm.Decrypt((DESPrivacyProvider)privacy, e.EngineId, usm[5].Value, scoped);
				pos = 0;
				scoped = Ber.Read(scoped, ref pos, out tag);
			}
			var pdu = Ber.Items(scoped)[2];
			e.P = SnmpPdu.Decode(pdu.Key, pdu.Value);
			return e;
		}

		/// <summary>Sends the message and waits for the answer with the same message id (v3) or request id.</summary>
		internal Envelope Exchange(int timeout, IPEndPoint receiver)
		{
			byte[] bytes = Encode();
			using (Socket s = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
			{
				s.SendTo(bytes, receiver);
				DateTime end = DateTime.Now.AddMilliseconds(timeout);
				byte[] buf = new byte[65536];
				while (true)
				{
					int left = (int)(end - DateTime.Now).TotalMilliseconds;
					if (left <= 0 || !s.Poll(left * 1000, SelectMode.SelectRead))
					{
						throw new TimeoutException("Request timed out after " + timeout + "-ms.");
					}
					EndPoint from = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
					int n = s.ReceiveFrom(buf, ref from);
					Envelope r;
					try { r = Decode(buf.Take(n).ToArray(), Privacy); }
					catch (Exception) { continue; }	// not a message for us (or not readable with our keys)
					if (Version == VersionCode.V3 ? r.MessageId == MessageId : r.P.RequestId == P.RequestId) { return r; }
				}
			}
		}

		internal static Envelope Request(VersionCode version, int messageId, int requestId, OctetString name, SnmpType type, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
		{
			Envelope e = new Envelope { Version = version, MessageId = messageId, Name = name.GetRaw(), Privacy = privacy, MaxSize = maxMessageSize,
				P = new SnmpPdu { Type = type, RequestId = requestId, Variables = variables } };
			Envelope h = report == null ? null : ((IEnvelope)report).E;
			if (h != null) { e.EngineId = h.EngineId; e.Boots = h.Boots; e.Time = h.Time; }
			return e;
		}

		/// <summary>What the caller gets back: a report or a response.</summary>
		internal ISnmpMessage Wrap()
		{
			return P.Type == SnmpType.ReportPdu ? (ISnmpMessage)new ReportMessage(this) : new ResponseMessage(this);
		}
	}

	internal interface IEnvelope { Envelope E { get; } }

	/// <summary>
	/// This class is internal here, whereas the real ResponseMessage is public, so callers only
	/// ever see a response as an ISnmpMessage.
	/// </summary>
	internal class ResponseMessage : ISnmpMessage, IEnvelope
	{
		private readonly Envelope e;
		internal ResponseMessage(Envelope e) { this.e = e; }
		Envelope IEnvelope.E { get { return e; } }
		public ISnmpPdu Pdu() { return e.P; }
	}

	public class ReportMessage : ISnmpMessage, IEnvelope
	{
		private readonly Envelope e;
		internal ReportMessage(Envelope e) { this.e = e; }
		Envelope IEnvelope.E { get { return e; } }
		public ISnmpPdu Pdu() { return e.P; }
	}

	/// <summary>RFC 3414 4: an unauthenticated request with an empty engine id; the agent's report names its engine id, boots and time.</summary>
	public class Discovery
	{
		private readonly SnmpType type;
		internal Discovery(SnmpType type) { this.type = type; }
		public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
		{
			Envelope q = Envelope.Request(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(""), type, new List<Variable>(), null, Messenger.MaxMessageSize, null);
			return new ReportMessage(q.Exchange(timeout, receiver));
		}
	}

	public class GetRequestMessage : ISnmpMessage
	{
		private readonly Envelope e;
		public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
		{
			e = Envelope.Request(version, messageId, requestId, userName, SnmpType.GetRequestPdu, variables, privacy, maxMessageSize, report);
		}
		public ISnmpPdu Pdu() { return e.P; }
		public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) { return e.Exchange(timeout, receiver).Wrap(); }
	}

	public class GetNextRequestMessage : ISnmpMessage
	{
		private readonly Envelope e;
		public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
		{
			e = Envelope.Request(version, 0, requestId, community, SnmpType.GetNextRequestPdu, variables, null, Messenger.MaxMessageSize, null);
		}
		public GetNextRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
		{
			e = Envelope.Request(version, messageId, requestId, userName, SnmpType.GetNextRequestPdu, variables, privacy, maxMessageSize, report);
		}
		public ISnmpPdu Pdu() { return e.P; }
		public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) { return e.Exchange(timeout, receiver).Wrap(); }
	}

	public static class Messenger
	{
		private static int lastId = new Random().Next(1, 1 << 24);
		public static int NextMessageId { get { return Interlocked.Increment(ref lastId); } }
		public static int NextRequestId { get { return Interlocked.Increment(ref lastId); } }
		public static int MaxMessageSize { get { return 65507; } }

		/// <summary>v1 / v2c get; an error status in the answer is thrown.</summary>
		public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
		{
			Envelope r = Envelope.Request(version, 0, NextRequestId, community, SnmpType.GetRequestPdu, variables, null, MaxMessageSize, null).Exchange(timeout, endpoint);
			// An error status throws InvalidOperationException here; the real Messenger.Get throws
			// the library's ErrorException, so a catch written for that type will not see this
			// one.
			if (r.P.Status != 0) { throw new InvalidOperationException("error in response: " + (ErrorCode)r.P.Status); }
			return r.P.Variables;
		}

		/// <summary>getnext from the table's id while the answers stay inside it; gives the number of rows added.</summary>
		public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
		{
			int n = 0;
			ObjectIdentifier cur = table;
			while (true)
			{
				Envelope r = Envelope.Request(version, 0, NextRequestId, community, SnmpType.GetNextRequestPdu, new List<Variable> { new Variable(cur) }, null, MaxMessageSize, null).Exchange(timeout, endpoint);
				if (r.P.Status != 0 || !Inside(r.P.Variables[0], table)) { return n; }
				list.Add(r.P.Variables[0]);
				cur = r.P.Variables[0].Id;
				n++;
			}
		}

		/// <summary>getbulk (non-repeaters 0, maxRepetitions) while the answers stay inside the table; v3 takes the
		/// user name as community and the engine from the report, then from each response.</summary>
		public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
		{
			int n = 0;
			ObjectIdentifier cur = table;
			while (true)
			{
				Envelope q = Envelope.Request(version, NextMessageId, NextRequestId, community, SnmpType.GetBulkRequestPdu, new List<Variable> { new Variable(cur) }, privacy, MaxMessageSize, report);
				q.P.Index = maxRepetitions;
				Envelope r = q.Exchange(timeout, endpoint);
				if (r.P.Status != 0 || r.P.Variables.Count == 0) { return n; }
				foreach (Variable v in r.P.Variables)
				{
					if (!Inside(v, table)) { return n; }
					list.Add(v);
					cur = v.Id;
					n++;
				}
				report = r.Wrap();
			}
		}

		private static bool Inside(Variable v, ObjectIdentifier table)
		{
			Other o = v.Data as Other;
			return v.Id.StartsWith(table) && !(o != null && o.Tag >= 0x80);
		}

		public static Discovery GetNextDiscovery(SnmpType type) { return new Discovery(type); }
	}
}
