// Tests of the fiscal logic (Logic.POSTerminal) through POSTerminalService and Store as the pages
// call them, against the fiscal server stand-in started by each test on a free port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Core;
using Core.DataIO;
using Core.Tests;
using FiscalServer;
using Logic.POSTerminal;
using Xunit;

namespace Logic.Tests
{
    /// <summary>Core set up once: settings, the local store, and the cashier (a registry cashier) signed in with the test's key.</summary>
    public class LogicFixture
    {
        /// <summary>
        /// One platform and one connection serve every test in the class; Begin reopens the local
        /// store on this connection with a new file each time.
        /// </summary>
        public readonly TestPlatform Platform = new TestPlatform();
        public readonly SQLiteConnection Connection = new SQLiteConnection();

        public LogicFixture()
        {
            // Config comes first, because KeyMaker writes into the platform's key folder and
            // Crypto.Init then scans it.
            Config.init(Platform, Connection, null);
            KeyMaker.Make(Path.Combine(Platform.SdcardCertFolder, "cashier.pfx"), "pwd", "3456789012", "Іваненко Іван Іванович");
            Crypto.Init(null, true, true);
            // Starting from CertNotValid makes an AuthCert that never calls back fail the assert;
            // the assert also needs the callback to run before AuthCert returns.
            POSClientErrorCode result = POSClientErrorCode.CertNotValid;
            Authentication.AuthCert(Crypto.SecretKeys[0], "pwd", (error, obj) => result = error);
            Assert.Equal(POSClientErrorCode.Ok, result);
        }
    }

