/*
 * Internal result of a document request: data text, result code and message.
 */
using Newtonsoft.Json;
using Core.DataIO;

namespace Logic.POSTerminal
{
	internal class ResponseCheckExt
	{
		public string Data { set; get; }
		public DocumentRequestResultCode ResultCode { set; get; }
		public string ResultText { set; get; }
	}
}
