/*
 * Models a Z report (head, sales, returns, cash and service sums) and writes it as XML in code
 * page 1251. WriteXml does not use XmlSerializer: it writes every element by hand in its own fixed
 * order, so the Order and XmlElement attributes here affect only serializer-based reading and
 * writing. Sections are written only when they have orders, and zero payment rows are dropped. The
 * helper classes pair a decimal under XmlIgnore with a string property that parses in Ukrainian,
 * then US, culture and prints two decimals. WriteByteArray returns the same output as bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Core;
using Core.Common;
using Core.DataIO;

namespace Logic.POSTerminal
{
	/// <summary>
	/// Stored through IStoreable; OFLSID and XML are kept out of serialization.
	/// </summary>
	public class ZREP : IStoreable
	{
		[XmlElement(Order = 1)]
		public ZREPHEAD ZREPHEAD { set; get; }
		[XmlElement(Order = 2)]
		public ZPay ZREPREALIZ { set; get; }
		[XmlElement(Order = 3)]
		public ZPay ZREPRETURN { set; get; }
		[XmlElement("ZREPCASH", Order = 4)]
		public ZREPCASH ZRepCash { set; get; }
		[XmlElement(Order = 5)]
		public ZREPBODY ZREPBODY { set; get; }

		/// <summary>
		/// RDT is new DateTime(), the minimum date, and idData is the store key.
		/// </summary>
		[XmlIgnore]
		[JSON.Ignore]
		public StoreItem Item => new StoreItem { data = this, ID = idData, RDT = new DateTime(), RTYPE = StoreType.ZREP };

		[XmlIgnore]
		public long idData;
		[XmlIgnore]
		public long? OFLSID { set; get; }
		[XmlIgnore]
		public byte[] XML { set; get; }

		/// <summary>
		/// ZREPHEAD and ZREPBODY are read without null checks and must be set; the other three
		/// sections may be null and are then skipped. The writer is disposed, and so flushed, when
		/// the method returns, while the stream stays open because CloseOutput keeps its default of
		/// false.
		/// </summary>
		public void WriteXml(Stream stream)
		{
			XmlWriterSettings settings = new XmlWriterSettings { Encoding = Encoding.GetEncoding(1251) };
			using XmlWriter wr = XmlWriter.Create(stream, settings);
			wr.WriteStartDocument();
			wr.WriteStartElement("ZREP");
			// Declares the xsi prefix so the schema location attribute below can use it.
			wr.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
			wr.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null, "zrep01.xsd");
			wr.WriteStartElement("ZREPHEAD");
			wr.WriteElement("UID", ZREPHEAD.UID);
			wr.WriteElement("TIN", ZREPHEAD.TIN);
			wr.WriteElementNN("IPN", ZREPHEAD.IPN);
			wr.WriteElement("ORGNM", ZREPHEAD.ORGNM);
			wr.WriteElement("POINTNM", ZREPHEAD.POINTNM);
			wr.WriteElement("POINTADDR", ZREPHEAD.POINTADDR);
			wr.WriteElement("ORDERDATE", ZREPHEAD.ORDERDATE);
			wr.WriteElement("ORDERTIME", ZREPHEAD.ORDERTIME);
			wr.WriteElement("ORDERNUM", ZREPHEAD.ORDERNUM);
			wr.WriteElement("CASHDESKNUM", ZREPHEAD.CASHDESKNUM);
			wr.WriteElementNN("CASHREGISTERNUM", ZREPHEAD.CASHREGISTERNUM);
			wr.WriteElement("CASHIER", ZREPHEAD.CASHIER);
			wr.WriteElement("VER", ZREPHEAD.VER);
			// A blank or missing tax number leaves the element out.
			if(!string.IsNullOrWhiteSpace(ZREPHEAD.ORDERTAXNUM))
				wr.WriteElement("ORDERTAXNUM", ZREPHEAD.ORDERTAXNUM);
			// Offline reports add the flag and the previous document hash; online ones omit both.
			if (ZREPHEAD.OFFLINE)
			{
				wr.WriteElement("OFFLINE", "true");
				wr.WriteElement("PREVDOCHASH", ZREPHEAD.PREVDOCHASH);
			}
			wr.WriteEndElement();
			// A null section or a zero count skips the block, since a lifted comparison with null
			// is false.
			if (ZREPREALIZ?.ORDERSCNT > 0)
			{
				wr.WriteStartElement("ZREPREALIZ");
				wr.WriteElementNN("SUM", ZREPREALIZ.SUM);
				wr.WriteElement("ORDERSCNT", ZREPREALIZ.ORDERSCNT);
				if (ZREPREALIZ.PAYFORMS?.Length > 0)
				{
					// Only rows with a positive sum are written, and ROWNUM is renumbered over the
					// kept rows instead of using the stored value: rows with sums 0, 10 and 5 come
					// out as rows 1 and 2.
					List<ZREPPAY> payforms = ZREPREALIZ.PAYFORMS.Where(x=>x._SUM > 0).ToList();
					// If no row has a positive sum, no PAYFORMS element is written at all.
					if (payforms.Count > 0)
					{
						wr.WriteStartElement("PAYFORMS");
						for (int i = 0; i < payforms.Count; i++)
						{
							ZREPPAY payform = payforms[i];
							wr.WriteStartElement("ROW");
							wr.WriteAttributeString("ROWNUM", (i + 1).ToString());
							wr.WriteElementNN("PAYFORMCD", payform.PAYFORMCD);
							wr.WriteElement("PAYFORMNM", payform.PAYFORMNM);
							wr.WriteElementNN("SUM", payform.SUM);
							wr.WriteEndElement();
						}
						wr.WriteEndElement();
					}
				}
				// Tax rows are not filtered: every row is written, numbered by its array position
				// plus one.
				if (ZREPREALIZ.TAXES?.Length > 0)
				{
					wr.WriteStartElement("TAXES");
					for (int i = 0; i < ZREPREALIZ.TAXES.Length; i++)
					{
						ZREPTAX tax = ZREPREALIZ.TAXES[i];
						wr.WriteStartElement("ROW");
						wr.WriteAttributeString("ROWNUM", (i + 1).ToString());
						wr.WriteElementNN("TYPE", tax.TYPE);
						wr.WriteElement("NAME", tax.NAME);
						wr.WriteElement("LETTER", tax.LETTER);
						wr.WriteElementNN("PRC", tax.PRC);
						wr.WriteElementNN("TURNOVER", tax.TURNOVER);
						// SOURCESUM appears only for a positive source sum; null or zero omits it.
						if(tax._SourceSum != null && tax._SourceSum > 0)
							wr.WriteElementNN("SOURCESUM", tax.SOURCESUM);
						wr.WriteElementNN("SUM", tax.SUM);
						wr.WriteEndElement();
					}
					wr.WriteEndElement();
				}
				wr.WriteEndElement();
			}
			// Returns are written the same way as sales, with the same filtering and numbering.
			if (ZREPRETURN?.ORDERSCNT > 0)
			{
				wr.WriteStartElement("ZREPRETURN");
				wr.WriteElementNN("SUM", ZREPRETURN.SUM);
				wr.WriteElement("ORDERSCNT", ZREPRETURN.ORDERSCNT);
				if (ZREPRETURN.PAYFORMS?.Length > 0)
				{
					List<ZREPPAY> payforms = ZREPRETURN.PAYFORMS.Where(x => x._SUM > 0).ToList();
					if (payforms.Count > 0)
					{
						wr.WriteStartElement("PAYFORMS");
						for (int i = 0; i < payforms.Count; i++)
						{
							ZREPPAY payform = payforms[i];
							wr.WriteStartElement("ROW");
							wr.WriteAttributeString("ROWNUM", (i + 1).ToString());
							wr.WriteElementNN("PAYFORMCD", payform.PAYFORMCD);
							wr.WriteElement("PAYFORMNM", payform.PAYFORMNM);
							wr.WriteElementNN("SUM", payform.SUM);
							wr.WriteEndElement();
						}
						wr.WriteEndElement();
					}
				}
				if (ZREPRETURN.TAXES?.Length > 0)
				{
					wr.WriteStartElement("TAXES");
					for (int i = 0; i < ZREPRETURN.TAXES.Length; i++)
					{
						ZREPTAX tax = ZREPRETURN.TAXES[i];
						wr.WriteStartElement("ROW");
						wr.WriteAttributeString("ROWNUM", (i + 1).ToString());
						wr.WriteElementNN("TYPE", tax.TYPE);
						wr.WriteElement("NAME", tax.NAME);
						wr.WriteElement("LETTER", tax.LETTER);
						wr.WriteElementNN("PRC", tax.PRC);
						wr.WriteElementNN("TURNOVER", tax.TURNOVER);
						if (tax._SourceSum != null && tax._SourceSum > 0)
							wr.WriteElementNN("SOURCESUM", tax.SOURCESUM);
						wr.WriteElementNN("SUM", tax.SUM);
						wr.WriteEndElement();
					}
					wr.WriteEndElement();
				}
				wr.WriteEndElement();
			}
			// The cash block is written only when it has orders, and its plain decimals go through
			// WriteElementD2NN rather than string properties.
			if (ZRepCash?.OrdersCount > 0)
			{
				wr.WriteStartElement("ZREPCASH");
				wr.WriteElementD2NN("SUM", ZRepCash.Sum);
				wr.WriteElementD2NN("COMMISSION", ZRepCash.Commission);
				wr.WriteElement("ORDERSCNT", ZRepCash.OrdersCount);
				wr.WriteEndElement();
			}
			// The body is always written, even when its sums are zero.
			wr.WriteStartElement("ZREPBODY");
			wr.WriteElement("SERVICEINPUT", ZREPBODY.SERVICEINPUT);
			wr.WriteElement("SERVICEOUTPUT", ZREPBODY.SERVICEOUTPUT);
			wr.WriteEndElement();
			wr.WriteEndElement();
			wr.WriteEndDocument();
		}

		/// <summary>
		/// Runs WriteXml into memory. The writer is already disposed when ToArray runs, so the
		/// bytes are complete.
		/// </summary>
		public byte[] WriteByteArray()
		{
			using var stream = new MemoryStream();
			WriteXml(stream);
			return stream.ToArray();
		}
	}

	/// <summary>
	/// Totals for one section, sales or returns, with its payment and tax rows.
	/// </summary>
	public class ZPay
	{
		[XmlIgnore]
		public decimal _SUM { set; get; }
		[XmlElement("SUM", Order = 1)]
		public string SUM
		{
			set
			{
				// Every string sum in these classes uses this rule: Ukrainian culture first, US
				// culture second, 0 when both fail. The getter then prints two invariant decimals,
				// so "1234,5" reads back as "1234.50".
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_SUM = n;
			}
			get => _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
		[XmlElement("ORDERSCNT", Order = 2)]
		public int ORDERSCNT { get; set; }
		[XmlArray("PAYFORMS", Order = 3)]
		[XmlArrayItem(ElementName = "ROW")]
		public ZREPPAY[] PAYFORMS { get; set; }
		[XmlArray("TAXES", Order = 4)]
		[XmlArrayItem(ElementName = "ROW")]
		public ZREPTAX[] TAXES { get; set; }
	}

	/// <summary>
	/// One payment row; WriteXml ignores its ROWNUM and numbers the rows itself.
	/// </summary>
	public class ZREPPAY
	{
		[XmlAttribute("ROWNUM")]
		public int ROWNUM { get; set; }
		public string PAYFORMCD { get; set; }
		public string PAYFORMNM { get; set; }
		[XmlIgnore]
		public decimal _SUM { set; get; }
		public string SUM
		{
			set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_SUM = n;
			}
			get => _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// One tax row; WriteXml does not write SIGN.
	/// </summary>
	public class ZREPTAX
	{
		[XmlAttribute("ROWNUM")]
		public int ROWNUM { get; set; }
		public int TYPE { get; set; }
		public string NAME { get; set; }
		public string LETTER { get; set; }
		[XmlIgnore]
		public decimal _PRC { set; get; }
		public string PRC
		{
			set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_PRC = n;
			}
			get => _PRC.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
		}
		public bool SIGN { get; set; }
		[XmlIgnore]
		public decimal _TURNOVER { set; get; }
		public string TURNOVER
		{
			set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_TURNOVER = n;
			}
			get => _TURNOVER.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Null when no source sum was set, and SOURCESUM then returns null. The setter always
		/// stores a number, 0 for unreadable text.
		/// </summary>
		public decimal? _SourceSum { set; get; }
		public string SOURCESUM
		{
			set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_SourceSum = n;
			}
			get => _SourceSum?.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
		}
		[XmlIgnore]
		public decimal _SUM { set; get; }
		public string SUM
		{
			set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_SUM = n;
			}
			get => _SUM.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	public class ZREPHEAD
	{
		public string UID { get; set; }
		public string TIN { get; set; }
		public string IPN { get; set; }
		public string ORGNM { get; set; }
		public string POINTNM { get; set; }
		public string POINTADDR { get; set; }
		public string ORDERDATE { get; set; }
		public string ORDERTIME { get; set; }
		public long ORDERNUM { get; set; }
		public string CASHDESKNUM { get; set; }
		public string CASHREGISTERNUM { get; set; }
		public string CASHIER { get; set; }
		public int VER { get; set; }
		public bool OFFLINE { get; set; }
		public string PREVDOCHASH { get; set; }
		public string ORDERTAXNUM { get; set; }
		/// <summary>
		/// Reads ORDERDATE as day, month and year from positions 0–1, 2–3 and 4–7, and ORDERTIME as
		/// hour, minute and second from pairs 0–1, 2–3 and 4–5. A blank date gives
		/// DateTime.MinValue. With a date set, short strings, non-digits or a null ORDERTIME throw.
		/// </summary>
		[XmlIgnore]
		public DateTime DtCreate
		{
			get
			{
				var date = DateTime.MinValue;
				if (!string.IsNullOrWhiteSpace(ORDERDATE))
					date = new DateTime(Convert.ToInt32(ORDERDATE.Substring(4, 4)), Convert.ToInt32(ORDERDATE.Substring(2, 2)), Convert.ToInt32(ORDERDATE.Substring(0, 2)),
						Convert.ToInt32(ORDERTIME.Substring(0, 2)), Convert.ToInt32(ORDERTIME.Substring(2, 2)), Convert.ToInt32(ORDERTIME.Substring(4, 2)));
				return date;
			}
		}
	}

	/// <summary>
	/// Cash totals held as plain decimals, with no string wrapper.
	/// </summary>
	public class ZREPCASH
	{
		[XmlElement("SUM", Order = 1)]
		public decimal Sum { get; set; }
		[XmlElement("COMMISSION", Order = 2)]
		public decimal Commission { get; set; }
		[XmlElement("ORDERSCNT", Order = 3)]
		public int OrdersCount { get; set; }
	}

	/// <summary>
	/// Service input and output sums, written as the report body.
	/// </summary>
	public class ZREPBODY
	{
		[XmlIgnore]
		public decimal _SERVICEINPUT { set; get; }
		public string SERVICEINPUT
		{
			set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_SERVICEINPUT = n;
			}
			get => _SERVICEINPUT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
		[XmlIgnore] 
		public decimal _SERVICEOUTPUT { set; get; }
		public string SERVICEOUTPUT
		{
			set
			{
				if (!decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("uk-UA"), out var n))
					decimal.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("en-US"), out n);
				_SERVICEOUTPUT = n;
			}
			get => _SERVICEOUTPUT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
			}
	}
}
