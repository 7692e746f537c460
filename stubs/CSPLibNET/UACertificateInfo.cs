// Stand-in for CSPLibNET's UACertificateInfo (the qualified-signature library's view of a
// certificate), written on .NET's X509Certificate2: the holder's name, personal tax number
// (subject serialNumber "TINUA-<number>"), company code (organizationIdentifier "NTRUA-<code>"),
// organisation, validity and key usage.
using System;
using System.Security.Cryptography.X509Certificates;

namespace CSPLibNET
{
	public class UACertificateInfo
	{
		private const string OidCommonName = "2.5.4.3";
		private const string OidSerialNumber = "2.5.4.5";
		private const string OidOrganization = "2.5.4.10";
		private const string OidOrganizationIdentifier = "2.5.4.97";

		/// <summary>The certificate, with its private key when it was read from a key file.</summary>
		internal X509Certificate2 Certificate { get; }

		public UACertificateInfo(X509Certificate2 certificate)
		{
			Certificate = certificate;
			foreach (X500RelativeDistinguishedName rdn in certificate.SubjectName.EnumerateRelativeDistinguishedNames())
			{
				if (rdn.HasMultipleElements)
				{
					continue;
				}
				string value = rdn.GetSingleElementValue();
				switch (rdn.GetSingleElementType().Value)
				{
					case OidCommonName:
						SubjectName = value;
						break;
					case OidSerialNumber:
						TIN = StripPrefix(value, "TINUA-");
						break;
					case OidOrganization:
						OrgName = value;
						break;
					case OidOrganizationIdentifier:
						EDRPOU = StripPrefix(value, "NTRUA-");
						break;
				}
			}
			X509KeyUsageExtension usage = certificate.Extensions["2.5.29.15"] as X509KeyUsageExtension;
			// A certificate without the Key Usage extension is not restricted.
			CanSign = usage == null || (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0;
			CanEncrypt = usage == null || (usage.KeyUsages & (X509KeyUsageFlags.KeyAgreement | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment)) != 0;
			SubjectKeyId = (certificate.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension)?.SubjectKeyIdentifier;
		}

		/// <summary>The holder's full name (CN).</summary>
		public string SubjectName { get; }

		/// <summary>The holder's personal tax number.</summary>
		public string TIN { get; }

		/// <summary>The company code, null when the certificate names none.</summary>
		public string EDRPOU { get; }

		public string OrgName { get; }

		public string Issuer => Certificate.Issuer;

		public string Serial => Certificate.SerialNumber;

		/// <summary>The Subject Key Identifier as uppercase hex.</summary>
		public string SubjectKeyId { get; }

		public DateTime NotBefore => Certificate.NotBefore;

		public DateTime NotAfter => Certificate.NotAfter;

		public bool CanSign { get; }

		public bool CanEncrypt { get; }

		public bool HasPrivateKey => Certificate.HasPrivateKey;

		private static string StripPrefix(string value, string prefix)
		{
			return value != null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? value.Substring(prefix.Length) : value;
		}
	}
}
