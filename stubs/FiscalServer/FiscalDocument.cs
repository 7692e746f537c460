// Stand-in for the tax service's fiscal server: reads a received check (CHECK) or Z-report (ZREP)
// XML document, windows-1251, as the app's CHECK.WriteXml / ZREP.WriteXml write it, and computes
// the offline control number and document hash.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace FiscalServer
{
    public class FiscalDocument
    {
        public bool IsZRep;
        public int DocType;
        public int DocSubType;
        public string Uid;
        public long OrderNum;
        public string OrderDate, OrderTime, CashDeskNum, CashRegisterNum;
        public string OrderRetNum, OrderStorNum, OrderTaxNum, PrevDocHash;
        public bool Offline;
        /// <summary>CHECKTOTAL/SUM as written (null when the document has no CHECKTOTAL).</summary>
        public string TotalSumText;
        public decimal Sum, Commission;
        public List<(string Code, string Name, decimal Sum)> Pays = new List<(string, string, decimal)>();
        public List<(int Type, string Name, string Letter, decimal Prc, decimal Turnover, decimal Sum)> Taxes =
            new List<(int, string, string, decimal, decimal, decimal)>();

        /// <summary>Reads the document; throws FormatException when it is not a CHECK or ZREP.</summary>
        public static FiscalDocument Parse(byte[] xml)
        {
            XElement root = XDocument.Load(new MemoryStream(xml)).Root;
            var d = new FiscalDocument { IsZRep = root.Name.LocalName == "ZREP" };
            XElement head = root.Element(d.IsZRep ? "ZREPHEAD" : "CHECKHEAD");
            if ((root.Name.LocalName != "CHECK" && !d.IsZRep) || head == null)
                throw new FormatException("not a CHECK or ZREP document");
            string H(string n) => head.Element(n)?.Value;
            if (!d.IsZRep)
            {
                d.DocType = int.Parse(H("DOCTYPE") ?? throw new FormatException("no DOCTYPE"));
                d.DocSubType = int.Parse(H("DOCSUBTYPE") ?? "0");
            }
            d.Uid = H("UID");
            d.OrderNum = long.Parse(H("ORDERNUM") ?? throw new FormatException("no ORDERNUM"));
            d.OrderDate = H("ORDERDATE");
            d.OrderTime = H("ORDERTIME");
            d.CashDeskNum = H("CASHDESKNUM");
            d.CashRegisterNum = H("CASHREGISTERNUM");
            d.OrderRetNum = H("ORDERRETNUM");
            d.OrderStorNum = H("ORDERSTORNUM");
            d.OrderTaxNum = H("ORDERTAXNUM");
            d.Offline = string.Equals(H("OFFLINE"), "true", StringComparison.OrdinalIgnoreCase);
            d.PrevDocHash = H("PREVDOCHASH") ?? "";
            XElement total = root.Element("CHECKTOTAL");
            if (total != null)
            {
                d.TotalSumText = total.Element("SUM")?.Value;
                d.Sum = Dec(d.TotalSumText);
                d.Commission = Dec(total.Element("COMMISSION")?.Value);
            }
            foreach (XElement row in Rows(root, "CHECKPAY"))
                d.Pays.Add((row.Element("PAYFORMCD")?.Value ?? "0", row.Element("PAYFORMNM")?.Value, Dec(row.Element("SUM")?.Value)));
            foreach (XElement row in Rows(root, "CHECKTAX"))
                d.Taxes.Add((int.TryParse(row.Element("TYPE")?.Value, out int t) ? t : 0, row.Element("NAME")?.Value,
                    row.Element("LETTER")?.Value, Dec(row.Element("PRC")?.Value), Dec(row.Element("TURNOVER")?.Value),
                    Dec(row.Element("SUM")?.Value)));
            return d;
        }

        static IEnumerable<XElement> Rows(XElement root, string name) =>
            root.Element(name)?.Elements("ROW") ?? Enumerable.Empty<XElement>();

        static decimal Dec(string s) =>
            decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;

        /// <summary>The document's date from ORDERDATE (ddMMyyyy) and ORDERTIME (HHmmss), or now.</summary>
        public DateTime Date =>
            DateTime.TryParseExact(OrderDate + OrderTime, "ddMMyyyyHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime t) ? t : DateTime.Now;

        /// <summary>The offline control number: CRC32 of
        /// "seed,ORDERDATE,ORDERTIME,ORDERNUM,CASHREGISTERNUM,CASHDESKNUM[,CHECKTOTAL SUM][,PREVDOCHASH]".</summary>
        public uint ControlNumber(long seed)
        {
            string s = string.Join(",", seed, OrderDate, OrderTime, OrderNum, CashRegisterNum, CashDeskNum);
            if (TotalSumText != null) s += "," + TotalSumText;
            if (!string.IsNullOrEmpty(PrevDocHash)) s += "," + PrevDocHash;
            return Crc32(Encoding.UTF8.GetBytes(s));
        }

        public static string Hash(byte[] xml) => Convert.ToHexString(SHA256.HashData(xml)).ToLowerInvariant();

        /// <summary>CRC-32 (IEEE 802.3, as zlib's crc32).</summary>
        public static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
