/*
 * Talks to the fiscal server and keeps the cash register's working state for the pages. Public
 * methods build a check or Z-report, run the request on a pool thread through Run, and report back
 * through the success or offline callback. When the server cannot be reached, documents are made
 * offline locally. Each gets a CRC-based offline fiscal number and a hash over the previous
 * document's XML. Numbering and offline state sit in the static OfflineSessionData and are written
 * to the local store after each change, and LoadChecks fills history, catalogue and that state
 * from the store. SendPackage and MakeOfflineEnd serve the later upload of offline documents.
 */
using Core;
using Core.DataIO;
using Core.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// The terminal's work with the fiscal server at the settings' FiscalServerUrl (signed commands
    /// to .../cmd, signed documents to .../doc, offline packages to .../pck) and the state the pages
    /// share. The state is static; the register's numbering and offline state live in
    /// OfflineSessionData, which is kept in the local store.
    /// </summary>
    public class POSTerminalService
    {
        /// <summary>
        /// Given as the offline message for a return whose original check this terminal does not
        /// keep, in place of the no-connection text.
        /// </summary>
        public const string OFFLINE_RETCHECK_MSG = "У режимі офлайн повернення можливе лише за чеком, виданим на цьому ПРРО.";
        public const string BEGIN_OFFLINE_SESSION = "Розпочато роботу в режимі офлайн. Документи буде передано на фіскальний сервер після відновлення зв'язку.";
        /// <summary>
        /// Prefixed to the exception's message when the server cannot be reached; the trailing
        /// space separates the two.
        /// </summary>
        private const string NO_CONNECTION = "Відсутній зв'язок з фіскальним сервером. ";

        /// <summary>
        /// The one instance; static methods such as CheckCanCreate read its OfflineMode, so that
        /// flag is shared by every caller.
        /// </summary>
        private static readonly POSTerminalService _instance = new POSTerminalService();
        /// <summary>
        /// Shared by every request. The client's own timeout is switched off, so only the handler's
        /// 30-second DefaultTimeout limits a request.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new TimeoutHandler { DefaultTimeout = TimeSpan.FromSeconds(30), InnerHandler = new HttpClientHandler() }) { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Serialises MakeOffline, which several pool threads started by Run can reach at once, so
        /// the begin document and the offline local numbers are not taken twice.
        /// </summary>
        private static readonly object DocLock = new object();
        private static TransactionsRegistrarItem _cashRegisterItem;

        public static POSTerminalService Instance()
        {
            return _instance;
        }

        #region Shared state

        /// <summary>
        /// Should be set before CashRegisterItem, whose setter copies the current value into the
        /// offline state.
        /// </summary>
        public static TaxObjectItem TaxObjectItem { get; set; }

        /// <summary>The register at work; setting one also makes it the register of the offline state.</summary>
        public static TransactionsRegistrarItem CashRegisterItem
        {
            get { return _cashRegisterItem; }
            set
            {
                _cashRegisterItem = value;
                // A null register leaves the offline state untouched, so the last register and tax
                // object stay in it.
                if (value != null)
                {
                    OfflineSessionData.RRO = value;
                    OfflineSessionData.TaxObject = TaxObjectItem;
                }
            }
        }

        /// <summary>
        /// Starts with an empty RROState, so RROState and the numbering methods work before
        /// LoadChecks replaces the object with the stored one.
        /// </summary>
        public static OfflineSessionData OfflineSessionData { get; set; } = new OfflineSessionData { RROState = new RequestStatusRRO() };

        /// <summary>The register's state; NextLocalNum and OfflineNextLocalNum are the next numbers to use.</summary>
        public static RequestStatusRRO RROState
        {
            get { return OfflineSessionData.RROState; }
            set { OfflineSessionData.RROState = value; }
        }

        public static ResponseObjects AvailableObjects { get; set; }
        public static List<TransactionsRegistrarItem> ClosedTaxItems { get; set; } = new List<TransactionsRegistrarItem>();
        /// <summary>
        /// History and catalogue lists are replaced wholesale by LoadChecks. PrevDocHash and
        /// LocalTotals search them.
        /// </summary>
        public static List<CHECK> HistoryChecks { get; set; } = new List<CHECK>();
        public static List<ZREP> HistoryZrep { get; set; } = new List<ZREP>();
        public static List<CHECKBODY> NomenclatureWares { get; set; } = new List<CHECKBODY>();
        public static bool ViewClosed { get; set; }
        public static HashSet<string> ExciseLabelHashSet { get; } = new HashSet<string>();
        public static bool StopReturnToOnline { get; set; }
        public static bool RunningReturnToOnline { get; set; }

        /// <summary>
        /// Run and CheckCanCreate read this flag to choose the offline path.
        /// </summary>
        public bool OfflineMode { get; set; }
        public OfflineSessionData OfflineData => OfflineSessionData;
        public TransactionsRegistrarItem RRO => OfflineSessionData.RRO;
        public bool CannotSwitchToOffline { get; set; }
        public string ServerDataErrorMessage { get; set; }

        #endregion

        #region Numbering

        public static long GetNextCheckNum()
        {
            // Gives 1 when there is no state or no number held.
            return RROState?.NextLocalNum ?? 1;
        }

        public static void SetNextCheckNum(long num)
        {
            // Every change is saved at once together with the whole offline state, so a restart
            // resumes from the same number.
            RROState.NextLocalNum = num;
            Store.SaveOfflineData(OfflineSessionData);
        }

        public static void SetNextOfflineCheckNum(long num)
        {
            // The offline counter moves only here; MakeOfflineDoc calls this after each offline
            // document.
            RROState.OfflineNextLocalNum = num;
            Store.SaveOfflineData(OfflineSessionData);
        }

        /// <summary>The offline local number of an offline fiscal number "session.local.control"; 0 if it is none.</summary>
        public static long ParseLocalOfflineNum(string offlineTaxNum)
        {
            // Example: "7.42.123" gives 42. A null string gives 0, as does one without exactly
            // three dot-separated parts or with a non-number in the middle.
            string[] parts = (offlineTaxNum ?? "").Split('.');
            return parts.Length == 3 && long.TryParse(parts[1], out long num) ? num : 0;
        }

        /// <summary>
        /// Whether a document may be made now: not on a closed register, and offline only with the
        /// offline session's id and seed and within its allowed duration (hours, 0 for no limit).
        /// </summary>
        public static bool CheckCanCreate(out string errorMessage, out string errorDetail)
        {
            errorMessage = errorDetail = "";
            // A closed register blocks documents in either mode; online, nothing else is checked.
            if (CashRegisterItem?.Closed == true)
            {
                errorMessage = "ПРРО закрито.";
                return false;
            }
            if (!_instance.OfflineMode)
                return true;
            // Offline fiscal numbers are built from the session id and seed, so without both none
            // can be made.
            if (RROState?.OfflineSessionId == null || RROState.OfflineSeed == null)
            {
                errorMessage = "Не отримано реквізити офлайн сесії.";
                errorDetail = " Робота в режимі офлайн можлива після відкриття зміни в режимі онлайн.";
                return false;
            }
            // The session's start is the creation time of the stored offline begin document. If
            // that document is not in history, the duration is not checked.
            CHECK begin = HistoryChecks.Find(x => OfflineSessionData.BeginOfflineDocID != null && x.idData == OfflineSessionData.BeginOfflineDocID);
            // Example: with a duration of 24 and a begin document created at 08:00, documents are
            // refused from 08:00 the next day. A duration of 0 or none skips the check.
            if (begin != null && RROState.OfflineSessionDuration > 0 && begin.CHECKHEAD.DtCreate.AddHours(RROState.OfflineSessionDuration.Value) < DateTime.Now)
            {
                errorMessage = "Перевищено допустиму тривалість офлайн сесії.";
                errorDetail = " Для продовження роботи необхідно відновити зв'язок з фіскальним сервером.";
                return false;
            }
            return true;
        }

        #endregion

        #region Server

        public static POSServerErrorCode? GetServerErrorCode(string message)
        {
            // Reads the first number after the "Код помилки" text, so "... Код помилки 9 ..."
            // gives code 9. Without that text the result is null, and Post falls back to
            // UnknownError.
            Match match = Regex.Match(message ?? "", @"Код помилки (\d+)");
            return match.Success ? (POSServerErrorCode)int.Parse(match.Groups[1].Value) : (POSServerErrorCode?)null;
        }

        /// <summary>Posts the body; the answer is read when it is OK, else the server's error is kept. Throws when the server cannot be reached.</summary>
        private static POSTerminalResponseObjects Post(string name, byte[] body, Func<byte[], object> read)
        {
            // A trailing slash on FiscalServerUrl is trimmed, so the name is joined with exactly
            // one slash.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ((string)Config.Values["FiscalServerUrl"]).TrimEnd('/') + "/" + name) { Content = new ByteArrayContent(body) })
            // Sent off the caller's context: ReturnToOnline runs on the main thread, where the
            // handler's await would wait for that very thread.
            using (HttpResponseMessage response = Task.Run(() => Client.SendAsync(request)).GetAwaiter().GetResult())
            {
                // The body is read for every status: on OK it is the answer, otherwise it is the
                // error text.
                byte[] answer = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                POSTerminalResponseObjects res = new POSTerminalResponseObjects { StatusCode = response.StatusCode };
                // Only status 200 goes through read. Any other status keeps the body as Message
                // with a parsed code or UnknownError, and does not throw.
                if (response.StatusCode == HttpStatusCode.OK)
                    res.Response = read(answer);
                else
                {
                    res.Message = Encoding.UTF8.GetString(answer);
                    res.ServerErrorCode = GetServerErrorCode(res.Message) ?? POSServerErrorCode.UnknownError;
                }
                return res;
            }
        }

        private static POSTerminalResponseObjects Command<T>(POSTerminalCall call)
        {
            // The call is serialized to JSON, signed by Crypto.Sign and posted to cmd; an OK
            // answer is read back as JSON of type T.
            return Post("cmd", Crypto.Sign(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(call))),
                answer => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(answer)));
        }

        private static bool IsNoConnection(Exception ex)
        {
            // HttpClient raises these when the server cannot be reached or a request is cut off by
            // a timeout or cancellation. Run treats only these as going offline.
            return ex is HttpRequestException || ex is TimeoutException || ex is TaskCanceledException;
        }

        /// <summary>
        /// Runs the call off the caller's thread and hands its result to success. When the server
        /// cannot be reached, offline gets the message and, for a call with an offline form, the
        /// answer that runs that form; in offline mode the offline form runs straight away.
        /// </summary>
        private void Run(LoadDataDelegate success, OfflineRequestDelegate offline, Func<POSTerminalResponseObjects> call,
            Func<POSTerminalResponseObjects> offlineCall = null, string offlineMessage = null)
        {
            // success and offline are invoked on this pool thread, not on the caller's thread.
            Task.Run(() =>
            {
                POSTerminalResponseObjects res;
                try
                {
                    // In offline mode, a call with an offline form skips the network; a call
                    // without one still tries the server.
                    res = OfflineMode && offlineCall != null ? offlineCall() : call();
                }
                catch (Exception ex) when (IsNoConnection(ex))
                {
                    // A 503 answer carries offlineMessage, or else the no-connection text followed
                    // by the exception's message.
                    res = new POSTerminalResponseObjects { StatusCode = HttpStatusCode.ServiceUnavailable, Message = offlineMessage ?? NO_CONNECTION + ex.Message };
                    // The offline callback decides what happens next. The answer it receives
                    // reruns Run with the offline form as the call, so success then gets the
                    // offline result. With no offline form the answer is null and success is not
                    // called for this request.
                    offline?.Invoke(res, offlineCall == null ? (OfflineAnswerDelegate)null : () => Run(success, offline, offlineCall, offlineCall));
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and handed to success as a 500 with the
                    // exception's message, so callers must check StatusCode.
                    Logger.LogException("POSTerminalService.Run", ex);
                    res = new POSTerminalResponseObjects { StatusCode = HttpStatusCode.InternalServerError, Message = ex.Message };
                }
                success?.Invoke(res);
            });
        }

        public void GetAvailableObjects(LoadDataDelegate success, OfflineRequestDelegate offline)
        {
            // This call has no offline form, so without a connection the offline callback gets a
            // null answer.
            Run(success, offline, () => Command<ResponseObjects>(new POSTerminalCall("Objects")));
        }

        public void GetRequestStatusRRO(LoadDataDelegate success, long numFiscal, OfflineRequestDelegate offline)
        {
            Run(success, offline, () => Command<RequestStatusRRO>(new POSTerminalCall("TransactionsRegistrarState", numFiscal.ToString())));
        }

        public void GetRequestStatusRRO(LoadDataDelegate success, long numFiscal, long? offlineSessionId, long? offlineSeed, OfflineRequestDelegate offline)
        {
            // This form also sends the locally held offline session id and seed along with the
            // register's fiscal number.
            Run(success, offline, () => Command<RequestStatusRRO>(new POSTerminalCall("TransactionsRegistrarState", numFiscal.ToString(), offlineSessionId, offlineSeed)));
        }

        /// <summary>The offline register's state from the server, or null when it cannot be had.</summary>
        public RequestStatusRRO GetStatusRRO()
        {
            try
            {
                // Runs synchronously on the caller's thread. Any failure, such as no register
                // being set or no connection, is logged and gives null, as does an answer that is
                // not a RequestStatusRRO.
                return Command<RequestStatusRRO>(new POSTerminalCall("TransactionsRegistrarState", RRO.NumFiscal.ToString())).Response as RequestStatusRRO;
            }
            catch (Exception ex)
            {
                Logger.LogException("POSTerminalService.GetStatusRRO", ex);
                return null;
            }
        }

        /// <summary>Offline the answer is OK with no totals, so the Z-report is made from the local checks.</summary>
        public void GetRequestLastShiftTotals(LoadDataDelegate success, long numFiscal, OfflineRequestDelegate offline)
        {
            // The offline form answers OK with no Response. GetObjZrep takes that as no totals
            // and, in offline mode, replaces them with LocalTotals.
            Run(success, offline, () => Command<RequestLastShiftTotals>(new POSTerminalCall("LastShiftTotals", numFiscal.ToString())),
                () => new POSTerminalResponseObjects { StatusCode = HttpStatusCode.OK });
        }

        /// <summary>
        /// Fetches the register's document of this local number that the local store lacks and
        /// stores it; false when it cannot be had.
        /// </summary>
        public bool ProcessCheckByNum(long localNum, long numFiscal)
        {
            try
            {
                // First asks which document holds this local number; if no info comes back, the
                // result is false.
                if (!(Command<DocumentInfoByLocalNumResp>(new POSTerminalCall("DocumentInfoByLocalNum", numFiscal.ToString(), localNum.ToString())).Response is DocumentInfoByLocalNumResp info))
                    return false;
                bool isZRep = info.DocClass == POSDocumentClass.ZRep;
                // The document's class chooses the ZRep or Check command, which asks for it by its
                // fiscal number; any result code but Ok gives false.
                if (!(Command<CmdDocExtResp>(new POSTerminalCall(isZRep ? "ZRep" : "Check", numFiscal, info.NumFiscal)).Response is CmdDocExtResp ext) ||
                    ext.ResultCode != DocumentRequestResultCode.Ok.ToString())
                    return false;
                // Data holds the document's XML in Base64. The bytes are kept as XML, which
                // PrevDocHash hashes when the next offline document is made.
                byte[] xml = Convert.FromBase64String(ext.Data);
                if (isZRep)
                {
                    ZREP zrep = (ZREP)new XmlSerializer(typeof(ZREP)).Deserialize(new MemoryStream(xml));
                    zrep.ZREPHEAD.ORDERTAXNUM = info.NumFiscal;
                    zrep.XML = xml;
                    // Z-reports go through SaveZRep, which also adds them to HistoryZrep; no
                    // callback is needed here.
                    SaveZRep(zrep, null);
                }
                else
                {
                    CHECK check = (CHECK)new XmlSerializer(typeof(CHECK)).Deserialize(new MemoryStream(xml));
                    check.CHECKHEAD.ORDERTAXNUM = info.NumFiscal;
                    check.XML = xml;
                    Store.SaveCheck(check);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including bad Base64 or XML, is logged and reported as false.
                Logger.LogException("POSTerminalService.ProcessCheckByNum", ex);
                return false;
            }
        }

        #endregion

        #region Documents

        /// <summary>
        /// CashRegisterItem must be set, since its numbers are read directly; tax object and
        /// certificate fields stay null when those are missing. Dates are written as ddMMyyyy and
        /// HHmmss, and date lets MakeOfflineEnd stamp a given time.
        /// </summary>
        private static CHECK NewCheck(POSCheckDocumentType type, POSCheckDocumentSubType subType, long num, DateTime? date = null)
        {
            DateTime now = date ?? DateTime.Now;
            return new CHECK
            {
                CHECKHEAD = new CHECKHEAD
                {
                    DOCTYPE = (int)type,
                    DOCSUBTYPE = (int)subType,
                    UID = Guid.NewGuid(),
                    TIN = TaxObjectItem?.Tin,
                    IPN = TaxObjectItem?.Ipn,
                    ORGNM = TaxObjectItem?.OrgName,
                    POINTNM = TaxObjectItem?.Name,
                    POINTADDR = TaxObjectItem?.Address,
                    ORDERDATE = now.ToString("ddMMyyyy"),
                    ORDERTIME = now.ToString("HHmmss"),
                    ORDERNUM = num,
                    CASHDESKNUM = CashRegisterItem.NumLocal.ToString(),
                    CASHREGISTERNUM = CashRegisterItem.NumFiscal.ToString(),
                    CASHIER = Crypto.Cert?.Name,
                    VER = 1
                }
            };
        }

        /// <summary>A sale or return check of the wares: payments named by their keys, taxes by the catalogue's letters and rates, the sum after rounding.</summary>
        private static CHECK GoodsCheck(POSCheckDocumentSubType subType, long num, List<CHECKBODY> wares, Dictionary<string, CHECKPAY> pays, decimal sum)
        {
            CHECK check = NewCheck(POSCheckDocumentType.SaleGoods, subType, num);
            wares = wares ?? new List<CHECKBODY>();
            // Wares without LETTERS get the VAT letter followed by the excise letter; this changes
            // the caller's objects.
            foreach (CHECKBODY ware in wares.Where(w => string.IsNullOrWhiteSpace(w.LETTERS)))
                ware.LETTERS = ware.LETTER + ware.LETTEREXCISE;
            // total is the sum before rounding and sum is the amount to pay, so _RNDSUM is the
            // rounding. Example: a total of 100.03 and a sum of 100.00 give 0.03.
            decimal total = wares.Sum(w => w._COST);
            check.CHECKBODY = wares.ToArray();
            // Each payment without a name is named by its dictionary key; the objects in pays are
            // changed in place.
            check.CHECKPAY = pays?.Select(p => { p.Value.PAYFORMNM = p.Value.PAYFORMNM ?? p.Key; return p.Value; }).ToArray();
            // VAT (type 0) is grouped by LETTER and excise (type 1) by LETTEREXCISE, each over the
            // cost of the wares with that letter. The first ware's rate in a group is the fallback
            // when the catalogue has none.
            check.CHECKTAX = wares.Where(w => !string.IsNullOrWhiteSpace(w.LETTER)).GroupBy(w => w.LETTER)
                .Select(g => Tax(0, "ПДВ", g.Key, Store.GetTaxPrc(g.Key), g.First().LETTER_PRC, g.Sum(w => w._COST)))
                .Concat(wares.Where(w => !string.IsNullOrWhiteSpace(w.LETTEREXCISE)).GroupBy(w => w.LETTEREXCISE)
                .Select(g => Tax(1, "Акцизний податок", g.Key, Store.GetExcisePrc(g.Key), g.First().LETTEREXCISE_PRC, g.Sum(w => w._COST)))).ToArray();
            check.CHECKTOTAL = new CHECKTOTAL { _SUM = sum, _NORNDSUM = total, _RNDSUM = total - sum };
            return check;
        }

        /// <summary>A tax included in the turnover at the catalogue's rate (the ware's own when the catalogue has none).</summary>
        private static CHECKTAX Tax(int type, string name, string letter, decimal catalogPrc, decimal warePrc, decimal turnover)
        {
            // A negative catalogue rate means none is set, so the ware's rate is used.
            decimal prc = catalogPrc >= 0 ? catalogPrc : warePrc;
            // The tax is taken out of a tax-inclusive turnover and rounded to cents, with halves
            // away from zero. Example: 120 at 20% gives 120 × 20 / 120 = 20.00.
            return new CHECKTAX { TYPE = type, NAME = name, LETTER = letter, _PRC = prc, _TURNOVER = turnover, _SUM = Math.Round(turnover * prc / (100 + prc), 2, MidpointRounding.AwayFromZero) };
        }

        private static CHECK ServiceCheck(POSCheckDocumentSubType subType, long num, List<CHECKBODY> body)
        {
            CHECK check = NewCheck(POSCheckDocumentType.SaleGoods, subType, num);
            // Only the sum is taken from body; the check itself gets no lines and no payments.
            decimal sum = body.Sum(b => b._COST);
            check.CHECKTOTAL = new CHECKTOTAL { _SUM = sum, _NORNDSUM = sum };
            return check;
        }

        private void SendDoc(object doc, LoadDataDelegate success, OfflineRequestDelegate offline, bool offlineAllowed = true, string offlineMessage = null)
        {
            // With offlineAllowed false there is no offline form. Run then does not make the
            // document offline, and in offline mode it still tries the server.
            Run(success, offline, () => PostDoc(doc), offlineAllowed ? () => MakeOffline(doc) : (Func<POSTerminalResponseObjects>)null, offlineMessage);
        }

        /// <summary>Signs and posts the document; its TICKET gives the fiscal number, and the XML sent is kept with the document.</summary>
        private static POSTerminalResponseObjects PostDoc(object doc)
        {
            // The same bytes are signed, sent and kept with the document, so the stored XML is
            // exactly what was posted.
            byte[] xml = doc is ZREP zrep ? zrep.WriteByteArray() : ((CHECK)doc).WriteByteArray();
            POSTerminalResponseObjects res = Post("doc", Crypto.Sign(xml), answer =>
            {
                // The answer is passed through Crypto.Unwrap before its XML is read as a TICKET.
                TICKET ticket = (TICKET)new XmlSerializer(typeof(TICKET)).Deserialize(new MemoryStream(Crypto.Unwrap(answer)));
                ticket.XML = xml;
                return ticket;
            });
            // RequestDocument is set for every status, so the success callback can reach the
            // document it sent.
            res.RequestDocument = doc;
            // Only an OK answer carries a TICKET; the document then takes the server's fiscal
            // number and the sent XML.
            if (res.Response is TICKET t)
            {
                if (doc is ZREP z)
                {
                    z.ZREPHEAD.ORDERTAXNUM = t.ORDERTAXNUM;
                    z.XML = xml;
                }
                else
                {
                    ((CHECK)doc).CHECKHEAD.ORDERTAXNUM = t.ORDERTAXNUM;
                    ((CHECK)doc).XML = xml;
                }
            }
            return res;
        }

        /// <summary>
        /// Makes the document offline; the session's first offline document is preceded by the
        /// offline begin document, which takes the document's local number.
        /// </summary>
        private POSTerminalResponseObjects MakeOffline(object doc)
        {
            lock (DocLock)
            {
                ZREP zrep = doc as ZREP;
                CHECK check = doc as CHECK;
                if (OfflineSessionData.BeginOfflineDocID == null)
                {
                    // The begin document takes the pending document's local number, which is also
                    // kept in NextLocalNumForSend, and the document moves up by one. Example: a
                    // check numbered 15 becomes 16 after a begin document numbered 15.
                    long num = zrep?.ZREPHEAD.ORDERNUM ?? check.CHECKHEAD.ORDERNUM;
                    CHECK begin = NewCheck(POSCheckDocumentType.OfflineBegin, POSCheckDocumentSubType.CheckGoods, num);
                    MakeOfflineDoc(begin);
                    RROState.NextLocalNumForSend = num;
                    // The begin document is made offline before the document, so it takes the
                    // lower offline local number. Its stored id marks the session's start for
                    // CheckCanCreate.
                    OfflineSessionData.BeginOfflineDocID = Store.SaveCheck(begin);
                    if (zrep != null)
                        zrep.ZREPHEAD.ORDERNUM = num + 1;
                    else
                        check.CHECKHEAD.ORDERNUM = num + 1;
                }
                MakeOfflineDoc(doc);
                // The whole offline state, with the counters moved by MakeOfflineDoc, is saved
                // before the answer is built.
                Store.SaveOfflineData(OfflineSessionData);
                DateTime now = DateTime.Now;
                // A TICKET is built locally from the offline document, with its offline fiscal
                // number and the session's id and seed, and returned as an OK answer.
                return new POSTerminalResponseObjects
                {
                    StatusCode = HttpStatusCode.OK,
                    RequestDocument = doc,
                    Response = new TICKET
                    {
                        UID = zrep?.ZREPHEAD.UID ?? check.CHECKHEAD.UID.ToString(),
                        ORDERDATE = now.ToString("ddMMyyyy"),
                        ORDERTIME = now.ToString("HHmmss"),
                        ORDERNUM = (zrep?.ZREPHEAD.ORDERNUM ?? check.CHECKHEAD.ORDERNUM).ToString(),
                        ORDERTAXNUM = zrep?.ZREPHEAD.ORDERTAXNUM ?? check.CHECKHEAD.ORDERTAXNUM,
                        OFFLINESESSIONID = RROState.OfflineSessionId,
                        OFFLINESEED = RROState.OfflineSeed,
                        XML = zrep?.XML ?? check.XML,
                        VER = "1"
                    }
                };
            }
        }

        /// <summary>
        /// Marks the document offline: the previous document's hash, the offline fiscal number
        /// "session.local.control" and its XML; the offline local number moves on.
        /// </summary>
        private static void MakeOfflineDoc(object doc)
        {
            // The current offline local number; a missing one counts as 1.
            long local = RROState.OfflineNextLocalNum ?? 1;
            if (doc is ZREP zrep)
            {
                ZREPHEAD h = zrep.ZREPHEAD;
                h.OFFLINE = true;
                // The hash must be set before ORDERTAXNUM because it is part of the control text;
                // the XML is written last so it holds both. A Z-report's control text never
                // includes a sum.
                h.PREVDOCHASH = PrevDocHash(h.ORDERNUM);
                h.ORDERTAXNUM = OfflineTaxNum(local, h.ORDERDATE, h.ORDERTIME, h.ORDERNUM, h.CASHREGISTERNUM, h.CASHDESKNUM, null, h.PREVDOCHASH);
                zrep.OFLSID = RROState.OfflineSessionId;
                zrep.XML = zrep.WriteByteArray();
            }
            else
            {
                CHECK check = (CHECK)doc;
                CHECKHEAD h = check.CHECKHEAD;
                // CHECK.WriteXml writes a CHECKTOTAL for every document but shift, offline and storno ones.
                bool hasTotal = h.DOCTYPE < 100 && !(h.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && h.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckStorno);
                h.OFFLINE = true;
                h.PREVDOCHASH = PrevDocHash(h.ORDERNUM);
                h.ORDERTAXNUM = OfflineTaxNum(local, h.ORDERDATE, h.ORDERTIME, h.ORDERNUM, h.CASHREGISTERNUM, h.CASHDESKNUM, hasTotal ? check.CHECKTOTAL.SUM : null, h.PREVDOCHASH);
                check.OFLSID = RROState.OfflineSessionId;
                check.XML = check.WriteByteArray();
            }
            // Every offline document, begin and end ones included, takes the next offline local
            // number, and the counter is saved at once.
            SetNextOfflineCheckNum(local + 1);
        }

        private static string OfflineTaxNum(long local, string date, string time, long num, string register, string desk, string sum, string prevHash)
        {
            // The control text joins seed, date, time, number, register and desk with commas. The
            // sum and the previous hash are appended only when present. Example: session 7 and
            // local 3 give "7.3." followed by the decimal CRC-32 of the text's UTF-8 bytes.
            string text = string.Join(",", RROState.OfflineSeed, date, time, num, register, desk);
            if (sum != null)
                text += "," + sum;
            if (!string.IsNullOrEmpty(prevHash))
                text += "," + prevHash;
            return RROState.OfflineSessionId + "." + local + "." + Crc32(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>CRC-32 (IEEE, as zlib's crc32).</summary>
        private static uint Crc32(byte[] data)
        {
            // Bitwise CRC-32 with the reflected polynomial, starting from and finishing with all
            // ones; the bytes of "123456789" give 0xCBF43926.
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        /// <summary>SHA-256 (lowercase hex) of the XML of the register's document before this number; empty if this terminal has none.</summary>
        internal static string PrevDocHash(long num)
        {
            // Looks for number num - 1 of this register among checks first, then among Z-reports;
            // with several matches, the last in the list wins.
            string reg = CashRegisterItem.NumFiscal.ToString();
            byte[] xml = HistoryChecks.LastOrDefault(c => c.CHECKHEAD.CASHREGISTERNUM == reg && c.CHECKHEAD.ORDERNUM == num - 1)?.XML ??
                HistoryZrep.LastOrDefault(z => z.ZREPHEAD.CASHREGISTERNUM == reg && z.ZREPHEAD.ORDERNUM == num - 1)?.XML;
            // Gives an empty string when no document is found, and OfflineTaxNum then leaves the
            // hash out.
            return xml == null ? string.Empty : Convert.ToHexString(SHA256.HashData(xml)).ToLowerInvariant();
        }

        /// <summary>The offline end document of this number, made offline (not stored).</summary>
        internal static CHECK MakeOfflineEnd(DateTime date, long num)
        {
            // The end document is stamped with the given date and takes the next offline local
            // number like any offline document.
            CHECK end = NewCheck(POSCheckDocumentType.OfflineEnd, POSCheckDocumentSubType.CheckGoods, num, date);
            MakeOfflineDoc(end);
            return end;
        }

        /// <summary>Posts the offline documents as one package; a refusal throws ServerDataError.</summary>
        internal static POSPackageResp SendPackage(IEnumerable<byte[]> docs)
        {
            // Each signed document is written as its length in four bytes, in BitConverter's
            // machine byte order, followed by its bytes.
            MemoryStream body = new MemoryStream();
            foreach (byte[] xml in docs)
            {
                byte[] signed = Crypto.Sign(xml);
                body.Write(BitConverter.GetBytes(signed.Length), 0, 4);
                body.Write(signed, 0, signed.Length);
            }
            // Connection failures throw from Post; a non-OK status throws ServerDataError with the
            // parsed code and message.
            POSTerminalResponseObjects res = Post("pck", new POSPackage(body.ToArray()).Data, answer => JsonConvert.DeserializeObject<POSPackageResp>(Encoding.UTF8.GetString(answer)));
            if (res.StatusCode != HttpStatusCode.OK)
                throw new ServerDataError(res.ServerErrorCode, res.Message);
            return (POSPackageResp)res.Response;
        }

        public void OpenShift(LoadDataDelegate success, OfflineRequestDelegate offline, long num)
        {
            // Shift opening and closing documents carry only the header and may be made offline.
            SendDoc(NewCheck(POSCheckDocumentType.OpenShift, POSCheckDocumentSubType.CheckGoods, num), success, offline);
        }

        public void CloseShift(LoadDataDelegate success, OfflineRequestDelegate offline, long num)
        {
            SendDoc(NewCheck(POSCheckDocumentType.CloseShift, POSCheckDocumentSubType.CheckGoods, num), success, offline);
        }

        public void RegisterZRep(LoadDataDelegate success, OfflineRequestDelegate offline, ZREP zrep)
        {
            // The Z-report from GetObjZrep is sent the same way as checks, offline included.
            SendDoc(zrep, success, offline);
        }

        public void SendFiscalCheck(LoadDataDelegate success, OfflineRequestDelegate offline, long num, List<CHECKBODY> wares, Dictionary<string, CHECKPAY> pays, decimal sum)
        {
            // The caller gives the sum to pay after rounding, and GoodsCheck derives the rounding
            // from it.
            SendDoc(GoodsCheck(POSCheckDocumentSubType.CheckGoods, num, wares, pays, sum), success, offline);
        }

        /// <summary>A return of the check with fiscal number retNum; offline only for a check this terminal keeps.</summary>
        public void SendExpenseCheck(LoadDataDelegate success, OfflineRequestDelegate offline, long num, List<CHECKBODY> wares = null,
            Dictionary<string, CHECKPAY> pays = null, string retNum = null, decimal sum = 0)
        {
            CHECK check = GoodsCheck(POSCheckDocumentSubType.CheckReturn, num, wares, pays, sum);
            check.CHECKHEAD.ORDERRETNUM = retNum;
            // When retNum is a fiscal number this terminal keeps, the return may be made offline.
            // Otherwise it has no offline form, and a failed connection reports
            // OFFLINE_RETCHECK_MSG.
            bool known = Store.FindFiscalNum(retNum);
            SendDoc(check, success, offline, known, known ? null : OFFLINE_RETCHECK_MSG);
        }

        public void SendStornoCheck(LoadDataDelegate success, OfflineRequestDelegate offline, long num, string orderTaxNum)
        {
            CHECK check = NewCheck(POSCheckDocumentType.SaleGoods, POSCheckDocumentSubType.CheckStorno, num);
            // A storno check names the fiscal number of the check it cancels and carries no body
            // or total.
            check.CHECKHEAD.ORDERSTORNUM = orderTaxNum;
            SendDoc(check, success, offline);
        }

        public void SendCashIssuanceCheck(LoadDataDelegate success, OfflineRequestDelegate offline, long num, List<CHECKBODY> body, Dictionary<string, CHECKPAY> pays, string commission)
        {
            CHECK check = NewCheck(POSCheckDocumentType.CashWithdrawal, POSCheckDocumentSubType.CheckGoods, num);
            check.CHECKBODY = body.ToArray();
            // Payments keep their own names here, unlike in GoodsCheck. The total is the body's
            // sum, and commission is passed on as given.
            check.CHECKPAY = pays?.Values.ToArray();
            check.CHECKTOTAL = new CHECKTOTAL { _SUM = body.Sum(b => b._COST), COMMISSION = commission };
            SendDoc(check, success, offline);
        }

        public void SendServiceIntroductionCheck(LoadDataDelegate success, OfflineRequestDelegate offline, long num, List<CHECKBODY> body)
        {
            // Service deposit and service issue differ only in subtype; both take their total from
            // body.
            SendDoc(ServiceCheck(POSCheckDocumentSubType.ServiceDeposit, num, body), success, offline);
        }

        public void SendServiceIssuanceCheck(LoadDataDelegate success, OfflineRequestDelegate offline, long num, List<CHECKBODY> body)
        {
            SendDoc(ServiceCheck(POSCheckDocumentSubType.ServiceIssue, num, body), success, offline);
        }

        /// <summary>A Z-report (or X-report) of the totals; with none given in offline mode, of the local checks since the shift opened.</summary>
        public ZREP GetObjZrep(long num, RequestLastShiftTotals totals)
        {
            DateTime now = DateTime.Now;
            // Given totals win. With none, offline mode counts them from local checks, while
            // online every total stays at zero.
            ShiftTotals t = (totals ?? (OfflineMode ? LocalTotals() : null))?.Totals;
            return new ZREP
            {
                ZREPHEAD = new ZREPHEAD
                {
                    UID = Guid.NewGuid().ToString(),
                    TIN = TaxObjectItem?.Tin,
                    IPN = TaxObjectItem?.Ipn,
                    ORGNM = TaxObjectItem?.OrgName,
                    POINTNM = TaxObjectItem?.Name,
                    POINTADDR = TaxObjectItem?.Address,
                    ORDERDATE = now.ToString("ddMMyyyy"),
                    ORDERTIME = now.ToString("HHmmss"),
                    ORDERNUM = num,
                    CASHDESKNUM = CashRegisterItem.NumLocal.ToString(),
                    CASHREGISTERNUM = CashRegisterItem.NumFiscal.ToString(),
                    CASHIER = Crypto.Cert?.Name,
                    VER = 1
                },
                ZREPREALIZ = ZPayOf(t?.Real),
                ZREPRETURN = ZPayOf(t?.Ret),
                ZRepCash = new ZREPCASH { Sum = t?.Cash?.Sum ?? 0, Commission = t?.Cash?.Commission ?? 0, OrdersCount = t?.Cash?.OrdersCount ?? 0 },
                ZREPBODY = new ZREPBODY { _SERVICEINPUT = t?.ServiceInput ?? 0, _SERVICEOUTPUT = t?.ServiceOutput ?? 0 }
            };
        }

        private static ZPay ZPayOf(ShiftTotalsOrderType o)
        {
            // No totals give an empty ZPay, so the report still has both sections.
            return o == null ? new ZPay() : new ZPay
            {
                _SUM = o.Sum,
                ORDERSCNT = o.OrdersCount,
                PAYFORMS = o.PayForm?.Select(p => new ZREPPAY { PAYFORMCD = p.PayFormCd, PAYFORMNM = p.PayFormNm, _SUM = p.Sum }).ToArray(),
                TAXES = o.Tax?.Select(x => new ZREPTAX { TYPE = x.Type, NAME = x.Name, LETTER = x.Letter, _PRC = x.Prc, SIGN = x.Sign, _TURNOVER = x.Turnover, _SourceSum = x.SourceSum, _SUM = x.Sum }).ToArray()
            };
        }

        /// <summary>The shift's totals as the server counts them, from this register's checks since its last shift opening (storno'd ones left out).</summary>
        private static RequestLastShiftTotals LocalTotals()
        {
            string reg = CashRegisterItem.NumFiscal.ToString();
            // Takes this register's checks ordered by local number and keeps those after the last
            // shift opening. If there is no opening, all are kept, since FindLastIndex gives -1
            // and Skip(0) drops nothing.
            List<CHECK> docs = HistoryChecks.Where(c => c.CHECKHEAD.CASHREGISTERNUM == reg).OrderBy(c => c.CHECKHEAD.ORDERNUM).ToList();
            docs = docs.Skip(docs.FindLastIndex(c => c.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift) + 1)
                .Where(c => !c.CHECKHEAD.STORNO && c.CHECKHEAD.DOCSUBTYPE != (int)POSCheckDocumentSubType.CheckStorno).ToList();
            List<CHECK> cash = docs.Where(c => c.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal).ToList();
            return new RequestLastShiftTotals
            {
                ShiftState = RROState.ShiftState,
                Totals = new ShiftTotals
                {
                    Real = OrderTotals(Sales(docs, POSCheckDocumentSubType.CheckGoods)),
                    Ret = OrderTotals(Sales(docs, POSCheckDocumentSubType.CheckReturn)),
                    Cash = new ShiftTotalsCash { Sum = cash.Sum(c => c.CHECKTOTAL._SUM), Commission = cash.Sum(c => c.CHECKTOTAL._Commission), OrdersCount = cash.Count },
                    ServiceInput = Sales(docs, POSCheckDocumentSubType.ServiceDeposit).Sum(c => c.CHECKTOTAL._SUM),
                    ServiceOutput = Sales(docs, POSCheckDocumentSubType.ServiceIssue).Sum(c => c.CHECKTOTAL._SUM)
                }
            };
        }

        private static List<CHECK> Sales(List<CHECK> docs, POSCheckDocumentSubType subType)
        {
            return docs.Where(c => c.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && c.CHECKHEAD.DOCSUBTYPE == (int)subType).ToList();
        }

        private static ShiftTotalsOrderType OrderTotals(List<CHECK> list)
        {
            return new ShiftTotalsOrderType
            {
                Sum = list.Sum(c => c.CHECKTOTAL._SUM),
                OrdersCount = list.Count,
                PayForm = list.SelectMany(c => c.CHECKPAY ?? new CHECKPAY[0]).Where(p => p._SUM > 0).GroupBy(p => p.PAYFORMNM)
                    .Select(g => new ShiftTotalsPayForm { PayFormCd = g.First().PAYFORMCD.ToString(), PayFormNm = g.Key, Sum = g.Sum(p => p._SUM) }).ToList(),
                Tax = list.SelectMany(c => c.CHECKTAX ?? new CHECKTAX[0]).GroupBy(x => new { x.TYPE, x.NAME, x.LETTER, x._PRC })
                    .Select(g => new ShiftTotalsTax { Type = g.Key.TYPE, Name = g.Key.NAME, Letter = g.Key.LETTER, Prc = g.Key._PRC, Turnover = g.Sum(x => x._TURNOVER), Sum = g.Sum(x => x._SUM) }).ToList()
            };
        }

        #endregion

        #region Local store

        /// <summary>Reads the history, the catalogue and the offline state from the local store, off the caller's thread.</summary>
        public void LoadChecks(ModifyObjDelegate callback)
        {
            Task.Run(() =>
            {
                try
                {
                    // A null answer from the store is treated as empty.
                    StoreData data = ServerStore.getData(new List<StoreType> { StoreType.CHECK, StoreType.ZREP, StoreType.CheckBodyParam, StoreType.OFFLINE_SESSION }) ?? new StoreData();
                    HistoryChecks = Load<CHECK>(data, StoreType.CHECK, (c, id) => c.idData = id);
                    HistoryZrep = Load<ZREP>(data, StoreType.ZREP, (z, id) => z.idData = id);
                    NomenclatureWares = Load<CHECKBODY>(data, StoreType.CheckBodyParam, (w, id) => w.idData = id);
                    // Only the first stored offline state is used; without one, a fresh state with
                    // an empty RROState is made.
                    OfflineSessionData = Load<OfflineSessionData>(data, StoreType.OFFLINE_SESSION, (o, id) => o.idData = id).FirstOrDefault() ??
                        new OfflineSessionData { RROState = new RequestStatusRRO() };
                    TaxObjectItem = OfflineSessionData.TaxObject;
                    // The field is set rather than the property, so loading does not rewrite the
                    // offline state it was read from.
                    _cashRegisterItem = OfflineSessionData.RRO;
                    // The callback's first argument is the error flag: false on success, or true
                    // with the message on failure.
                    callback?.Invoke(false, null);
                }
                catch (Exception ex)
                {
                    Logger.LogException("POSTerminalService.LoadChecks", ex);
                    callback?.Invoke(true, ex.Message);
                }
            });
        }

        private static List<T> Load<T>(StoreData data, StoreType type, Action<T, long> setId)
        {
            List<T> list = new List<T>();
            // Items of other types or with no data are skipped; each object gets its store id.
            foreach (StoreItem item in data.Where(i => i.RTYPE == type && i.data != null))
            {
                T obj = (T)item[typeof(T)];
                setId(obj, item.ID);
                list.Add(obj);
            }
            return list;
        }

        public void SaveCheck(CHECK check, ModifyObjDelegate callback)
        {
            Store.SaveCheck(check);
            // An idData of 0 after saving is reported as an error.
            callback?.Invoke(check.idData == 0, check);
        }

        public void SaveZRep(ZREP zrep, ModifyObjDelegate callback)
        {
            zrep.idData = ServerStore.addData(zrep, StoreType.ZREP);
            // The Z-report joins HistoryZrep even when the store gave no id; the callback then
            // reports an error.
            HistoryZrep.Add(zrep);
            callback?.Invoke(zrep.idData == 0, zrep);
        }

        public void AddWares(CHECKBODY ware, ModifyObjDelegate callback)
        {
            ware.idData = ServerStore.addData(ware, StoreType.CheckBodyParam);
            NomenclatureWares.Add(ware);
            callback?.Invoke(ware.idData == 0, ware);
        }

        public void UpdWares(CHECKBODY ware, ModifyObjDelegate callback)
        {
            // The result of updData is inverted to give the error flag.
            callback?.Invoke(!ServerStore.updData(ware.Item), ware);
        }

        public void DelWares(CHECKBODY ware, ModifyObjDelegate callback)
        {
            ServerStore.delData(null, ware.idData);
            // The ware is removed from the catalogue list by id, and the callback always reports
            // success.
            NomenclatureWares.RemoveAll(w => w.idData == ware.idData);
            callback?.Invoke(false, ware);
        }

        #endregion

        #region Helpers

        public string SerializeXML<T>(object obj)
        {
            using (StringWriter writer = new StringWriter())
            {
                // The serializer is built for T, not for the object's runtime type.
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public T DeserializeXML<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        /// <summary>The taxpayer's name as the reports print it: a private entrepreneur (10-digit tax number) gets "ФОП" before it.</summary>
        public static string OrgNameNormalize(string orgName, string tin)
        {
            orgName = (orgName ?? "").Trim();
            // Only the trimmed tax number's length is checked. Ten characters with a name not
            // already starting with "ФОП" (any case) give "ФОП " followed by the name; an
            // eight-digit number leaves the name as it is.
            return tin?.Trim().Length == 10 && !orgName.StartsWith("ФОП", StringComparison.OrdinalIgnoreCase) ? "ФОП " + orgName : orgName;
        }

        /// <summary>
        /// The two strings pair letters by position, so they must keep the same length and order.
        /// </summary>
        private const string LatinLetters = "ABCEHIKMOPTX";
        private const string CyrillicLetters = "АВСЕНІКМОРТХ";

        /// <summary>A code (passport series) written with Latin letters that look like Cyrillic ones, back in Cyrillic.</summary>
        public static string UnTranslitEdrpou(string code)
        {
            // Upper-cases first, then swaps each letter found in LatinLetters for the one at the
            // same index in CyrillicLetters. Example: "ab123" gives Cyrillic "АВ123"; other
            // characters stay as they are.
            return code == null ? null : new string(code.ToUpperInvariant().Select(c => LatinLetters.IndexOf(c) >= 0 ? CyrillicLetters[LatinLetters.IndexOf(c)] : c).ToArray());
        }

        #endregion
    }
}
