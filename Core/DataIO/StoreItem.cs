using Core.Common;
using SQLite;
using System;
using System.Collections.Generic;

namespace Core.DataIO
{
	/// <summary>An object that is kept in the local store as a StoreItem.</summary>
	public interface IStoreable
	{
		StoreItem Item { get; }
	}

	/// <summary>
	/// A row of YTSTORE. data is the object in memory and its JSON text in the column; a row
	/// read from the table holds the text until item[typeof(T)] reads it as T.
	/// </summary>
	[Table("YTSTORE")]
	public class StoreItem
	{
		[PrimaryKey, AutoIncrement, Column("ID")]
		public long ID { get; set; }

		[Indexed, Column("idData")]
		public long idData { get; set; }

		[Column("Typ")]
		public StoreType RTYPE { get; set; }

		/// <summary>Ticks of the record's date.</summary>
		[Column("DateStore")]
		public long DateStore { get; set; }

		[Column("user")]
		public string user { get; set; }

		[Ignore]
		public object data { get; set; }

		[Column("data")]
		public string DataText
		{
			get
			{
				if (data == null)
				{
					return null;
				}
				return data as string ?? JSON.Serialize(data);
			}
			set
			{
				data = value;
			}
		}

		[Ignore]
		public DateTime RDT
		{
			get { return new DateTime(DateStore); }
			set { DateStore = value.Ticks; }
		}

		public object this[Type type]
		{
			get
			{
				if (data == null || type.IsInstanceOfType(data))
				{
					return data;
				}
				return JSON.Deserialize(DataText, type);
			}
		}
	}

	public class StoreData : List<StoreItem>
	{
		public bool isEmpty
		{
			get { return Count == 0; }
		}
	}
}
