// Stand-in for the tax service's fiscal server: receiving documents (one online document, or a
// package of offline ones), their rules, fiscal numbers, signed TICKETs and the shift totals.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Xml;
using Newtonsoft.Json;

namespace FiscalServer
{
    public partial class Server
    {
        /// <summary>POST .../doc: one signed document; the answer is the signed TICKET.</summary>
        byte[] Document(byte[] body)
        {
            var (xml, signer) = Verify(body);
            var (doc, stored, rs) = Register(xml, body, signer, false);
            return Sign(Ticket(doc, stored, rs));
        }

        /// <summary>POST .../pck: [4-byte LE length][signed document] items, registered in order, all or
        /// none (a refused one leaves the state as before the package). Also taken when the whole package is CMS-wrapped.</summary>
        object Package(byte[] body)
        {
            List<byte[]> items = Split(body);
            if (items == null)
            {
                try { items = Split(Verify(body).Content); }
                catch (FiscalError) { items = null; }
            }
            if (items == null || items.Count == 0)
                throw new FiscalError(11, "Невірний формат пакета офлайн-документів");
            RegisterState rs = null;
            string before = JsonConvert.SerializeObject(state);
            try
            {
                foreach (byte[] signed in items)
                {
                    var (xml, signer) = Verify(signed);
                    rs = Register(xml, signed, signer, true).State;
                }
            }
            catch
            {
                JsonConvert.PopulateObject(before, state, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                Save();
                throw;
            }
            return new { OfflineSessionId = rs.OfflineSessionId ?? 0, OfflineSeed = rs.OfflineSeed ?? 0 };
        }

        static List<byte[]> Split(byte[] data)
        {
            var items = new List<byte[]>();
            for (int pos = 0; pos < data.Length;)
            {
                if (data.Length - pos < 4) return null;
                int len = BitConverter.ToInt32(data, pos);
                pos += 4;
                if (len <= 0 || len > data.Length - pos) return null;
                items.Add(data[pos..(pos + len)]);
                pos += len;
            }
            return items;
        }

