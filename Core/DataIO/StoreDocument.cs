using SQLite;

namespace Core.DataIO
{
	public enum StoreDocumentType
	{
		Unknown = 0
	}

	/// <summary>A user's document of a store record (table DOCUMENTS). docid is negative until the row is written.</summary>
	[Table("DOCUMENTS")]
	public class StoreDocument
	{
		[PrimaryKey, AutoIncrement]
		public int docid { get; set; } = -1;

		[Indexed]
		public string userid { get; set; }

		public long storeid { get; set; }

		public StoreDocumentType type { get; set; }
	}
}
