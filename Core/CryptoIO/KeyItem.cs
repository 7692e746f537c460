using CSPLibNET;
using System;
using System.Collections.Generic;
using System.IO;

namespace CryptoIO
{
	/// <summary>
	/// A key file in the key folder, or one of its certificates. A key file's Certificates are
	/// read when its password opens it; a certificate's fields come from the certificate.
	/// </summary>
	public class KeyItem
	{
		public enum CheckResult
		{
			noError,
			/// <summary>The password does not open the key.</summary>
			wrongKeyPass,
			/// <summary>The key file cannot be read.</summary>
			cantRead,
			/// <summary>No certificate of the key may sign now: none signs, or it expired or is not valid yet.</summary>
			allBlocked
		}

		/// <summary>The key file.</summary>
		public string FilePath { get; }

		/// <summary>The key file's certificates that have their private key; empty until opened.</summary>
		public List<KeyItem> Certificates { get; } = new List<KeyItem>();

		/// <summary>The certificate; null for a key file.</summary>
		public UACertificateInfo Info { get; }

		public KeyItem(string filePath)
		{
			FilePath = filePath;
		}

		public KeyItem(string filePath, UACertificateInfo info)
		{
			FilePath = filePath;
			Info = info;
		}

		public string Name => Info?.SubjectName ?? Path.GetFileName(FilePath);

		/// <summary>The holder's personal tax number.</summary>
		public string DRFO => Info?.TIN;

		/// <summary>The company code, null for a private person's certificate.</summary>
		public string EDRPOU => Info?.EDRPOU;

		public string SubjectKeyId => Info?.SubjectKeyId;

		/// <summary>The certificate's serial number.</summary>
		public string Id => Info?.Serial;

		public DateTime DateTimeBeg => Info?.NotBefore ?? DateTime.MinValue;

		public DateTime DateTimeEnd => Info?.NotAfter ?? DateTime.MinValue;

		public bool CanSign => Info != null && Info.CanSign;

		public bool CanCrypt => Info != null && Info.CanEncrypt;

		/// <summary>0: a legal person's signature (a company code is named), 6: a private person's.</summary>
		public int CertType => string.IsNullOrEmpty(EDRPOU) ? 6 : 0;

		/// <summary>Opens the key file with the password and reads its certificates into Certificates.</summary>
		internal CheckResult Open(string password)
		{
			try
			{
				UAKeyContainer container = UAKeyContainer.Open(FilePath, password);
				Certificates.Clear();
				foreach (UACertificateInfo info in container.Certificates)
				{
					Certificates.Add(new KeyItem(FilePath, info));
				}
				return CheckResult.noError;
			}
			catch (UAKeyException ex)
			{
				return ex.Error == UAKeyError.WrongPassword ? CheckResult.wrongKeyPass : CheckResult.cantRead;
			}
		}
	}
}
