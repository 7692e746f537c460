// Stand-in for CSPLibNET's signing and unwrapping of signed data: a CMS SignedData (SHA-256)
// with the content and the signer's certificate attached, made and checked with .NET's SignedCms.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace CSPLibNET
{
	public static class UASignature
	{
		private static readonly Oid Sha256 = new Oid("2.16.840.1.101.3.4.2.1");

		/// <summary>Signs the data with the certificate's private key.</summary>
		public static byte[] Sign(UACertificateInfo signer, byte[] data)
		{
			SignedCms cms = new SignedCms(new ContentInfo(data), detached: false);
			CmsSigner cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, signer.Certificate)
			{
				DigestAlgorithm = Sha256,
				IncludeOption = X509IncludeOption.EndCertOnly
			};
			cms.ComputeSignature(cmsSigner, silent: true);
			return cms.Encode();
		}

		/// <summary>
		/// Checks the signature and returns the content and the signer's certificate. Throws
		/// CryptographicException when the data are not signed data or the signature is bad.
		/// </summary>
		public static byte[] Unwrap(byte[] signed, out UACertificateInfo signer)
		{
			SignedCms cms = new SignedCms();
			cms.Decode(signed);
			cms.CheckSignature(verifySignatureOnly: true);
			X509Certificate2 certificate = cms.SignerInfos[0].Certificate;
			if (certificate == null)
			{
				throw new CryptographicException("The signed data carry no signer certificate.");
			}
			signer = new UACertificateInfo(certificate);
			return cms.ContentInfo.Content;
		}
	}
}
