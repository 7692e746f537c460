using Core;
using System;

namespace Logic.POSTerminal
{
	/// <summary>
	/// A check or Z-report kept in the local store, as Store.GetOfflineChecks lists them: its
	/// store id, class (StoreType.CHECK or StoreType.ZREP), numbers, types and unsigned XML.
	/// </summary>
	public class StoredDoc
	{
		public long ID { set; get; }
		public StoreType DocClass { set; get; }
		public long OrderNum { set; get; }
		public DateTime OrderDate { set; get; }
		public POSCheckDocumentType CheckDocType { set; get; }
		public POSCheckDocumentSubType CheckDocSubType { set; get; }
		public byte[] XML { set; get; }
	}
}
