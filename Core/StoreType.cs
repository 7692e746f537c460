namespace Core
{
	/// <summary>
	/// The kind of a record in the local store (column Typ of YTSTORE, HBID of HANDBOOKITEM,
	/// REGION of DOCUMENT). 0 is no kind: the store's SQL uses it as a filler.
	/// </summary>
	public enum StoreType
	{
		CHECK = 1,
		ZREP = 2,
		OFFLINE_SESSION = 3,
		CheckBodyParam = 4,
		PERSSettings = 5
	}
}
