using Core.Events;
using CryptoIO;
using CSPLibNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Core
{
	/// <summary>
	/// The signature keys: the key files in the platform's key folder (SdcardCertFolder), the
	/// signed-in certificate, and signing with it.
	/// </summary>
	public static class Crypto
	{
		/// <summary>The key files read by Init.</summary>
		public static List<KeyItem> SecretKeys = new List<KeyItem>();

		/// <summary>The signed-in certificate, set by KeyCheck.</summary>
		public static KeyItem Cert = null;

		private static readonly object _lock = new object();

		/// <summary>The number of key files (*.pfx, *.p12) in the key folder now.</summary>
		public static int KeysOnDisk
		{
			get { return KeyFiles().Count; }
		}

		private static List<string> KeyFiles()
		{
			string folder = Config.PlatformInfo?.SdcardCertFolder;
			if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
			{
				return new List<string>();
			}
			return Directory.GetFiles(folder)
				.Where(f => f.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".p12", StringComparison.OrdinalIgnoreCase))
				.OrderBy(f => f, StringComparer.Ordinal)
				.ToList();
		}

		/// <summary>
		/// Reads the list of key files into SecretKeys (again when reload is set, else only when
		/// none is read yet), forgets the signed-in certificate when logout is set, then calls back.
		/// </summary>
		public static void Init(EmptyDelegate callback, bool reload, bool logout)
		{
			lock (_lock)
			{
				if (reload || SecretKeys.Count == 0)
				{
					SecretKeys = KeyFiles().Select(f => new KeyItem(f)).ToList();
				}
				if (logout)
				{
					Cert = null;
				}
			}
			callback?.Invoke();
		}

		/// <summary>The keys that this password opens; their Certificates are read.</summary>
		public static List<KeyItem> FindAllMatchedKeys(string password)
		{
			List<KeyItem> matched = new List<KeyItem>();
			lock (_lock)
			{
				foreach (KeyItem key in SecretKeys)
				{
					if (key.Open(password) == KeyItem.CheckResult.noError)
					{
						matched.Add(key);
					}
				}
			}
			return matched;
		}

		/// <summary>
		/// Opens the key (a key file, or a certificate of one) with the password and signs in with
		/// its signing certificate. A certificate that cannot sign, has expired or is not valid yet
		/// is refused with allBlocked.
		/// </summary>
		public static KeyItem.CheckResult KeyCheck(KeyItem key, string password)
		{
			if (key == null || string.IsNullOrEmpty(key.FilePath))
			{
				return KeyItem.CheckResult.cantRead;
			}
			KeyItem file = new KeyItem(key.FilePath);
			KeyItem.CheckResult result = file.Open(password);
			if (result != KeyItem.CheckResult.noError)
			{
				return result;
			}
			KeyItem cert = key.Info == null
				? file.Certificates.FirstOrDefault(c => c.CanSign)
				: file.Certificates.FirstOrDefault(c => c.Id == key.Id && c.Info.Issuer == key.Info.Issuer);
			if (cert == null)
			{
				return KeyItem.CheckResult.cantRead;
			}
			DateTime now = DateTime.Now;
			if (!cert.CanSign || now < cert.DateTimeBeg || now > cert.DateTimeEnd)
			{
				return KeyItem.CheckResult.allBlocked;
			}
			Cert = cert;
			return KeyItem.CheckResult.noError;
		}

		/// <summary>SHA-256 of the text's UTF-8 bytes, as uppercase hex.</summary>
		public static string Hash(string text)
		{
			return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
		}

		/// <summary>The data signed with the signed-in key: CMS SignedData with the content attached.</summary>
		public static byte[] Sign(byte[] data)
		{
			KeyItem cert = Cert;
			if (cert == null)
			{
				throw new InvalidOperationException("No certificate is signed in.");
			}
			return UASignature.Sign(cert.Info, data);
		}

		/// <summary>The content of signed data; throws CryptographicException on a bad signature.</summary>
		public static byte[] Unwrap(byte[] signed)
		{
			return UASignature.Unwrap(signed, out UACertificateInfo _);
		}
	}
}