    /// <summary>
    /// The fixture is built once for the class, while xUnit makes a new instance for each test, so
    /// each test gets its own server, state folder and local store; Dispose stops that server.
    /// </summary>
    public class TerminalTests : IClassFixture<LogicFixture>, IDisposable
    {
        const long Reg = 4000000001;
        /// <summary>
        /// The server keeps its state here; Restart passes the same folder, so documents and shift
        /// state survive a restart.
        /// </summary>
        readonly string stateDir = Path.Combine(Path.GetTempPath(), "logic-fs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// POSTerminalService keeps static state such as TaxObjectItem, CashRegisterItem, RROState
        /// and HistoryChecks from one test to the next, which is why Begin sets it all again.
        /// </summary>
        readonly POSTerminalService service = POSTerminalService.Instance();
        readonly LogicFixture fx;
        Server server;
        /// <summary>
        /// Set by every Begin; the last test reads it after a second Begin to see the server's
        /// state on entering the register.
        /// </summary>
        RequestStatusRRO entered;

        public TerminalTests(LogicFixture fx)
        {
            this.fx = fx;
            // Port 0 lets the system pick a free port; Restart reuses server.Port to come back at
            // the same address.
            server = new Server(0, stateDir);
            server.Start();
            // Must be set before Begin, because all of Begin's calls go to this URL.
            Config.Values["FiscalServerUrl"] = server.BaseUrl;
            Begin();
        }

        /// <summary>A fresh local store read as at sign-in; the outlet and register are picked as the pages pick them.</summary>
        void Begin()
        {
            // A new file name makes LocalStore.init open an empty store, so no checks from an
            // earlier test or an earlier Begin are loaded.
            Config.Values["DBFile"] = Guid.NewGuid().ToString("N") + ".db3";
            LocalStore.init(fx.Connection);
            // Calls in Begin must reach the server, so offline mode left on by a previous test is
            // cleared.
            service.OfflineMode = false;
            Load();
            // Single fails unless the server offers exactly one outlet.
            TaxObjectItem outlet = ((ResponseObjects)Call((ok, off) => service.GetAvailableObjects(ok, off)).Response).TaxObjects.Single();
            POSTerminalService.TaxObjectItem = outlet;
            RequestStatusRRO state = entered = State();
            // The offline data and both counters start from the server's state; a null
            // OfflineNextLocalNum starts offline numbering at 1.
            service.OfflineData.RROState = state;
            POSTerminalService.SetNextCheckNum(state.NextLocalNum);
            POSTerminalService.SetNextOfflineCheckNum(state.OfflineNextLocalNum ?? 1);
            // Single fails unless exactly one registrar has this fiscal number.
            POSTerminalService.CashRegisterItem = outlet.TransactionsRegistrars.Single(r => r.NumFiscal == Reg);
        }

        public void Dispose()
        {
            server.Stop();
        }

        void Load()
        {
            // The callback's bool is an error flag: it must be false, and it must arrive within 30
            // seconds.
            var done = new TaskCompletionSource<bool>();
            service.LoadChecks((error, obj) => done.TrySetResult(error));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
            Assert.False(done.Task.Result);
        }

        /// <summary>Runs a call and waits for its answer; when the server cannot be reached, the user agrees to go offline if goOffline.</summary>
        POSTerminalResponseObjects Call(Action<LoadDataDelegate, OfflineRequestDelegate> call, bool goOffline = false)
        {
            var done = new TaskCompletionSource<POSTerminalResponseObjects>();
            // TrySetResult keeps the first answer and ignores later ones. When the server can't be
            // reached and the test agreed to go offline, answer runs with offline mode on, and
            // done is completed by the answer that call gives later. Otherwise the offline
            // callback's own response is returned.
            call(res => done.TrySetResult(res), (res, answer) =>
            {
                if (goOffline && answer != null)
                {
                    service.OfflineMode = true;
                    answer();
                }
                else
                    done.TrySetResult(res);
            });
            // A call that never answers fails after 60 seconds instead of hanging.
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)));
            return done.Task.Result;
        }

        RequestStatusRRO State() => (RequestStatusRRO)Call((ok, off) => service.GetRequestStatusRRO(ok, Reg, off)).Response;

        ShiftTotals Totals() => ((RequestLastShiftTotals)Call((ok, off) => service.GetRequestLastShiftTotals(ok, Reg, off)).Response).Totals;

        /// <summary>
        /// Read again on each use, so every lambda takes the number left by the last Fiscalize.
        /// </summary>
        static long Next => POSTerminalService.GetNextCheckNum();

        /// <summary>As the pages do on OK: the next number follows the ticket, the document is saved with its fiscal number and XML.</summary>
        TICKET Fiscalize(Action<LoadDataDelegate, OfflineRequestDelegate> send, bool goOffline = false)
        {
            POSTerminalResponseObjects res = Call(send, goOffline);
            // On failure the response message is shown.
            Assert.True(res.StatusCode == HttpStatusCode.OK, res.Message);
            TICKET ticket = (TICKET)res.Response;
            // A ticket with ORDERNUM "101", for example, sets the next number to 102; later
            // asserts check that this equals the server's NextLocalNum.
            POSTerminalService.SetNextCheckNum(Convert.ToInt64(ticket.ORDERNUM) + 1);
            // Only checks are saved here; the Z report is saved in its own test. After SaveCheck,
            // Saved can find the check in HistoryChecks by its fiscal number.
            if (res.RequestDocument is CHECK check)
            {
                check.CHECKHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
                check.XML = ticket.XML;
                service.SaveCheck(check, null);
            }
            return ticket;
        }

        TICKET OpenShift()
        {
            TICKET ticket = Fiscalize((ok, off) => service.OpenShift(ok, off, Next));
            // Opening records the Opened state along with the offline session id and seed; the
            // offline tests read those back from RROState.
            POSTerminalService.RROState.ShiftState = CashRegisterState.Opened;
            POSTerminalService.RROState.OfflineSessionId = ticket.OFFLINESESSIONID;
            POSTerminalService.RROState.OfflineSeed = ticket.OFFLINESEED;
            return ticket;
        }

        /// <summary>
        /// One unit of ware 7 under tax letter А, priced at cost, so the line total equals cost.
        /// </summary>
        static List<CHECKBODY> Wares(decimal cost) =>
            new List<CHECKBODY> { new CHECKBODY { CODE = "7", NAME = "Сир", AMOUNT = "1", _PRICECHECK = cost, _COST = cost, LETTER = "А" } };

        /// <summary>
        /// The cash is fully provided. The card entry carries one payment system and defaults to 0,
        /// so Pays(x) pays everything in cash.
        /// </summary>
        static Dictionary<string, CHECKPAY> Pays(decimal cash, decimal card = 0) => new Dictionary<string, CHECKPAY>
        {
            { "ГОТІВКА", new CHECKPAY { _SUM = cash, _SUMPROVIDED = cash } },
            { "КАРТКА", new CHECKPAY { _SUM = card, PAYSYS = new[] { new PAYSYS() } } }
        };

        /// <summary>
        /// The cash paid equals the check sum, so a sale has no rounding.
        /// </summary>
        TICKET Sale(decimal cash, bool goOffline = false) =>
            Fiscalize((ok, off) => service.SendFiscalCheck(ok, off, Next, Wares(cash), Pays(cash), cash), goOffline);

        /// <summary>
        /// Single fails if the ticket's check was not saved, or was saved twice.
        /// </summary>
        CHECK Saved(TICKET ticket) => POSTerminalService.HistoryChecks.Single(c => c.CHECKHEAD.ORDERTAXNUM == ticket.ORDERTAXNUM);

        /// <summary>
        /// Lowercase hex of the SHA-256, the form that PREVDOCHASH is compared in.
        /// </summary>
        static string Hash(byte[] xml) => Convert.ToHexString(SHA256.HashData(xml)).ToLowerInvariant();

        [Fact]
        public void OpenShiftIsRegisteredWithTheOfflineSession()
        {
            long num = Next;
            TICKET ticket = OpenShift();
            // Opening the shift takes the number that was next before it.
            Assert.Equal(num.ToString(), ticket.ORDERNUM);
            Assert.NotNull(ticket.OFFLINESESSIONID);
            Assert.NotNull(ticket.OFFLINESEED);
            Assert.Equal((int)POSCheckDocumentType.OpenShift, Saved(ticket).CHECKHEAD.DOCTYPE);
            RequestStatusRRO state = State();
            Assert.Equal(CashRegisterState.Opened, state.ShiftState);
            Assert.Equal(ticket.ORDERTAXNUM, state.OpenShiftFiscalNum);
            // The +1 that Fiscalize applied matches the server's count.
            Assert.Equal(state.NextLocalNum, Next);

            // A second open in the same shift is refused with BadRequest and ShiftAlreadyOpened.
            POSTerminalResponseObjects again = Call((ok, off) => service.OpenShift(ok, off, Next));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal(POSServerErrorCode.ShiftAlreadyOpened, again.ServerErrorCode);
        }

        [Fact]
        public void SaleTakesTheCatalogueTaxRateAndTheRoundedSum()
        {
            OpenShift();
            // The catalogue entry holds the 20% rate. The sold line carries only its letter, so
            // the rate on the check comes from AddWares.
            service.AddWares(new CHECKBODY { CODE = "7", NAME = "Сир", LETTER = "А", LETTER_PRC = 20 }, null);
            var pays = Pays(100, 20);
            // 100 paid in cash and 20 by card makes 120.00 in all, against a line sum of 120.03.
            TICKET ticket = Fiscalize((ok, off) => service.SendFiscalCheck(ok, off, Next, Wares(120.03m), pays, 120.00m));

            CHECK check = Saved(ticket);
            // The rounding is the difference: 120.03 − 120.00 = 0.03.
            Assert.Equal("0.03", check.CHECKTOTAL.RNDSUM);
            CHECKTAX tax = Assert.Single(check.CHECKTAX);
            // Tax is counted on the unrounded turnover: 120.03 × 20 / 120 = 20.005, which comes
            // out as 20.01.
            Assert.Equal(("А", 20m, 120.03m, 20.01m), (tax.LETTER, tax._PRC, tax._TURNOVER, tax._SUM));
            ShiftTotals totals = Totals();
            // The shift totals take the paid sum of 120.00, with cash 100 under form 0 and card 20
            // under form 1.
            Assert.Equal((120.00m, 1), (totals.Real.Sum, totals.Real.OrdersCount));
            Assert.Equal(new[] { ("0", 100m), ("1", 20m) }, totals.Real.PayForm.Select(p => (p.PayFormCd, p.Sum)).OrderBy(p => p.Item1));
            Assert.Equal(20.01m, Assert.Single(totals.Real.Tax).Sum);
        }

        [Fact]
        public void ReturnNamesTheSaleAndAnUnknownSaleIsRefused()
        {
            OpenShift();
            TICKET sale = Sale(100);
            // The return names the sale by its fiscal number, which the saved check keeps as
            // ORDERRETNUM.
            TICKET ret = Fiscalize((ok, off) => service.SendExpenseCheck(ok, off, Next, Wares(40), Pays(40), sale.ORDERTAXNUM, 40));
            Assert.Equal(sale.ORDERTAXNUM, Saved(ret).CHECKHEAD.ORDERRETNUM);
            Assert.Equal((40m, 1), (Totals().Ret.Sum, Totals().Ret.OrdersCount));

            // No sale has fiscal number 999999, so the server refuses the return.
            POSTerminalResponseObjects refused = Call((ok, off) => service.SendExpenseCheck(ok, off, Next, Wares(5), Pays(5), "999999", 5));
            Assert.Equal(POSServerErrorCode.DocumentNotFound, refused.ServerErrorCode);
            // The same code can be read back from the message text.
            Assert.Equal(POSServerErrorCode.DocumentNotFound, POSTerminalService.GetServerErrorCode(refused.Message));
        }

        [Fact]
        public void StornoCancelsTheLastCheck()
        {
            OpenShift();
            Sale(10);
            CHECK last = Saved(Sale(25));
            // The last check of the shift is the sale of 25.
            Assert.Equal(last.CHECKHEAD.ORDERNUM, Store.GetLastShiftCheckNum());

            Fiscalize((ok, off) => service.SendStornoCheck(ok, off, Next, last.CHECKHEAD.ORDERTAXNUM));
            // The server records the storno; locally the check is flagged and updated so that
            // GetCashSum leaves it out.
            last.CHECKHEAD.STORNO = true;
            Store.UpdateCheck(last);

            // Only the sale of 10 remains in the server totals.
            Assert.Equal((10m, 1), (Totals().Real.Sum, Totals().Real.OrdersCount));
            Assert.Equal(10m, Store.GetCashSum());
        }

        [Fact]
        public void CashIssueAndServiceDocumentsCountInTheCashSum()
        {
            OpenShift();
            // Of this 350, only the 300 paid in cash counts towards the cash sum.
            Fiscalize((ok, off) => service.SendFiscalCheck(ok, off, Next, Wares(350), Pays(300, 50), 350));
            TICKET sale = Sale(10);
            Fiscalize((ok, off) => service.SendExpenseCheck(ok, off, Next, Wares(20), Pays(20), sale.ORDERTAXNUM, 20));
            Fiscalize((ok, off) => service.SendServiceIntroductionCheck(ok, off, Next, new List<CHECKBODY> { new CHECKBODY { COST = "200" } }));
            Fiscalize((ok, off) => service.SendServiceIssuanceCheck(ok, off, Next, new List<CHECKBODY> { new CHECKBODY { COST = "30" } }));
            var body = new List<CHECKBODY> { new CHECKBODY { _COST = 50, CODE = "1", NAME = "Видача готівки", AMOUNT = "0", PRICE = "0", RECIPIENTNM = "Петренко" } };
            var pay = new Dictionary<string, CHECKPAY> { { "ГОТІВКА", new CHECKPAY { PAYFORMNM = "ГОТІВКА", _SUM = 50 } } };
            // The commission is passed as text and comes back as 1.50 in the totals.
            Fiscalize((ok, off) => service.SendCashIssuanceCheck(ok, off, Next, body, pay, "1.50"));

            // cash of sales 310, returned 20, deposited 200, issued 30 and 50
            Assert.Equal(410m, Store.GetCashSum());
            // The cash sum above is 310 − 20 + 200 − 30 − 50 = 410. The server totals keep service
            // input, service output and cash issuance apart from sales.
            ShiftTotals totals = Totals();
            Assert.Equal((200m, 30m), (totals.ServiceInput, totals.ServiceOutput));
            Assert.Equal((50m, 1.50m, 1), (totals.Cash.Sum, totals.Cash.Commission, totals.Cash.OrdersCount));
        }

        [Fact]
        public void ZReportOfTheServerTotalsIsRegisteredAndTheShiftCloses()
        {
            OpenShift();
            Sale(70);
            var totals = (RequestLastShiftTotals)Call((ok, off) => service.GetRequestLastShiftTotals(ok, Reg, off)).Response;
            // The Z report is built from the server's totals and the next number; the sale of 70
            // is its only realization.
            ZREP zrep = service.GetObjZrep(Next, totals);
            Assert.Equal((70m, 1), (zrep.ZREPREALIZ._SUM, zrep.ZREPREALIZ.ORDERSCNT));

            POSTerminalResponseObjects reg = Call((ok, off) => service.RegisterZRep(ok, off, zrep));
            TICKET ticket = Assert.IsType<TICKET>(reg.Response);
            zrep.ZREPHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
            zrep.XML = ticket.XML;
            // Saved by hand, because Fiscalize saves only checks; the next number is set the same
            // way Fiscalize sets it.
            service.SaveZRep(zrep, null);
            POSTerminalService.SetNextCheckNum(Convert.ToInt64(ticket.ORDERNUM) + 1);
            // A second Z report in the same shift is refused.
            Assert.Equal(POSServerErrorCode.VZREP_EXIST_NOT_COMPLETED_ZREPS_THIS_CASREG,
                Call((ok, off) => service.RegisterZRep(ok, off, service.GetObjZrep(Next, totals))).ServerErrorCode);

            // Closing takes the number after the Z report.
            Fiscalize((ok, off) => service.CloseShift(ok, off, Next));
            RequestStatusRRO state = State();
            Assert.Equal(CashRegisterState.Closed, state.ShiftState);
            Assert.True(state.ZRepPresent);
            // The saved Z report is the only one in history and carries the registered fiscal
            // number.
            Assert.Equal(ticket.ORDERTAXNUM, Assert.Single(POSTerminalService.HistoryZrep).ZREPHEAD.ORDERTAXNUM);
            // Once the shift is closed, a Z report is refused because no shift is open.
            Assert.Equal(POSServerErrorCode.VZREP_SHIFT_NOT_OPENED,
                Call((ok, off) => service.RegisterZRep(ok, off, service.GetObjZrep(Next, totals))).ServerErrorCode);
        }

        void Restart()
        {
            // The same port and state folder keep the client's URL working and let the server
            // remember the shift and its documents.
            server = new Server(server.Port, stateDir);
            server.Start();
            // Taken from the restarted server, so sending resumes at the number that server
            // expects.
            POSTerminalService.RROState.NextLocalNumForSend = State().NextLocalNum;
        }

        [Fact]
        public void OfflineDocumentsChainTheirHashesAndGoOnlineInOnePackage()
        {
            OpenShift();
            CHECK online = Saved(Sale(10));
            // Session and seed are kept from before going offline, to rebuild the expected fiscal
            // numbers.
            long session = POSTerminalService.RROState.OfflineSessionId.Value, seed = POSTerminalService.RROState.OfflineSeed.Value;
            // With the server down, the next two sales can only go offline, which goOffline agrees
            // to.
            server.Stop();
            Sale(20, goOffline: true);
            Sale(30, goOffline: true);

            Assert.True(service.OfflineMode);
            List<CHECK> docs = POSTerminalService.HistoryChecks.Where(c => c.CHECKHEAD.OFFLINE).OrderBy(c => c.CHECKHEAD.ORDERNUM).ToList();
            // Going offline adds a document of its own ahead of the two sales, so three offline
            // documents follow the online sale.
            Assert.Equal(new[] { 102, 0, 0 }, docs.Select(c => c.CHECKHEAD.DOCTYPE));
            for (int i = 0; i < docs.Count; i++)
            {
                CHECKHEAD head = docs[i].CHECKHEAD;
                // Numbering runs on without a gap: online sale n, then n+1, n+2 and n+3.
                Assert.Equal(online.CHECKHEAD.ORDERNUM + 1 + i, head.ORDERNUM);
                // An offline fiscal number is the session, the position counted from 1, and the
                // control number worked out from the document XML and the seed. The second
                // document, for example, gets the session, then 2, then its control number.
                Assert.Equal($"{session}.{i + 1}.{FiscalDocument.Parse(docs[i].XML).ControlNumber(seed)}", head.ORDERTAXNUM);
                // Each document holds the hash of the XML before it; the first offline one chains
                // to the last online sale.
                Assert.Equal(Hash(i == 0 ? online.XML : docs[i - 1].XML), head.PREVDOCHASH);
            }

            Restart();
            // Run sends the offline documents and reports true on success.
            Assert.True(new ReturnToOnline().Run(null));
            Assert.False(service.OfflineMode);
            RequestStatusRRO state = State();
            Assert.Equal(state.NextLocalNum, Next);
            // The server has begun a new offline session.
            Assert.NotEqual(session, state.OfflineSessionId);
            Assert.Equal(state.OfflineSessionId, POSTerminalService.RROState.OfflineSessionId);
            Assert.Equal(103, POSTerminalService.HistoryChecks.OrderBy(c => c.CHECKHEAD.ORDERNUM).Last().CHECKHEAD.DOCTYPE);
            Sale(5);
            // 10 + 20 + 30 + 5 = 65, so the offline sales count in the shift.
            Assert.Equal(65m, Totals().Real.Sum);
        }

        [Fact]
        public void RefusedOfflineSessionIsAServerDataErrorAndCanBeDeleted()
        {
            OpenShift();
            server.Stop();
            // Changing the seed makes every control number disagree with the server's.
            POSTerminalService.RROState.OfflineSeed++;
            Sale(20, goOffline: true);

            Restart();
            // The refusal surfaces as a ServerDataError carrying InvalidOfflineNum.
            ServerDataError error = Assert.Throws<ServerDataError>(() => new ReturnToOnline().Run(null));
            Assert.Equal(POSServerErrorCode.InvalidOfflineNum, error.Code);
            // The user agrees to delete the offline session's data, as the main page asks.
            Store.DeleteOfflineSessionData(POSTerminalService.RROState.NextLocalNumForSend, Reg, POSTerminalService.RROState.OfflineSessionId);
            service.OfflineMode = false;
            // After both flags are reset, numbering matches the server again and a new sale goes
            // through.
            service.OfflineData.BeginOfflineDocID = null;
            Assert.DoesNotContain(POSTerminalService.HistoryChecks, c => c.CHECKHEAD.OFFLINE);
            Assert.Equal(State().NextLocalNum, Next);
            Sale(5);
        }

        [Fact]
        public void NumberingGoesOnAfterARestartAndAMissingDocumentIsFetched()
        {
            OpenShift();
            TICKET first = Sale(10);
            // Load reads the checks again from the local store. The next number, the register and
            // both saved checks (the opening and the sale) must stay as they were.
            long next = Next;
            Load();
            Assert.Equal(next, Next);
            Assert.Equal(Reg, POSTerminalService.CashRegisterItem.NumFiscal);
            Assert.Equal(2, POSTerminalService.HistoryChecks.Count);
            Sale(15);

            CHECK sale = Saved(first);
            // The sale is removed from the store and from history, then fetched from the server by
            // its ORDERNUM.
            Store.DeleteCheck(sale.idData);
            POSTerminalService.HistoryChecks.Remove(sale);
            Assert.True(service.ProcessCheckByNum(sale.CHECKHEAD.ORDERNUM, Reg));
            CHECK fetched = Saved(first);
            // The fetched copy carries the same XML and sum as the deleted one.
            Assert.Equal(sale.XML, fetched.XML);
            Assert.Equal(10m, fetched.CHECKTOTAL._SUM);
            // No document has the next number yet, so nothing can be fetched.
            Assert.False(service.ProcessCheckByNum(Next, Reg));
        }

        [Fact]
        public void OfflineSessionLeftOpenOnTheServerIsEndedOnEnteringTheRegister()
        {
            OpenShift();
            server.Stop();
            Sale(20, goOffline: true);
            Restart();
            // Another terminal sent the session's documents but not its end; this one starts afresh.
            byte[] package = POSTerminalService.HistoryChecks.Where(c => c.CHECKHEAD.OFFLINE).OrderBy(c => c.CHECKHEAD.ORDERNUM)
                .SelectMany(c => { byte[] signed = Crypto.Sign(c.XML); return BitConverter.GetBytes(signed.Length).Concat(signed); }).ToArray();
            Assert.True(new HttpClient().PostAsync(server.BaseUrl + "/pck", new ByteArrayContent(package)).Result.IsSuccessStatusCode);
            // Begin opens a new empty local store, so this terminal holds none of the session's
            // documents.
            Begin();
            // The server received two documents, the going-offline one and the sale, so its next
            // offline number is 3.
            Assert.Equal(3, entered.OfflineNextLocalNum);
            long? session = entered.OfflineSessionId;

            var done = new TaskCompletionSource<bool>();
            // Ends the open offline session from the state read on entry; the first callback
            // reports success, the second failure.
            ReturnToOnline.SendDocForEndOffline(DateTime.Now, entered.NextLocalNum, () => done.TrySetResult(true), () => done.TrySetResult(false));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)) && done.Task.Result);
            RequestStatusRRO state = State();
            // Once the session is ended, the server starts offline numbering again at 1 under a
            // new session.
            Assert.Equal(1, state.OfflineNextLocalNum);
            Assert.NotEqual(session, state.OfflineSessionId);
            Assert.Equal(state.NextLocalNum, Next);
            Sale(5);
        }
    }
}
