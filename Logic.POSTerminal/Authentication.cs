using Core;
using CryptoIO;
using System;
using System.Text;

namespace Logic.POSTerminal
{
	public delegate void AuthCertDelegate(POSClientErrorCode error, object obj);

	/// <summary>
	/// Sign-in with a qualified signature key.
	/// </summary>
	public static class Authentication
	{
		/// <summary>
		/// Signs in with the key's signing certificate (opening it with the password unless it is
		/// the one signed in already) and tries a signature with it. The callback gets Ok and the
		/// certificate, or the error and its message.
		/// </summary>
		public static void AuthCert(KeyItem key, string password, AuthCertDelegate callback)
		{
			if ((Crypto.Cert == null || Crypto.Cert.FilePath != key?.FilePath) &&
				Crypto.KeyCheck(key, password) != KeyItem.CheckResult.noError)
			{
				callback?.Invoke(POSClientErrorCode.CertNotValid, "Сертифікат не може бути використаний для входу.");
				return;
			}
			KeyItem cert = Crypto.Cert;
			try
			{
				Crypto.Unwrap(Crypto.Sign(Encoding.UTF8.GetBytes(cert.Id ?? string.Empty)));
			}
			catch (Exception ex)
			{
				callback?.Invoke(POSClientErrorCode.SignError, "Помилка накладання підпису: " + ex.Message);
				return;
			}
			POSTerminalService.Instance().OfflineMode = false;
			callback?.Invoke(POSClientErrorCode.Ok, cert);
		}
	}
}
