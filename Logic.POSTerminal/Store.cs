/*
 * Stores, reads and deletes fiscal checks, Z-reports and offline-session records through
 * ServerStore, and answers shift and numbering questions from the in-memory
 * POSTerminalService.HistoryChecks list. GetOfflineChecks builds the ordered list of stored
 * documents for one session and cash register, and GetLastDocDateNum, NeedSendOfflineData and
 * DeleteOfflineSessionData work from that list. SaveCheck adds a check to both the store and
 * HistoryChecks, and DeleteOfflineSessionData removes entries from both, so the two should be
 * changed together. The remaining helpers compute the cash-drawer balance, check that the local
 * history matches RROState, and search POSTerminalService.NomenclatureWares for codes, barcodes
 * and tax rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core;
using Core.DataIO;
using CryptoIO;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Stateless: every method reads or writes shared state held by ServerStore and
    /// POSTerminalService, so results depend on what those hold at the time of the call.
    /// </summary>
    public static class Store
    {
        /// <summary>
        /// An idData of 0 means the record has not been stored yet. The insert writes the new ID
        /// back into oData, so a second call with the same object updates that record instead of
        /// adding a duplicate.
        /// </summary>
        public static void SaveOfflineData(OfflineSessionData oData)
        {
            if (oData.idData != 0)
            {
                ServerStore.updData(oData.Item);
            }
            else
            {
                oData.idData = ServerStore.addData(oData, StoreType.OFFLINE_SESSION);

            }
        }
        /// <summary>
        /// The callback is empty, so the result of the delete is ignored. Only the store is
        /// touched; a copy of the check in HistoryChecks stays there.
        /// </summary>
        public static void DeleteCheck(long idData)
        {
            ServerStore.delData(delegate(bool error, StoreData data)
            {
            }, idData);
        }
        /// <summary>
        /// The store ID is assigned before the check goes into HistoryChecks, so the in-memory
        /// entry carries the ID that DeleteOfflineSessionData later matches on. Calling this twice
        /// with the same check stores two records and adds two list entries.
        /// </summary>
        public static long SaveCheck(CHECK check)
        {
            check.idData = ServerStore.addData(check, StoreType.CHECK);
            POSTerminalService.HistoryChecks.Add(check);
            return check.idData;
        }

        /// <summary>
        /// Only the stored record is updated; HistoryChecks is not touched here.
        /// </summary>
        public static void UpdateCheck(CHECK check)
        {
            ServerStore.updData(check.Item);
        }
        public static void UpdateZRep(ZREP zRep)
        {
            ServerStore.updData(zRep.Item);
        }

        /// <summary>
        /// Only the first returned record is examined. The method returns null when that record is
        /// missing, is not a CHECK, or has no data. The record ID is copied onto the check so that
        /// later update or delete calls can target it.
        /// </summary>
        public static CHECK GetCheck(long idData)
        {
            StoreData res = ServerStore.getData(idData);
            if (res.Count > 0 && res[0].RTYPE == StoreType.CHECK &&
                res[0].data != null)
            {
                CHECK check = (CHECK)res[0][typeof(CHECK)];
                check.idData = res[0].ID;
                return check;
            }
            return null;
        }

        /// <summary>
        /// Scans every stored check and returns the first one, in store order, whose document type
        /// and offline session both match. A null store result or an empty result gives null.
        /// </summary>
        public static CHECK GetCheck(POSCheckDocumentType type, long offlineSessionId)
        {
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.CHECK });
            if (res?.Count > 0)
            {
                foreach (StoreItem item in res)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        check.idData = item.ID;
                        if (check.CHECKHEAD.DOCTYPE == (int)type && check.OFLSID == offlineSessionId)
                            return check;
                    }
                }
            }
            return null;
        }     
        /// <summary>
        /// Z-reports are not counted, only CHECK records with data whose OFLSID equals the given
        /// session. The int counter is widened to long on return.
        /// </summary>
        public static long GetOfflineCheckCount(long offlineSessionId)
        {
            int count = 0;
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.CHECK });
            if (res?.Count > 0)
            {
                foreach (StoreItem item in res)
                {
                    if (item.data != null && (((CHECK)item[typeof(CHECK)]).OFLSID == offlineSessionId))
                    {
                        count++;
                    }
                }
            }
            return count;
        }        
        /// <summary>
        /// A session ID without a value returns null at once, with no store read.
        /// </summary>
        public static CHECK GetLastOfflineCheck(long? offlineSessionId)
        {
            if (!offlineSessionId.HasValue)
                return null;
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.CHECK });
            // Keeps the session's item with the smallest ID (its first offline check), not the
            // largest. For IDs 5, 9 and 7 the result is 5. DefaultIfEmpty makes an empty result
            // yield null instead of throwing.
            StoreItem item = res?.Where(x => x.data != null && ((CHECK)x[typeof(CHECK)]).OFLSID == offlineSessionId).DefaultIfEmpty().Aggregate((StoreItem cur, StoreItem x) => { return (cur == null) || (x.ID < cur.ID) ? x : cur; });
            // item is null when the store returns nothing or no check of the session matches, so
            // this test covers both cases. Unlike GetCheck, idData is not set on the returned
            // check.
            if (item != null && item.data != null)
            {
                CHECK check = (CHECK)item[typeof(CHECK)];
                if (check.OFLSID == offlineSessionId)
                    return check;
            }
            return null;
        }
        /// <summary>
        /// Mirrors GetLastOfflineCheck for Z-reports and returns null at once for a session ID
        /// without a value.
        /// </summary>
        public static ZREP GetLastOfflineZRep(long? offlineSessionId)
        {
            if (!offlineSessionId.HasValue)
                return null;
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.ZREP });
            // Same reduction as for checks: the session's Z-report with the smallest ID is picked,
            // and null is returned if nothing of the session is stored.
            StoreItem item = res?.Where(x => x.data != null && ((ZREP)x[typeof(ZREP)]).OFLSID == offlineSessionId).DefaultIfEmpty().Aggregate((StoreItem cur, StoreItem x) => { return (cur == null) || (x.ID < cur.ID) ? x : cur; });
            if (item != null && item.data != null)
            {
                ZREP zrep = (ZREP)item[typeof(ZREP)];
                if (zrep.OFLSID == offlineSessionId)
                    return zrep;
            }
            return null;
        }
        /// <summary>
        /// The session and register come from current terminal state, not from parameters. A null
        /// session is compared as 0 through GetValueOrDefault, and the register number is compared
        /// as a string. The XML of the first match is returned.
        /// </summary>
        public static byte[] GetCheckXML(long orderNum)
        {

            long? offlineSessionId = POSTerminalService.RROState.OfflineSessionId;
            var NumFiscal = POSTerminalService.CashRegisterItem.NumFiscal.ToString();
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.CHECK });
            if (res?.Count > 0)
            {
                foreach (StoreItem item in res)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        check.idData = item.ID;
                        if (check.OFLSID == offlineSessionId.GetValueOrDefault() && check.CHECKHEAD.ORDERNUM == orderNum &&
                            check.CHECKHEAD.CASHREGISTERNUM == NumFiscal)
                            return check.XML;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Uses the same match as GetCheckXML but returns the whole check, with idData set from the
        /// record ID, or null if nothing matches.
        /// </summary>
        public static CHECK GetCheckByOrderNum(long orderNum)
        {
            long? offlineSessionId = POSTerminalService.RROState.OfflineSessionId;
            var NumFiscal = POSTerminalService.CashRegisterItem.NumFiscal.ToString();
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.CHECK });
            if (res?.Count > 0)
            {
                foreach (StoreItem item in res)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        check.idData = item.ID;
                        if (check.OFLSID == offlineSessionId.GetValueOrDefault() && check.CHECKHEAD.ORDERNUM == orderNum &&
                            check.CHECKHEAD.CASHREGISTERNUM == NumFiscal)
                            return check;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Z-report counterpart of GetCheckXML. The session is compared with offlineSessionId
        /// directly, not through GetValueOrDefault as the check lookups do.
        /// </summary>
        public static byte[] GetZRepXML(long orderNum)
        {
            long? offlineSessionId = POSTerminalService.RROState.OfflineSessionId;
            var NumFiscal = POSTerminalService.CashRegisterItem.NumFiscal.ToString();
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.ZREP });
            if (res?.Count > 0)
            {
                foreach (StoreItem item in res)
                {
                    if (item.data != null)
                    {
                        ZREP zrep = (ZREP)item[typeof(ZREP)];
                        zrep.idData = item.ID;
                        if (zrep.OFLSID == offlineSessionId && zrep.ZREPHEAD.ORDERNUM == orderNum &&
                            zrep.ZREPHEAD.CASHREGISTERNUM == NumFiscal)
                            return zrep.XML;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Collects the stored checks and Z-reports of one offline session and register whose order
        /// number is at least localNum, and returns them sorted ascending by order number. Callers
        /// rely on that order to treat the last element as the newest document. For example, with
        /// localNum 5 and checks numbered 4, 7 and 5, the result is 5 then 7.
        /// </summary>
        public static List<StoredDoc> GetOfflineChecks(long localNum, long cashNum, long? offlineSessionId)
        {
            List<StoredDoc> list = new List<StoredDoc>();
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.CHECK, StoreType.ZREP });
            if (res?.Count > 0)
            {
                foreach (StoreItem item in res)
                {
                    if (item.data != null)
                    {
                        // These defaults remain for Z-reports, which set only the number, date and
                        // XML, so a Z-report entry always reports SaleGoods/CheckGoods.
                        long orderNum = 0;
                        DateTime? orderDate = null;
                        POSCheckDocumentType type = POSCheckDocumentType.SaleGoods;
                        POSCheckDocumentSubType subtype = POSCheckDocumentSubType.CheckGoods;
                        byte[] xml = null;
                        switch (item.RTYPE)
                        {
                            case StoreType.CHECK:
                                CHECK check = (CHECK)item[typeof(CHECK)];
                                check.idData = item.ID;
                                // localNum 0 disables the lower bound for checks, so every check
                                // of the session is listed. The Z-report branch has no such
                                // special case.
                                if (check.OFLSID == offlineSessionId.GetValueOrDefault() && (check.CHECKHEAD.ORDERNUM >= localNum || localNum == 0) &&
                                    check.CHECKHEAD.CASHREGISTERNUM == cashNum.ToString())
                                {
                                    orderNum = check.CHECKHEAD.ORDERNUM;
                                    orderDate = check.CHECKHEAD.DtCreate;
                                    type = (POSCheckDocumentType)check.CHECKHEAD.DOCTYPE;
                                    subtype = (POSCheckDocumentSubType)check.CHECKHEAD.DOCSUBTYPE;
                                    xml = check.XML;
                                }
                                else
                                    continue;
                                break;
                            case StoreType.ZREP:
                                ZREP zrep = (ZREP)item[typeof(ZREP)];
                                zrep.idData = item.ID;
                                if (zrep.OFLSID == offlineSessionId && zrep.ZREPHEAD.ORDERNUM >= localNum &&
                                    zrep.ZREPHEAD.CASHREGISTERNUM == cashNum.ToString())
                                {
                                    orderNum = zrep.ZREPHEAD.ORDERNUM;
                                    orderDate = zrep.ZREPHEAD.DtCreate;
                                    xml = zrep.XML;
                                }
                                else
                                    continue;
                                break;
                            // continue skips the list entry for records of any other type and for
                            // records that fail the filters.
                            default:
                                continue;
                        }
                        // Both branches that reach this line assign orderDate from DtCreate first,
                        // so the cast runs on a set value.
                        list.Add(new StoredDoc { DocClass = item.RTYPE, OrderNum = orderNum, OrderDate = (DateTime)orderDate, ID = item.idData, CheckDocType = type, CheckDocSubType = subtype, XML = xml });
                    }
                }
            }
            // OrderBy is a stable sort, so documents with equal order numbers keep their store
            // order.
            return list.OrderBy((StoredDoc o) => { return o.OrderNum; }).ToList();
        }
        public static ZREP GetZReport(long idData)
        {
            StoreData res = ServerStore.getData(idData);
            if (res.Count > 0 && res[0].RTYPE == StoreType.ZREP &&
                res[0].data != null)
            {
                ZREP zrep = (ZREP)res[0][typeof(ZREP)];
                zrep.idData = res[0].ID;
                return zrep;
            }
            return null;
        }
        /// <summary>
        /// Returns the order number and date of the highest-numbered document from
        /// GetOfflineChecks, or null when none match. For order numbers 3, 8 and 6, the result is 8
        /// with its date.
        /// </summary>
        public static Tuple<long, DateTime?> GetLastDocDateNum(long localNum, long cashNum, long? offlineSessionId)
        {
            List<StoredDoc> lst = GetOfflineChecks(localNum, cashNum, offlineSessionId);
            if (lst.Count > 0)
                return new Tuple<long, DateTime?>(lst[lst.Count - 1].OrderNum, lst[lst.Count - 1].OrderDate);
            return null;
        }
        /// <summary>
        /// True only when the highest-numbered document is a check that is not an OfflineEnd
        /// document. An empty list, a trailing Z-report or a trailing OfflineEnd check each give
        /// false.
        /// </summary>
        public static bool NeedSendOfflineData(long localNum, long cashNum, long? offlineSessionId)
        {
            List<StoredDoc> lst = GetOfflineChecks(localNum, cashNum, offlineSessionId);
            if (lst?.Count > 0)
            {
                StoredDoc doc = lst[lst.Count - 1];
                return doc.DocClass == StoreType.CHECK && doc.CheckDocType != POSCheckDocumentType.OfflineEnd;
            }
            return false;
        }
        /// <summary>
        /// Each listed check and Z-report is deleted from the store, and matching entries are
        /// removed from HistoryChecks by idData. Afterwards the next check number is reset to
        /// RROState.NextLocalNumForSend, so numbering resumes from the first unsent number.
        /// </summary>
        public static void DeleteOfflineSessionData(long checkNumLocal, long NumFiscal, long? sessionId)
        {
            List<StoredDoc> lst = GetOfflineChecks(checkNumLocal, NumFiscal, sessionId);
            for (int i = 0; i < lst.Count; i++)
            {
                ServerStore.delData(null, lst[i].ID);
                // RemoveAll runs the lambda at once, inside this iteration, so the captured i
                // still points at the current element.
                POSTerminalService.HistoryChecks.RemoveAll(x => x.idData == lst[i].ID);
            }
            POSTerminalService.SetNextCheckNum(POSTerminalService.RROState.NextLocalNumForSend);
        }

        /// <summary>
        /// Computes the cash-drawer balance for this desk's current shift from HistoryChecks.
        /// Open-shift and close-shift documents pass the first filter only if they also carry one
        /// of the four listed subtypes.
        /// </summary>
        public static decimal GetCashSum()
        {
            decimal sumMain = 0;
            decimal sumReturn = 0;
            decimal sumIn = 0;
            decimal sumOut = 0;

            var openShiftDate = DateTime.MinValue;
            var closeShiftDate = DateTime.MinValue;
            var lstChecks = POSTerminalService.HistoryChecks.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(x =>
                      x.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower()
                      && (x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods || x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift || x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift || x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal)
                      && x.CHECKHEAD.STORNO == false
                      && (x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckGoods || x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckReturn || x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.ServiceDeposit || x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.ServiceIssue)
                  ).ToList();
            // Finds the latest open and latest close dates. When neither exists, both stay
            // DateTime.MinValue, the closed test fails, and every filtered document since MinValue
            // is counted.
            foreach (var lstCheck in lstChecks)
            {
                if (lstCheck.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift 
                    && lstCheck.CHECKHEAD.DtCreate > openShiftDate)
                    openShiftDate = lstCheck.CHECKHEAD.DtCreate;
                if (lstCheck.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift
                    && lstCheck.CHECKHEAD.DtCreate > closeShiftDate)
                    closeShiftDate = lstCheck.CHECKHEAD.DtCreate;
            }
            // A close later than the last open means no shift is running, so the drawer is
            // reported as empty. Equal dates count as open.
            if (openShiftDate < closeShiftDate)
                return 0;
            
            // Only documents dated at or after the last close are counted. Shift opens and closes pass
            // the earlier filter only to supply the shift open and close dates.
            foreach (var check in lstChecks.Where(arg => arg.CHECKHEAD.DtCreate >= closeShiftDate && (arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods || arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal)))
            {
                // Cash withdrawals reduce the balance through sumIn, like service issues.
                if (check.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal)
                    sumIn += check.CHECKTOTAL._SUM;
                else
                {
                    switch (check.CHECKHEAD.DOCSUBTYPE)
                    {
                        case (int)POSCheckDocumentSubType.CheckGoods:
                            // Only the first payment with PAYFORMCD 0 is added, and the inner
                            // break leaves the payment loop. Other payments of the check are
                            // ignored.
                            foreach (CHECKPAY payment in check.CHECKPAY)
                                if (payment.PAYFORMCD == 0)
                                {
                                    sumMain += payment._SUM;
                                    break;
                                }
                            break;
                        case (int)POSCheckDocumentSubType.CheckReturn:
                            foreach (CHECKPAY payment in check.CHECKPAY)
                                if (payment.PAYFORMCD == 0)
                                {
                                    sumReturn += payment._SUM;
                                    break;
                                }
                            break;
                        case (int)POSCheckDocumentSubType.ServiceDeposit:
                            sumOut += check.CHECKTOTAL._SUM;
                            break;
                        case (int)POSCheckDocumentSubType.ServiceIssue:
                            sumIn += check.CHECKTOTAL._SUM;
                            break;
                    }
                }
            }
            // Example: cash sales 500 plus deposits 200, minus returns 100 and issues 50, gives
            // 550. A negative result is reported as 0.
            decimal balance = sumMain + sumOut - sumReturn - sumIn;
            if(balance>0)
                return balance;
            return 0;
        }
        /// <summary>
        /// Метод проверки фискального номера чека
        /// </summary>
        public static bool FindFiscalNum(string num)
        {
            // True when any sale check of this desk has exactly this ORDERTAXNUM. string.Equals
            // here is ordinal and case-sensitive, unlike the lower-cased desk comparison.
            return POSTerminalService.HistoryChecks.Where(x =>
            x.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower() &&
             x.CHECKHEAD.ORDERTAXNUM.Equals(num) && x.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods
            && x.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckGoods).ToList().Count > 0;
        }
        /// <summary>
        /// Tests whether the local check history agrees with RROState. With no history for this
        /// desk, it agrees when the shift is closed, or when it is open and an opening fiscal
        /// number is recorded.
        /// </summary>
        public static bool CheckServerStateCorellation(bool offlineMode)
        {
            var checks = POSTerminalService.HistoryChecks.Where(x => x.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower())
                .OrderBy(arg => arg.CHECKHEAD.ORDERNUM).ToList();
            if (checks.Count <= 0)
                return POSTerminalService.RROState.ShiftState == CashRegisterState.Closed ||
                    (POSTerminalService.RROState.ShiftState == CashRegisterState.Opened && !string.IsNullOrWhiteSpace(POSTerminalService.RROState.OpenShiftFiscalNum));
            var lastCHECK = checks.Last();
            // A trailing OfflineEnd document is skipped so that the shift-closing test looks at
            // the document before it, when there is one.
            if (lastCHECK.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OfflineEnd)
            {
                if (checks.Count > 1)
                    lastCHECK = checks[checks.Count - 2];
            }
            // Online, a history ending in a shift close agrees only if RROState also shows the
            // shift closed.
            if (!offlineMode && lastCHECK.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift)
                return POSTerminalService.RROState.ShiftState == CashRegisterState.Closed;

            // Otherwise the real last document, including an OfflineEnd, must hold the number just
            // before NextLocalNum. For example, a last ORDERNUM of 41 agrees with NextLocalNum 42.
            lastCHECK = checks.Last();
            return lastCHECK.CHECKHEAD.ORDERNUM == (POSTerminalService.RROState.NextLocalNum - 1);
        }
        /// <summary>
        /// Returns the highest ORDERNUM among checks of the given fiscal register, compared as a
        /// lower-cased string, or 0 when there are none.
        /// </summary>
        public static long GetLastCheckNum(long cashFiscalNum)
        {
            long retVal = 0;
            var checks = POSTerminalService.HistoryChecks.OrderBy(arg => arg.CHECKHEAD.ORDERNUM).Where(arg => arg.CHECKHEAD.CASHREGISTERNUM.ToLower() == cashFiscalNum.ToString().ToLower()).ToArray();
            if (checks.Length != 0)
                retVal = checks[checks.Length - 1].CHECKHEAD.ORDERNUM;
            return retVal;
        }
        /// <summary>
        /// Orders by creation time rather than order number and returns the ORDERTAXNUM of the
        /// latest check, or an empty string if the register has none.
        /// </summary>
        public static string GetLastFiscalCheckNum(long cashFiscalNum)
        {
            string retVal = "";
            var checks = POSTerminalService.HistoryChecks.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(arg => arg.CHECKHEAD.CASHREGISTERNUM.ToLower() == cashFiscalNum.ToString().ToLower()).ToArray();
            if (checks.Length != 0)
                retVal = checks[checks.Length - 1].CHECKHEAD.ORDERTAXNUM;
            return retVal;
        }
        /// <summary>
        /// Same selection as GetLastCheckNum, returning the check itself or null.
        /// </summary>
        public static CHECK GetLastCheck(long cashFiscalNum)
        {
            CHECK check = null;
            var checks = POSTerminalService.HistoryChecks.OrderBy(arg => arg.CHECKHEAD.ORDERNUM).Where(arg => arg.CHECKHEAD.CASHREGISTERNUM.ToLower() == cashFiscalNum.ToString().ToLower()).ToArray();
            if (checks.Length != 0)
                check = checks[checks.Length - 1];
            return check;
        }
        /// <summary>
        /// Returns 0 when the history is empty.
        /// </summary>
        public static long GetLastShiftCheckNum()
        {
            long retVal = 0;
            var openShiftDate = DateTime.MinValue;
            var closeShiftDate = DateTime.MinValue;
            var checks = POSTerminalService.HistoryChecks;
            if (POSTerminalService.HistoryChecks.Count == 0)
                return retVal;

            var lstChecks = checks.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(arg => arg.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower()).ToList();
            foreach (var lstCheck in lstChecks)
            {
                if (lstCheck.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift && lstCheck.CHECKHEAD.DtCreate > openShiftDate)
                    openShiftDate = lstCheck.CHECKHEAD.DtCreate;
                if (lstCheck.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CloseShift && lstCheck.CHECKHEAD.DtCreate > closeShiftDate)
                    closeShiftDate = lstCheck.CHECKHEAD.DtCreate;
            }
            // Returns 0 when the latest shift is closed. Otherwise it takes the highest order
            // number among sale documents since the last close.
            if (openShiftDate < closeShiftDate)
                return retVal;

            // A document created at the exact close time is counted. No STORNO filter applies
            // here, unlike in GetCashSum.
            var lastShiftChecks = checks.OrderBy(arg => arg.CHECKHEAD.DtCreate).Where(arg => arg.CHECKHEAD.DtCreate >= closeShiftDate && arg.CHECKHEAD.CASHDESKNUM.ToLower() ==
                           POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower() && (arg.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods)).ToList();
            foreach (var lastShiftCheck in lastShiftChecks)
            {
                long orderNum = lastShiftCheck.CHECKHEAD.ORDERNUM;
                if (orderNum > retVal)
                    retVal = orderNum;
            }
            return retVal;
        }
        /// <summary>
        /// True when any return check of this desk refers to orderRetNum. The date ordering has no
        /// effect on the result.
        /// </summary>
        private static bool FindCheckReturn(string orderRetNum)
        {
            var lstChecks = POSTerminalService.HistoryChecks.OrderBy(arg => arg.CHECKHEAD.DtCreate)
                .Where(arg => arg.CHECKHEAD.CASHDESKNUM.ToLower() == POSTerminalService.CashRegisterItem.NumLocal.ToString().ToLower()).ToList();
            foreach (var lstCheck in lstChecks)
            {
                if (lstCheck.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.SaleGoods && lstCheck.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckReturn)
                {
                    if (lstCheck.CHECKHEAD.ORDERRETNUM == orderRetNum)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns one more than the largest numeric CODE, that is, the next free code: codes 3, 10
        /// and 7 give 11. An empty list gives 1, and codes that are all at most 1 give 2.
        /// Convert.ToInt64 throws on a non-numeric CODE and reads a null as 0.
        /// </summary>
        public static long GetMaxCode()
        {
            long _maxCode = 1;
            if (POSTerminalService.NomenclatureWares.Count == 0)
                return _maxCode;
            foreach (var item in POSTerminalService.NomenclatureWares)
            {
                long val = Convert.ToInt64(item.CODE);
                if (_maxCode < val)
                    _maxCode = val;
            }
            return _maxCode + 1;
        }
        public static bool CheckUniqBarCode(string barCode, string code = null)
        {
            // An empty catalogue or a blank barcode counts as unique.
            if (POSTerminalService.NomenclatureWares.Count == 0 || string.IsNullOrWhiteSpace(barCode))
                return true;
            foreach (var item in POSTerminalService.NomenclatureWares)
            {
                // Any ware with this barcode makes it not unique, except, with a code given, the
                // ware of that same code (the one being edited).
                if (barCode == item.BARCODE)
                {
                    // Example: a ware with code "12" has this barcode. Passing code "12" keeps it
                    // unique, while "15" or no code returns false.
                    if (string.IsNullOrWhiteSpace(code))
                        return false;
                    else if (code != item.CODE)
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Looks up the rate of the first ware whose LETTER equals the upper-cased code, so stored
        /// letters must be upper case to match. Returns -1 when nothing matches. A null taxCode
        /// throws from ToUpper.
        /// </summary>
        public static decimal GetTaxPrc(string taxCode)
        {
            var finded = POSTerminalService.NomenclatureWares.Where(x => x.LETTER == taxCode.ToUpper()).ToList();
            if (finded.Count > 0 && !string.IsNullOrWhiteSpace(finded[0].LETTER))
                return finded[0].LETTER_PRC;
            return -1;
        }
        /// <summary>
        /// Same lookup as GetTaxPrc for the excise letter and rate, with -1 when nothing matches.
        /// </summary>
        public static decimal GetExcisePrc(string exciseCode)
        {
            var finded = POSTerminalService.NomenclatureWares.Where(x => x.LETTEREXCISE == exciseCode.ToUpper()).ToList();
            if (finded.Count > 0 && !string.IsNullOrWhiteSpace(finded[0].LETTEREXCISE))
                return finded[0].LETTEREXCISE_PRC;
            return -1;
        }



        
        /// <summary>
        /// Builds a closed registrar entry for each fiscal register seen in stored checks of this
        /// taxpayer, then drops the registers listed as open in openedItems. The taxpayer number is
        /// EDRPOU, or DRFO when EDRPOU is blank, passed through UnTranslitEdrpou with leading zeros
        /// removed. For example, stored registers 100 and 200 with 200 open give only 100.
        /// </summary>
        public static List<TransactionsRegistrarItem> GetClosedRegistrarItems(KeyItem cert, TaxObjectItem[] openedItems = null)
        {
            var edrpou = POSTerminalService.UnTranslitEdrpou(string.IsNullOrWhiteSpace(cert.EDRPOU) ? cert.DRFO : cert.EDRPOU)?.TrimStart('0');
            var lst = new Dictionary<string, TransactionsRegistrarItem>();
            StoreData res = ServerStore.getData(new List<StoreType>() { StoreType.CHECK });
            if (res?.Count > 0)
            {
                foreach (StoreItem item in res)
                {
                    if (item.data != null)
                    {
                        CHECK check = (CHECK)item[typeof(CHECK)];
                        // The first check seen for each register fixes its entry. Convert.ToInt64
                        // throws if the register or desk number is not numeric.
                        if (check.CHECKHEAD.TIN == edrpou && !lst.ContainsKey(check.CHECKHEAD.CASHREGISTERNUM))
                        {
                            lst.Add(check.CHECKHEAD.CASHREGISTERNUM, new TransactionsRegistrarItem { NumFiscal = Convert.ToInt64(check.CHECKHEAD.CASHREGISTERNUM), NumLocal = Convert.ToInt64(check.CHECKHEAD.CASHDESKNUM), Closed = true });
                        }
                    }
                }
            }
            // The copy separates regsList from the dictionary, so entries can be removed from
            // regsList while lst is being enumerated.
            TransactionsRegistrarItem[] regs = new TransactionsRegistrarItem[lst.Values.Count];
            Array.Copy(lst.Values.ToArray(), regs, lst.Values.Count);
            var regsList = regs.ToList();

            if (openedItems != null)
            {
                foreach (var item in openedItems)
                {
                    if (item.TransactionsRegistrars != null)
                        foreach (var tItem in item.TransactionsRegistrars)
                            foreach (var i in lst)
                            {
                                if (tItem.NumFiscal == i.Value.NumFiscal)
                                    foreach (var delItem in regsList)
                                    {
                                        if (tItem.NumFiscal == delItem.NumFiscal)
                                        {
                                            // The break right after Remove leaves the loop over
                                            // regsList before it enumerates the changed list,
                                            // which would otherwise throw
                                            // InvalidOperationException.
                                            regsList.Remove(delItem);
                                            break;
                                        }
                                    }
                            }
                }
            }
            return regsList;
        }
    }
}
