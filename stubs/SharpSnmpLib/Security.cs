// Stand-in for Lextm.SharpSnmpLib (no registry here serves it), written from its callers in this
// project and RFC 3414: the user-based security model with .NET's own crypto.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Lextm.SharpSnmpLib.Security
{
	public interface IAuthenticationProvider { }
	public interface IPrivacyProvider { }

	/// <summary>No authentication.</summary>
	public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
	{
		public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();
		private DefaultAuthenticationProvider() { }
	}

	/// <summary>HMAC-MD5-96 (RFC 3414 6).</summary>
	public class MD5AuthenticationProvider : IAuthenticationProvider
	{
		internal readonly byte[] Phrase;
		public MD5AuthenticationProvider(OctetString phrase) { Phrase = phrase.GetRaw(); }
	}

	/// <summary>HMAC-SHA-96 (RFC 3414 7).</summary>
	public class SHA1AuthenticationProvider : IAuthenticationProvider
	{
		internal readonly byte[] Phrase;
		public SHA1AuthenticationProvider(OctetString phrase) { Phrase = phrase.GetRaw(); }
	}

	/// <summary>No privacy.</summary>
	public class DefaultPrivacyProvider : IPrivacyProvider
	{
		internal readonly IAuthenticationProvider Auth;
		public DefaultPrivacyProvider(IAuthenticationProvider auth) { Auth = auth; }
	}

	/// <summary>CBC-DES (RFC 3414 8).</summary>
	public class DESPrivacyProvider : IPrivacyProvider
	{
		internal readonly byte[] Phrase;
		internal readonly IAuthenticationProvider Auth;
		public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) { Phrase = phrase.GetRaw(); Auth = auth; }
	}

	internal static class Usm
	{
		private static readonly ConcurrentDictionary<string, byte[]> keys = new ConcurrentDictionary<string, byte[]>();
		private static int salt = new Random().Next();

		/// <summary>The authentication provider behind a privacy provider; null for none.</summary>
		internal static IAuthenticationProvider Auth(IPrivacyProvider privacy)
		{
			IAuthenticationProvider a = privacy is DESPrivacyProvider ? ((DESPrivacyProvider)privacy).Auth : privacy is DefaultPrivacyProvider ? ((DefaultPrivacyProvider)privacy).Auth : null;
			return a is DefaultAuthenticationProvider ? null : a;
		}

		/// <summary>RFC 3414 A.2: Ku is the hash of the pass phrase repeated to 1 MB; the key localised
		/// to an engine is hash(Ku | engineID | Ku).</summary>
		internal static byte[] Key(IAuthenticationProvider auth, byte[] phrase, byte[] engineId)
		{
			bool md5 = auth is MD5AuthenticationProvider;
			if (!md5 && !(auth is SHA1AuthenticationProvider)) { throw new ArgumentException("privacy needs authentication"); }
			using (HashAlgorithm h = md5 ? (HashAlgorithm)MD5.Create() : SHA1.Create())
			{
				byte[] ku = keys.GetOrAdd((md5 ? "md5:" : "sha:") + Convert.ToBase64String(phrase), k =>
				{
					byte[] mb = new byte[1048576];
					for (int i = 0; i < mb.Length; i++) { mb[i] = phrase[i % phrase.Length]; }
					return h.ComputeHash(mb);
				});
				return h.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
			}
		}

		/// <summary>The first 12 bytes of the HMAC of the whole message (its auth parameters zeroed).</summary>
		internal static byte[] Sign(IAuthenticationProvider auth, byte[] engineId, byte[] message)
		{
			byte[] phrase = auth is MD5AuthenticationProvider ? ((MD5AuthenticationProvider)auth).Phrase : ((SHA1AuthenticationProvider)auth).Phrase;
			byte[] key = Key(auth, phrase, engineId);
			using (HMAC m = auth is MD5AuthenticationProvider ? (HMAC)new HMACMD5(key) : new HMACSHA1(key))
			{
				return m.ComputeHash(message).Take(12).ToArray();
			}
		}

		/// <summary>DES key: the first 8 bytes of the localised privacy key; IV: its next 8 bytes XOR the salt.</summary>
		private static ICryptoTransform Des(DESPrivacyProvider p, byte[] engineId, byte[] saltBytes, bool encrypt)
		{
			byte[] k = Key(p.Auth, p.Phrase, engineId);
			DES des = DES.Create();
			des.Mode = CipherMode.CBC;
			des.Padding = PaddingMode.None;
			byte[] iv = k.Skip(8).Take(8).Select((b, i) => (byte)(b ^ saltBytes[i])).ToArray();
			return encrypt ? des.CreateEncryptor(k.Take(8).ToArray(), iv) : des.CreateDecryptor(k.Take(8).ToArray(), iv);
		}

		/// <summary>The salt (privacy parameters) is engine boots then a local counter, both big-endian.</summary>
		internal static byte[] Encrypt(DESPrivacyProvider p, byte[] engineId, int boots, byte[] plain, out byte[] saltBytes)
		{
			saltBytes = BitConverter.GetBytes(boots).Reverse().Concat(BitConverter.GetBytes(Interlocked.Increment(ref salt)).Reverse()).ToArray();
			byte[] padded = new byte[(plain.Length + 7) / 8 * 8];
			Array.Copy(plain, padded, plain.Length);
			using (ICryptoTransform t = Des(p, engineId, saltBytes, true)) { return t.TransformFinalBlock(padded, 0, padded.Length); }
		}

		internal static byte[] Decrypt(DESPrivacyProvider p, byte[] engineId, byte[] saltBytes, byte[] cipher)
		{
			using (ICryptoTransform t = Des(p, engineId, saltBytes, false)) { return t.TransformFinalBlock(cipher, 0, cipher.Length); }
		}
	}
}
