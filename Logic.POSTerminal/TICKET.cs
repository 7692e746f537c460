/*
 * Serializable reply to a submitted document, carrying order identifiers, offline session values
 * and error details. XML and PackResp stay out of serialization.
 */
using System;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
	public class TICKET
	{
		public string UID { set; get; }
		public string ORDERDATE { set; get; }
		public string ORDERTIME { set; get; }
		public string ORDERNUM { set; get; }
		public string ORDERTAXNUM { set; get; }
		public long? OFFLINESESSIONID { set; get; }
		public long? OFFLINESEED { set; get; }
		[XmlIgnore]
		public byte[] XML { set; get; }
		[XmlIgnore]
		public POSPackageResp PackResp { set; get; }

		[XmlIgnore]
		public POSServerErrorCode _ERRORCODE { set; get; }
		public string ERRORCODE
		{
			set
			{
				// Accepts a member name in any letter case, or a number. Null or unknown text
				// throws.
				_ERRORCODE = (POSServerErrorCode)Enum.Parse(typeof(POSServerErrorCode), value, true);
			}
			get
			{
				// Written back as the numeric value, not the name.
				return ((int)_ERRORCODE).ToString();
			}
		}
		public string ERRORTEXT { set; get; }
		public string VER { set; get; }
	}
}
