// Tests of the fiscal server stand-in's rules (stubs/FiscalServer) that the app's jobs rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FiscalServer.Tests
{
    public class FiscalServerTests : IDisposable
    {
        const long Reg = 4000000001;
        readonly string dir = Path.Combine(Path.GetTempPath(), "fstest-" + Guid.NewGuid().ToString("N"));
        Server server;
        readonly HttpClient http = new HttpClient();
        readonly X509Certificate2 cashier;

        public FiscalServerTests()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            server = new Server(0, Path.Combine(dir, "state"));
            server.Start();
            cashier = Key("3456789012");
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(dir, true);
        }

        X509Certificate2 Key(string tin)
        {
            string path = Path.Combine(dir, tin + ".pfx");
            KeyMaker.Make(path, "pwd", tin, "Касир " + tin);
            return X509CertificateLoader.LoadPkcs12FromFile(path, "pwd");
        }

        static byte[] Sign(byte[] content, X509Certificate2 key)
        {
            var cms = new SignedCms(new ContentInfo(content), false);
            cms.ComputeSignature(new CmsSigner(key) { IncludeOption = X509IncludeOption.EndCertOnly });
            return cms.Encode();
        }

        (int Status, byte[] Body) Post(string what, byte[] body)
        {
            HttpResponseMessage r = http.PostAsync(server.BaseUrl + "/" + what, new ByteArrayContent(body)).Result;
            return ((int)r.StatusCode, r.Content.ReadAsByteArrayAsync().Result);
        }

        JObject Cmd(string command, X509Certificate2 key = null) =>
            JObject.Parse(Encoding.UTF8.GetString(Post("cmd", Sign(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(
                new { UID = Guid.NewGuid().ToString(), Command = command, NumFiscal = Reg.ToString() })), key ?? cashier)).Body));

        /// <summary>Posts a document; returns the TICKET (its signature checked) or the error text.</summary>
        (int Status, XElement Ticket, string Error) Doc(byte[] xml, X509Certificate2 key = null)
        {
            var (status, body) = Post("doc", Sign(xml, key ?? cashier));
            if (status != 200)
                return (status, null, Encoding.UTF8.GetString(body));
            var cms = new SignedCms();
            cms.Decode(body);
            cms.CheckSignature(true);
            return (status, XDocument.Load(new MemoryStream(cms.ContentInfo.Content)).Root, null);
        }

        /// <summary>A check in the shape CHECK.WriteXml writes (windows-1251).</summary>
        static byte[] Check(int type, long num, int sub = 0, decimal sum = 0, string payForm = null, string retNum = null,
            string offlineNum = null, string prevHash = null)
        {
            var head = new StringBuilder($"<DOCTYPE>{type}</DOCTYPE>");
            if (type == 0 || type == 3) head.Append($"<DOCSUBTYPE>{sub}</DOCSUBTYPE>");
            head.Append($"<UID>{Guid.NewGuid()}</UID><TIN>34554362</TIN><ORGNM>ТОВ \"ЯЛВО-РІО\"</ORGNM><POINTNM>Магазин</POINTNM>"
                + $"<POINTADDR>Київ</POINTADDR><ORDERDATE>01032025</ORDERDATE><ORDERTIME>1200{num:00}</ORDERTIME><ORDERNUM>{num}</ORDERNUM>"
                + $"<CASHDESKNUM>1</CASHDESKNUM><CASHREGISTERNUM>{Reg}</CASHREGISTERNUM>");
            if (retNum != null) head.Append($"<ORDERRETNUM>{retNum}</ORDERRETNUM>");
            head.Append("<CASHIER>Іваненко Іван Іванович</CASHIER><VER>1</VER>");
            if (offlineNum != null) head.Append($"<ORDERTAXNUM>{offlineNum}</ORDERTAXNUM><OFFLINE>true</OFFLINE><PREVDOCHASH>{prevHash}</PREVDOCHASH>");
            string body = "";
            if (type < 100)
            {
                string s = sum.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                body = $"<CHECKTOTAL><SUM>{s}</SUM><RNDSUM>0.00</RNDSUM><NORNDSUM>{s}</NORNDSUM></CHECKTOTAL>";
                if (payForm != null)
                    body += $"<CHECKPAY><ROW ROWNUM=\"1\"><PAYFORMCD>{(payForm == "ГОТІВКА" ? 0 : 1)}</PAYFORMCD><PAYFORMNM>{payForm}</PAYFORMNM>"
                        + $"<SUM>{s}</SUM><PROVIDED>{s}</PROVIDED><REMAINS>0.00</REMAINS></ROW></CHECKPAY>"
                        + $"<CHECKTAX><ROW ROWNUM=\"1\"><TYPE>0</TYPE><NAME>ПДВ</NAME><LETTER>А</LETTER><PRC>20.00</PRC>"
                        + $"<TURNOVER>{s}</TURNOVER><SUM>0.00</SUM></ROW></CHECKTAX>";
            }
            return Encoding.GetEncoding(1251).GetBytes("<?xml version=\"1.0\" encoding=\"windows-1251\"?><CHECK xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" "
                + $"xsi:noNamespaceSchemaLocation=\"check01.xsd\"><CHECKHEAD>{head}</CHECKHEAD>{body}</CHECK>");
        }

        /// <summary>An offline check numbered per the contract (control number from the seed and key fields).</summary>
        static byte[] OfflineCheck(int type, long num, long session, long offNum, long seed, string prevHash, decimal sum = 0, string payForm = null)
        {
            string control = $"{seed},01032025,1200{num:00},{num},{Reg},1" + (type < 100 ? "," + sum.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "")
                + (prevHash != "" ? "," + prevHash : "");
            return Check(type, num, 0, sum, payForm, null, $"{session}.{offNum}.{FiscalDocument.Crc32(Encoding.UTF8.GetBytes(control))}", prevHash);
        }

        static string Hash(byte[] xml) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(xml)).ToLowerInvariant();

        static byte[] Package(params (byte[] Xml, X509Certificate2 Key)[] docs) =>
            docs.SelectMany(d => { byte[] s = Sign(d.Xml, d.Key); return BitConverter.GetBytes(s.Length).Concat(s); }).ToArray();

        [Fact]
        public void SignerWhoIsNoCashierIsRefused()
        {
            X509Certificate2 stranger = Key("9999999999");
            var (status, _, error) = Doc(Check(100, 1), stranger);
            Assert.Equal(403, status);
            Assert.StartsWith("Код помилки 3:", error);
            Assert.Empty(Cmd("Objects", stranger)["taxobjects"]);
        }

        [Fact]
        public void DocumentsOutOfShiftOrderAreRefused()
        {
            Assert.StartsWith("Код помилки 8:", Doc(Check(0, 1, sum: 10, payForm: "ГОТІВКА")).Error);
            var opened = Doc(Check(100, 1));
            Assert.Equal(200, opened.Status);
            Assert.NotNull(opened.Ticket.Element("OFFLINESESSIONID"));
            Assert.StartsWith("Код помилки 6:", Doc(Check(100, 2)).Error);
            Assert.StartsWith("Код помилки 9:", Doc(Check(0, 2, sum: 10, payForm: "ГОТІВКА"), Key("2345678901")).Error);
        }

        [Fact]
        public void WrongLocalNumberIsRefused()
        {
            Assert.Equal(200, Doc(Check(100, 1)).Status);
            Assert.StartsWith("Код помилки 10:", Doc(Check(0, 3, sum: 10, payForm: "ГОТІВКА")).Error);
            Assert.Equal(2, (long)Cmd("TransactionsRegistrarState")["nextlocalnum"]);
        }

        [Fact]
        public void ShiftTotalsAreComputedFromReceivedChecks()
        {
            Doc(Check(100, 1));
            string sale = Doc(Check(0, 2, sum: 120, payForm: "ГОТІВКА")).Ticket.Element("ORDERTAXNUM").Value;
            Doc(Check(0, 3, sum: 60, payForm: "КАРТКА"));
            Assert.Equal(200, Doc(Check(0, 4, sub: 1, sum: 30, payForm: "ГОТІВКА", retNum: sale)).Status);
            Assert.StartsWith("Код помилки 16:", Doc(Check(0, 5, sub: 1, sum: 30, payForm: "ГОТІВКА", retNum: "777")).Error);

            JObject totals = Cmd("LastShiftTotals");
            Assert.Equal(1, (int)totals["shiftstate"]);
            JToken real = totals["totals"]["real"], ret = totals["totals"]["ret"];
            Assert.Equal(180m, (decimal)real["sum"]);
            Assert.Equal(2, (int)real["orderscount"]);
            var pays = real["payform"].ToDictionary(p => (string)p["payformcode"], p => (decimal)p["sum"]);
            Assert.Equal(120m, pays["0"]);
            Assert.Equal(60m, pays["1"]);
            Assert.Equal(180m, (decimal)real["tax"][0]["turnover"]);
            Assert.Equal(30m, (decimal)ret["sum"]);
            Assert.Equal(1, (int)ret["orderscount"]);
        }

        [Fact]
        public void OfflinePackageIsTakenWithItsChainAndRefusedWithBrokenHash()
        {
            byte[] open = Check(100, 1);
            XElement ticket = Doc(open).Ticket;
            long session = (long)ticket.Element("OFFLINESESSIONID"), seed = (long)ticket.Element("OFFLINESEED");

            byte[] begin = OfflineCheck(102, 2, session, 1, seed, Hash(open));
            byte[] broken = OfflineCheck(0, 3, session, 2, seed, "00" + Hash(begin).Substring(2), 40, "ГОТІВКА");
            var (status, body) = Post("pck", Package((begin, cashier), (broken, cashier)));
            Assert.Equal(400, status);
            Assert.StartsWith("Код помилки 14:", Encoding.UTF8.GetString(body));

            byte[] sale = OfflineCheck(0, 3, session, 2, seed, Hash(begin), 40, "ГОТІВКА");
            byte[] end = OfflineCheck(103, 4, session, 3, seed, Hash(sale));
            (status, body) = Post("pck", Package((sale, cashier), (end, cashier)));
            Assert.Equal(200, status);
            var answer = JObject.Parse(Encoding.UTF8.GetString(body));
            Assert.NotEqual(session, (long)answer["OfflineSessionId"]);

            server.Stop();
            server = new Server(0, Path.Combine(dir, "state"));
            server.Start();
            JObject state = Cmd("TransactionsRegistrarState");
            Assert.Equal(5, (long)state["nextlocalnum"]);
            Assert.Equal((long)answer["OfflineSessionId"], (long)state["offlinesessionid"]);
            Assert.Equal(40m, (decimal)Cmd("LastShiftTotals")["totals"]["real"]["sum"]);
        }
    }
}
