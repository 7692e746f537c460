/*
 * Offline session state for the store: register, tax object, request status, first offline
 * document id and a number to check. Item wraps it, keyed by idData.
 */
using Core;
using Core.Common;
using Core.DataIO;
using System;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
	public class OfflineSessionData
	{
		public long DocNumToCheck { set; get; }
		public bool StartSend { set; get; }
		public long? BeginOfflineDocID { set; get; }
		public RequestStatusRRO RROState { set; get; }
		public TransactionsRegistrarItem RRO { set; get; }
		public TaxObjectItem TaxObject { set; get; }
		[XmlIgnore]
		[JSON.Ignore]
		public StoreItem Item => new StoreItem { data = this, ID = idData, RDT = new DateTime(), RTYPE = StoreType.OFFLINE_SESSION };

		public long idData;
	}
}
