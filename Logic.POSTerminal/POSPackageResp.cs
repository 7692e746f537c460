/*
 * A read-only byte package, and a pair of offline session id and seed values.
 */
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
	public class POSPackage
	{
		public POSPackage(byte[] data)
		{
			Data = data;
		}

		public byte[] Data { get; }
	}

	public class POSPackageResp
	{
		public long OfflineSessionId { set; get; }
		public long OfflineSeed { set; get; }
	}
}
