namespace Logic.POSTerminal
{
	/// <summary>
	/// The class of a fiscal document on the server: a check (any CHECK document) or a Z-report.
	/// </summary>
	public enum POSDocumentClass
	{
		Check = 0,
		ZRep = 1
	}
}
