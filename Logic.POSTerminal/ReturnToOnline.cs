using Core;
using Core.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Ends an offline session: its documents go to the server as one package that closes with
    /// the offline end document, and the register goes on online in the server's new offline
    /// session.
    /// </summary>
    public class ReturnToOnline
    {
        /// <summary>
        /// Sends the session's documents from RROState.NextLocalNumForSend on, with an offline end
        /// document made here when the session has none yet. A refusal, or a server that has passed
        /// the session's numbers, throws ServerDataError; a lost connection throws as well, leaving
        /// the end document for DeleteEndOfflineCheckAndReturnNum.
        /// </summary>
        public bool Run(OfflineRequestDelegate offlineRequest)
        {
            POSTerminalService service = POSTerminalService.Instance();
            RequestStatusRRO state = POSTerminalService.RROState;
            List<StoredDoc> docs = Store.GetOfflineChecks(0, POSTerminalService.CashRegisterItem.NumFiscal, state.OfflineSessionId);
            // The server's next number past the session's first document: it has numbered documents
            // in the session's place, so the session can no longer be sent in order. Otherwise every
            // document of the session is at or above that number.
            if (docs.Count > 0 && docs[0].OrderNum < state.NextLocalNumForSend)
                throw new ServerDataError(POSServerErrorCode.InvalidLocalNum, "Нумерація чеків не відповідає даним фіскального сервера. Фіскалізація чеків поточної офлайн сесії неможлива.");
            if (docs.Count > 0)
            {
                StoredDoc last = docs[docs.Count - 1];
                if (last.DocClass != StoreType.CHECK || last.CheckDocType != POSCheckDocumentType.OfflineEnd)
                {
                    CHECK end = POSTerminalService.MakeOfflineEnd(DateTime.Now, last.OrderNum + 1);
                    Store.SaveCheck(end);
                    docs.Add(new StoredDoc { ID = end.idData, DocClass = StoreType.CHECK, OrderNum = end.CHECKHEAD.ORDERNUM, CheckDocType = POSCheckDocumentType.OfflineEnd, XML = end.XML });
                }
                service.OfflineData.StartSend = true;
                Store.SaveOfflineData(service.OfflineData);
                POSPackageResp resp = POSTerminalService.SendPackage(docs.Select(d => d.XML));
                state.OfflineSessionId = resp.OfflineSessionId;
                state.OfflineSeed = resp.OfflineSeed;
                state.NextLocalNum = docs[docs.Count - 1].OrderNum + 1;
            }
            state.OfflineNextLocalNum = 1;
            service.OfflineData.StartSend = false;
            service.OfflineData.BeginOfflineDocID = null;
            service.OfflineMode = false;
            Store.SaveOfflineData(service.OfflineData);
            return true;
        }

        /// <summary>The offline number to go on with: one past the session's stored offline documents.</summary>
        public static void SetupCheckNextNum(long? offlineSessionId)
        {
            POSTerminalService.SetNextOfflineCheckNum(Store.GetOfflineChecks(0, POSTerminalService.CashRegisterItem.NumFiscal, offlineSessionId).Count + 1);
        }

        /// <summary>
        /// Deletes the session's last document when it is an offline end document not accepted;
        /// returns its local number and offline fiscal number, the numbers to go on with (null when
        /// there is none).
        /// </summary>
        public static Tuple<long, string> DeleteEndOfflineCheckAndReturnNum(long? offlineSessionId)
        {
            StoredDoc last = Store.GetOfflineChecks(0, POSTerminalService.CashRegisterItem.NumFiscal, offlineSessionId).LastOrDefault();
            if (last == null || last.DocClass != StoreType.CHECK || last.CheckDocType != POSCheckDocumentType.OfflineEnd)
                return null;
            CHECK end = Store.GetCheck(last.ID);
            Store.DeleteCheck(last.ID);
            POSTerminalService.HistoryChecks.RemoveAll(x => x.idData == last.ID);
            return new Tuple<long, string>(last.OrderNum, end?.CHECKHEAD.ORDERTAXNUM);
        }

        /// <summary>
        /// Ends the register's offline session left unfinished on the server (its next local number
        /// given) with an offline end document, off the caller's thread; then success, or error.
        /// </summary>
        public static void SendDocForEndOffline(DateTime date, long nextLocalNum, EmptyDelegate success, EmptyDelegate error)
        {
            Task.Run(() =>
            {
                RequestStatusRRO state = POSTerminalService.RROState;
                long offlineNum = state.OfflineNextLocalNum ?? 1;
                try
                {
                    // The end document carries the hash of the register's last document, so that
                    // one is fetched when this terminal lacks it.
                    if (nextLocalNum > 1 && string.IsNullOrEmpty(POSTerminalService.PrevDocHash(nextLocalNum)))
                        POSTerminalService.Instance().ProcessCheckByNum(nextLocalNum - 1, POSTerminalService.CashRegisterItem.NumFiscal);
                    CHECK end = POSTerminalService.MakeOfflineEnd(date, nextLocalNum);
                    POSPackageResp resp = POSTerminalService.SendPackage(new[] { end.XML });
                    Store.SaveCheck(end);
                    state.OfflineSessionId = resp.OfflineSessionId;
                    state.OfflineSeed = resp.OfflineSeed;
                    state.OfflineNextLocalNum = 1;
                    POSTerminalService.SetNextCheckNum(nextLocalNum + 1);
                }
                catch (Exception ex)
                {
                    Logger.LogException("ReturnToOnline.SendDocForEndOffline", ex);
                    POSTerminalService.SetNextOfflineCheckNum(offlineNum);
                    error?.Invoke();
                    return;
                }
                success?.Invoke();
            });
        }
    }
}
