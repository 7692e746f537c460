/*
 * Covers key loading, password checks, signing and certificate dates. Each test writes a fresh key
 * container with KeyMaker into the platform's key folder, lets Crypto.Init scan that folder, then
 * checks what KeyCheck answers and whether Crypto.Cert gets set. Only a KeyCheck that returns
 * noError leaves a current certificate in Crypto.Cert. Unwrap must hand back the exact signed
 * bytes, and must throw once the signed bytes are changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CryptoIO;
using Core.DataIO;
using Xunit;

namespace Core.Tests
{
	public class CryptoTests
	{
		/// <summary>
		/// Every test starts here, so each has its own temp folders and its key folder holds only
		/// the key that test writes.
		/// </summary>
		private static TestPlatform Start()
		{
			TestPlatform platform = new TestPlatform();
			Config.init(platform, new SQLiteConnection(), null);
			return platform;
		}

		[Fact]
		public void KeyOpensWithItsPasswordOnly()
		{
			TestPlatform platform = Start();
			FiscalServer.KeyMaker.Make(Path.Combine(platform.SdcardCertFolder, "key.pfx"), "secret", "1234567890", "Іван Касир", "ТОВ Тест", "12345678");
			Crypto.Init(null, true, true);
			Assert.Equal(1, Crypto.KeysOnDisk);

			// A wrong password matches no key, and KeyCheck reports wrongKeyPass without setting
			// Crypto.Cert.
			Assert.Empty(Crypto.FindAllMatchedKeys("wrong"));
			Assert.Equal(KeyItem.CheckResult.wrongKeyPass, Crypto.KeyCheck(Crypto.SecretKeys[0], "wrong"));
			Assert.Null(Crypto.Cert);

			// With the right password exactly one key matches; DRFO and EDRPOU come back as the
			// values given to Make.
			KeyItem cert = Crypto.FindAllMatchedKeys("secret").Single().Certificates.Find(c => c.CanSign);
			Assert.Equal("1234567890", cert.DRFO);
			Assert.Equal("12345678", cert.EDRPOU);
			Assert.Equal(KeyItem.CheckResult.noError, Crypto.KeyCheck(cert, "secret"));
			// The current certificate's name is the one passed to Make.
			Assert.Equal("Іван Касир", Crypto.Cert.Name);
		}

		[Fact]
		public void SignedDataUnwrapsAndAChangedSignatureIsRefused()
		{
			TestPlatform platform = Start();
			// A .p12 file is picked up as well as a .pfx one.
			FiscalServer.KeyMaker.Make(Path.Combine(platform.SdcardCertFolder, "key.p12"), "pwd", "1111111111", "Петро");
			Crypto.Init(null, true, true);
			// Sign is called only after this check has passed.
			Assert.Equal(KeyItem.CheckResult.noError, Crypto.KeyCheck(Crypto.SecretKeys[0], "pwd"));

			byte[] data = Encoding.UTF8.GetBytes("<CHECK/>");
			byte[] signed = Crypto.Sign(data);
			Assert.Equal(data, Crypto.Unwrap(signed));

			// Flipping the low bit of the byte after the first '<' changes the signed content, so
			// Unwrap must fail with a CryptographicException or a type derived from it.
			int at = Array.IndexOf(signed, (byte)'<');
			signed[at + 1] ^= 1;
			Assert.ThrowsAny<CryptographicException>(() => Crypto.Unwrap(signed));
		}

		/// <summary>
		/// Case (-20, 10) ended 10 days ago; case (5, 10) starts in 5 days.
		/// </summary>
		[Theory]
		[InlineData(-20, 10)]
		[InlineData(5, 10)]
		public void CertificateOutsideItsValidityIsBlocked(int fromDays, int days)
		{
			TestPlatform platform = Start();
			FiscalServer.KeyMaker.Make(Path.Combine(platform.SdcardCertFolder, "key.pfx"), "pwd", "2222222222", "Олена", days: days, fromDays: fromDays);
			Crypto.Init(null, true, true);

			// The certificate is readable, so the choose-signature list can show its dates.
			KeyItem cert = Crypto.FindAllMatchedKeys("pwd").Single().Certificates.Single();
			// The end date is today plus fromDays plus days: -20 + 10 gives 10 days ago, and 5 +
			// 10 gives 15 days ahead.
			Assert.Equal(DateTime.Now.Date.AddDays(fromDays + days), cert.DateTimeEnd.Date);
			Assert.Equal(KeyItem.CheckResult.allBlocked, Crypto.KeyCheck(cert, "pwd"));
			Assert.Null(Crypto.Cert);
		}
	}
}
