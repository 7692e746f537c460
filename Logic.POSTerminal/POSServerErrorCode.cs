namespace Logic.POSTerminal
{
	/// <summary>
	/// Error codes of the fiscal server. The server sends them at the head of an error answer's
	/// text as "Код помилки N: ..."; GetServerErrorCode reads them back.
	/// </summary>
	public enum POSServerErrorCode
	{
		Ok = 0,
		UnknownError = 1,
		/// <summary>The signature or its certificate is not valid.</summary>
		InvalidSignature = 2,
		/// <summary>The signer is not a cashier of the outlet or register.</summary>
		SignerNotCashier = 3,
		TransactionsRegistrarNotFound = 4,
		TransactionsRegistrarClosed = 5,
		ShiftAlreadyOpened = 6,
		ShiftAlreadyClosed = 7,
		/// <summary>A document that needs an open shift came while no shift is open.</summary>
		ShiftNotOpened = 8,
		ShiftOpenedByAnotherCashier = 9,
		/// <summary>The document's local number is not the next one the server expects.</summary>
		InvalidLocalNum = 10,
		InvalidDocument = 11,
		OfflineNotAllowed = 12,
		InvalidOfflineNum = 13,
		InvalidPrevDocHash = 14,
		OfflineSessionNotOpened = 15,
		DocumentNotFound = 16,
		/// <summary>A Z-report came while no shift is open.</summary>
		VZREP_SHIFT_NOT_OPENED = 17,
		/// <summary>A Z-report of the open shift is already registered.</summary>
		VZREP_EXIST_NOT_COMPLETED_ZREPS_THIS_CASREG = 18
	}
}