        /// <summary>Checks a document against the register's state and registers it.</summary>
        (FiscalDocument Doc, StoredDocument Stored, RegisterState State) Register(byte[] xml, byte[] signed, Signer signer, bool inPackage)
        {
            FiscalDocument d;
            try { d = FiscalDocument.Parse(xml); }
            catch (Exception e) { throw new FiscalError(11, "Невірний документ: " + e.Message); }
            if (!d.IsZRep && !DocTypeNames.ContainsKey(d.DocType))
                throw new FiscalError(11, "Невідомий тип документа " + d.DocType);
            long num = RegisterNum(d.CashRegisterNum);
            var (_, reg, cashier) = Authorize(num, signer);
            if (reg.Closed)
                throw new FiscalError(5, $"ПРРО {num} закрито");
            RegisterState rs = state.Register(num);

            if (d.Offline)
                CheckOffline(d, reg, rs);
            else if (inPackage)
                throw new FiscalError(11, $"Документ {d.OrderNum} пакета не є офлайн-документом");
            if (d.OrderNum != rs.NextLocalNum)
                throw new FiscalError(10, $"Невірний локальний номер документа {d.OrderNum}, очікується {rs.NextLocalNum}");

            if (d.IsZRep)
            {
                if (!rs.ShiftOpen) throw new FiscalError(17, "Неможливо зареєструвати Z-звіт: зміну не відкрито");
                if (rs.ZRepPresent) throw new FiscalError(18, "Z-звіт цієї зміни вже зареєстровано");
            }
            if (d.DocType == 100 && !d.IsZRep && rs.ShiftOpen)
                throw new FiscalError(6, "Зміну вже відкрито");
            if (rs.ShiftOpen && rs.Opener?.Tin != signer.Tin && !cashier.Chief)
                throw new FiscalError(9, "Зміну відкрито іншим касиром: " + rs.Opener?.Name);
            if (!d.IsZRep && d.DocType == 101 && !rs.ShiftOpen)
                throw new FiscalError(7, "Зміну вже закрито");
            if (!d.IsZRep && d.DocType < 100 && !rs.ShiftOpen)
                throw new FiscalError(8, "Зміну не відкрито");
            StoredDocument cancelled = null;
            if (!d.IsZRep && d.DocType == 0 && d.DocSubType == 1 &&
                !state.Documents.Any(x => x.FiscalNum == d.OrderRetNum && x.DocClass == 0 && x.DocType == 0 && x.DocSubType == 0))
                throw new FiscalError(16, $"Чек продажу з фіскальним номером {d.OrderRetNum} не знайдено");
            if (!d.IsZRep && d.DocType == 0 && d.DocSubType == 5)
                cancelled = state.Documents.FirstOrDefault(x => x.Register == num && x.FiscalNum == d.OrderStorNum && x.DocClass == 0 && !x.Revoked)
                    ?? throw new FiscalError(16, $"Чек з фіскальним номером {d.OrderStorNum} для сторнування не знайдено");

            // Registered: fiscal number, the shift and offline state move on.
            string fiscalNum = d.Offline ? d.OrderTaxNum : (state.NextFiscalNum++).ToString();
            if (!d.IsZRep && d.DocType == 100)
            {
                rs.ShiftOpen = true;
                rs.ShiftId = state.NextShiftId++;
                rs.OpenShiftFiscalNum = fiscalNum;
                rs.ZRepPresent = false;
                rs.Opener = signer;
                state.Shifts.Add(new ShiftRecord { ShiftId = rs.ShiftId, Register = num, Opened = d.Date, OpenedBy = signer });
                EnsureOfflineSession(reg, rs);
            }
            var stored = new StoredDocument
            {
                Register = num, ShiftId = rs.ShiftId, LocalNum = d.OrderNum, FiscalNum = fiscalNum,
                DocClass = d.IsZRep ? 1 : 0, DocType = d.DocType, DocSubType = d.DocSubType, Offline = d.Offline,
                Sum = d.Sum, Received = DateTime.Now, Xml = xml, Signed = signed
            };
            state.Documents.Add(stored);
            if (cancelled != null)
                cancelled.Revoked = true;
            if (d.IsZRep)
                rs.ZRepPresent = true;
            else if (d.DocType == 101)
            {
                rs.ShiftOpen = false;
                ShiftRecord shift = state.Shifts.First(s => s.ShiftId == rs.ShiftId);
                shift.Closed = d.Date;
                shift.ClosedBy = signer;
            }
            rs.NextLocalNum++;
            rs.LastFiscalNum = fiscalNum;
            rs.LastDocHash = FiscalDocument.Hash(xml);
            if (d.Offline)
                rs.OfflineNextLocalNum++;
            if (!d.IsZRep && d.DocType == 103)
            {
                rs.OfflineSessionId = null;
                EnsureOfflineSession(reg, rs);
            }
            Save();
            return (d, stored, rs);
        }

        /// <summary>An offline document's number "session.local.control" and its hash chain.</summary>
        static void CheckOffline(FiscalDocument d, RegisterInfo reg, RegisterState rs)
        {
            if (!reg.Offline)
                throw new FiscalError(12, $"Роботу в режимі офлайн для ПРРО {reg.NumFiscal} заборонено");
            if (rs.OfflineSessionId == null)
                throw new FiscalError(15, "Офлайн-сесію не відкрито");
            string[] parts = (d.OrderTaxNum ?? "").Split('.');
            if (parts.Length != 3 || !long.TryParse(parts[0], out long sid) || !long.TryParse(parts[1], out long local)
                || !uint.TryParse(parts[2], out uint control))
                throw new FiscalError(13, $"Невірний фіскальний номер офлайн-документа \"{d.OrderTaxNum}\"");
            if (sid != rs.OfflineSessionId)
                throw new FiscalError(13, $"Невірний ідентифікатор офлайн-сесії {sid}, очікується {rs.OfflineSessionId}");
            if (local != rs.OfflineNextLocalNum)
                throw new FiscalError(13, $"Невірний офлайн-номер документа {local}, очікується {rs.OfflineNextLocalNum}");
            if (d.OrderNum != rs.NextLocalNum)
                throw new FiscalError(10, $"Невірний локальний номер документа {d.OrderNum}, очікується {rs.NextLocalNum}");
            if (d.PrevDocHash != rs.LastDocHash)
                throw new FiscalError(14, $"Невірний геш попереднього документа у документі {d.OrderNum}");
            if (control != d.ControlNumber(rs.OfflineSeed.Value))
                throw new FiscalError(13, $"Невірне контрольне число офлайн-документа {d.OrderTaxNum}");
        }

