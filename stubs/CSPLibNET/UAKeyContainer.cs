// Stand-in for CSPLibNET's key container (a qualified-signature key file opened with its
// password): here a password-protected PKCS#12 file holding the private keys and their
// certificates, read with .NET's own PKCS#12 support.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace CSPLibNET
{
	public enum UAKeyError
	{
		/// <summary>The file cannot be read as a key file.</summary>
		CantRead,
		/// <summary>The password does not open the key file.</summary>
		WrongPassword
	}

	public class UAKeyException : Exception
	{
		public UAKeyError Error { get; }

		public UAKeyException(UAKeyError error, string message, Exception inner = null) : base(message, inner)
		{
			Error = error;
		}
	}

	public class UAKeyContainer
	{
		/// <summary>The certificates that have their private key in the file.</summary>
		public List<UACertificateInfo> Certificates { get; } = new List<UACertificateInfo>();

		/// <summary>Opens the key file with the password; throws UAKeyException when it cannot.</summary>
		public static UAKeyContainer Open(string path, string password)
		{
			byte[] raw;
			Pkcs12Info info;
			try
			{
				raw = File.ReadAllBytes(path);
				info = Pkcs12Info.Decode(raw, out int _, skipCopy: true);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
			{
				throw new UAKeyException(UAKeyError.CantRead, "The key file cannot be read: " + path, ex);
			}
			if (info.IntegrityMode == Pkcs12IntegrityMode.Password && !info.VerifyMac(password))
			{
				throw new UAKeyException(UAKeyError.WrongPassword, "Wrong password for the key file: " + path);
			}
			X509Certificate2Collection collection;
			try
			{
				collection = X509CertificateLoader.LoadPkcs12Collection(raw, password, X509KeyStorageFlags.EphemeralKeySet);
			}
			catch (CryptographicException ex)
			{
				throw new UAKeyException(UAKeyError.CantRead, "The key file cannot be read: " + path, ex);
			}
			UAKeyContainer container = new UAKeyContainer();
			foreach (X509Certificate2 certificate in collection)
			{
				if (certificate.HasPrivateKey)
				{
					container.Certificates.Add(new UACertificateInfo(certificate));
				}
			}
			return container;
		}
	}
}
