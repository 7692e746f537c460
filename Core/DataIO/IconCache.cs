using SQLite;

namespace Core.DataIO
{
	public enum IconCacheKind
	{
		PS2Group,
		PS2Service
	}

	/// <summary>A cached icon (table ICONCACHE), one row per id.</summary>
	[Table("ICONCACHE")]
	public class IconCache
	{
		[PrimaryKey, Column("ID")]
		public string id { get; set; }

		[Column("HASH")]
		public uint hash { get; set; }

		[Column("DATA")]
		public byte[] data { get; set; }

		[Column("VERSION")]
		public int version { get; set; }
	}

	/// <summary>A cached bank icon (table BNKICONCACHE) with the hash it was stored under.</summary>
	[Table("BNKICONCACHE")]
	public class BNKIconCache
	{
		[Indexed, Column("ID")]
		public string id { get; set; }

		[Column("HASH")]
		public string hash { get; set; }

		[Column("DATA")]
		public byte[] data { get; set; }
	}
}
