// Stand-in for the tax service's fiscal server: makes test keys (and the server's own key) in the
// shape the qualified-signature keys have here: a password-protected PKCS#12 file with an ECDSA P-256
// signing certificate (and optionally an encryption one), TINUA-/NTRUA- numbers in the subject.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FiscalServer
{
    public static class KeyMaker
    {
        /// <summary>Writes a key file. The certificates are valid from now + fromDays days
        /// for days days (NotAfter = NotBefore + days).</summary>
        public static void Make(string path, string password, string tin, string name, string org = null,
            string edrpou = null, int days = 365, int fromDays = -1, bool encryption = false)
        {
            DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(fromDays);
            DateTimeOffset to = from.AddDays(days);
            X500DistinguishedName subject = Subject(tin, name, org, edrpou);
            var certs = new X509Certificate2Collection();
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = WithUsage(new CertificateRequest(subject, key, HashAlgorithmName.SHA256),
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation);
            certs.Add(req.CreateSelfSigned(from, to));
            if (encryption)
            {
                // An encryption-only (key agreement) certificate holds an ECDH key, so the signing key issues it.
                using ECDiffieHellman dh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                var encReq = WithUsage(new CertificateRequest(subject, new PublicKey(dh), HashAlgorithmName.SHA256),
                    X509KeyUsageFlags.KeyAgreement);
                using X509Certificate2 enc = encReq.Create(subject, X509SignatureGenerator.CreateForECDsa(key), from, to,
                    RandomNumberGenerator.GetBytes(16));
                certs.Add(enc.CopyWithPrivateKey(dh));
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(path, certs.Export(X509ContentType.Pkcs12, password));
        }

        static X500DistinguishedName Subject(string tin, string name, string org, string edrpou)
        {
            var dn = new X500DistinguishedNameBuilder();
            dn.AddCountryOrRegion("UA");
            if (!string.IsNullOrEmpty(edrpou))
                dn.Add("2.5.4.97", "NTRUA-" + edrpou, UniversalTagNumber.UTF8String);
            if (!string.IsNullOrEmpty(org))
                dn.AddOrganizationName(org);
            dn.Add("2.5.4.5", "TINUA-" + tin, UniversalTagNumber.PrintableString);
            dn.AddCommonName(name);
            return dn.Build();
        }

        static CertificateRequest WithUsage(CertificateRequest req, X509KeyUsageFlags usage)
        {
            req.CertificateExtensions.Add(new X509KeyUsageExtension(usage, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            return req;
        }
    }
}
