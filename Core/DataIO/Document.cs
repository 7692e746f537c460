using Core.Common;
using SQLite;
using System;

namespace Core.DataIO
{
	/// <summary>A document (table DOCUMENT): its kind, type, reference book entry, date and object as JSON text.</summary>
	[Table("DOCUMENT")]
	public class Document
	{
		[PrimaryKey, AutoIncrement, Column("ID")]
		public int id { get; set; }

		[Column("REGION")]
		public StoreType region { get; set; }

		[Column("TYPE")]
		public int type { get; set; }

		[Column("HB1")]
		public int hb1 { get; set; }

		[Column("DATE")]
		public DateTime date { get; set; }

		[Column("DATA")]
		public string data { get; set; }

		public T Load<T>()
		{
			return (T)JSON.Deserialize(data, typeof(T));
		}

		/// <summary>Copies the document's columns into the row and returns the row.</summary>
		public static Document operator +(Document row, Document doc)
		{
			row.id = doc.id;
			row.region = doc.region;
			row.type = doc.type;
			row.hb1 = doc.hb1;
			row.date = doc.date;
			row.data = doc.data;
			return row;
		}
	}

	/// <summary>A row of a document (table DOCUMENTROW): its document and object as JSON text.</summary>
	[Table("DOCUMENTROW")]
	public class DocumentRow
	{
		[PrimaryKey, AutoIncrement, Column("ID")]
		public int id { get; set; }

		[Column("DID")]
		public int did { get; set; }

		[Column("DATA")]
		public string data { get; set; }

		public T Load<T>()
		{
			return (T)JSON.Deserialize(data, typeof(T));
		}

		/// <summary>Copies the row's columns into the new row and returns it.</summary>
		public static DocumentRow operator +(DocumentRow row, DocumentRow item)
		{
			row.id = item.id;
			row.did = item.did;
			row.data = item.data;
			return row;
		}
	}
}
