using SQLite;
using System;

namespace Core.DataIO
{
	/// <summary>An information page (table INFO) in one language, with the time it was stored.</summary>
	[Table("INFO")]
	public class Info
	{
		[Indexed, Column("ID")]
		public int id { get; set; }

		[Column("LANG")]
		public string lang { get; set; }

		[Column("RDT")]
		public DateTime RDT { get; set; }

		[Column("DATA")]
		public byte[] data { get; set; }
	}

	/// <summary>The hash a user's local data is kept under.</summary>
	public class Hashes
	{
		[PrimaryKey]
		public string userid { get; set; }

		public string hash { get; set; }
	}
}
