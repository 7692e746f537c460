using Core.Common;
using SQLite;

namespace Core.DataIO
{
	/// <summary>A reference book entry (table HANDBOOKITEM): its book and its object as JSON text.</summary>
	[Table("HANDBOOKITEM")]
	public class HandBookItem
	{
		[PrimaryKey, AutoIncrement, Column("ID")]
		public int id { get; set; }

		[Indexed, Column("HBID")]
		public StoreType hbid { get; set; }

		[Column("DATA")]
		public string data { get; set; }

		public T Load<T>()
		{
			return (T)JSON.Deserialize(data, typeof(T));
		}

		/// <summary>Copies the entry's columns into the row and returns the row.</summary>
		public static HandBookItem operator +(HandBookItem row, HandBookItem item)
		{
			row.id = item.id;
			row.hbid = item.hbid;
			row.data = item.data;
			return row;
		}
	}
}