        /// <summary>The TICKET XML (windows-1251) for a registered document.</summary>
        static byte[] Ticket(FiscalDocument d, StoredDocument stored, RegisterState rs)
        {
            using var ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = Encoding.GetEncoding(1251) }))
            {
                DateTime now = DateTime.Now;
                w.WriteStartDocument();
                w.WriteStartElement("TICKET");
                w.WriteElementString("UID", d.Uid);
                w.WriteElementString("ORDERDATE", now.ToString("ddMMyyyy"));
                w.WriteElementString("ORDERTIME", now.ToString("HHmmss"));
                w.WriteElementString("ORDERNUM", d.OrderNum.ToString());
                w.WriteElementString("ORDERTAXNUM", stored.FiscalNum);
                if (!d.IsZRep && d.DocType == 100 && rs.OfflineSessionId != null)
                {
                    w.WriteElementString("OFFLINESESSIONID", rs.OfflineSessionId.ToString());
                    w.WriteElementString("OFFLINESEED", rs.OfflineSeed.ToString());
                }
                w.WriteElementString("ERRORCODE", "0");
                w.WriteElementString("VER", "1");
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            return ms.ToArray();
        }

        /// <summary>The shift totals (RequestLastShiftTotals.totals) from the shift's received documents.</summary>
        object Totals(long register, long shiftId)
        {
            var docs = state.Documents
                .Where(x => x.Register == register && x.ShiftId == shiftId && x.DocClass == 0 && !x.Revoked)
                .Select(x => FiscalDocument.Parse(x.Xml)).ToList();
            object OrderType(int subType)
            {
                var list = docs.Where(x => x.DocType == 0 && x.DocSubType == subType).ToList();
                return new
                {
                    sum = list.Sum(x => x.Sum),
                    orderscount = list.Count,
                    payform = list.SelectMany(x => x.Pays).GroupBy(p => (p.Code, p.Name))
                        .Select(g => new { payformcode = g.Key.Code, payformname = g.Key.Name, sum = g.Sum(p => p.Sum) }).ToList(),
                    tax = list.SelectMany(x => x.Taxes).GroupBy(t => (t.Type, t.Name, t.Letter, t.Prc))
                        .Select(g => new
                        {
                            type = g.Key.Type, name = g.Key.Name, letter = g.Key.Letter, prc = g.Key.Prc, sign = false,
                            turnover = g.Sum(t => t.Turnover), sourcesum = (decimal?)null, sum = g.Sum(t => t.Sum)
                        }).ToList()
                };
            }
            var cash = docs.Where(x => x.DocType == 3).ToList();
            return new
            {
                real = OrderType(0),
                ret = OrderType(1),
                cash = new { Sum = cash.Sum(x => x.Sum), Commission = cash.Sum(x => x.Commission), OrdersCount = cash.Count },
                serviceinput = docs.Where(x => x.DocType == 0 && x.DocSubType == 2).Sum(x => x.Sum),
                serviceoutput = docs.Where(x => x.DocType == 0 && x.DocSubType == 4).Sum(x => x.Sum)
            };
        }
    }
}
