namespace Logic.POSTerminal
{
	/// <summary>
	/// Error codes of the terminal's own side: what Authentication.AuthCert reports and what a
	/// ClientDataError carries.
	/// </summary>
	public enum POSClientErrorCode
	{
		Ok = 0,
		/// <summary>No certificate that may sign now is signed in.</summary>
		CertNotValid = 1,
		/// <summary>Signing with the signed-in key failed.</summary>
		SignError = 2
	}
}
