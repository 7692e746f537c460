/*
 * Builds a fiscal POS check as a set of row classes and writes it by hand as XML in the
 * Windows-1251 code page. CHECK holds a head, totals, payments, taxes and body rows. WriteXml
 * walks them in that fixed order and picks elements from the DOCTYPE and DOCSUBTYPE in CHECKHEAD.
 * It stops after the head for shift, offline-period and storno documents. The row classes keep
 * amounts in decimal fields whose names start with an underscore and expose them as two-decimal
 * strings. Offline fields on CHECK override the head's tax number and date when they are set.
 */
using Core;
using Core.Common;
using Core.DataIO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Service documents use values 100 to 103 and transaction documents use 0 to 3. WriteXml casts
    /// CHECKHEAD.DOCTYPE to this enum and writes the numeric value back as the DOCTYPE element.
    /// </summary>
    public enum POSCheckDocumentType
    {
        /// <summary>Открытие смены.</summary>
        OpenShift = 100
        ,
        /// <summary>Закрытие смены.</summary>
        CloseShift = 101
        ,
        /// <summary>Начало периода автономного режима</summary>
        OfflineBegin = 102
        ,
        /// <summary>Окончание периода автономного режима</summary>
        OfflineEnd = 103
        ,
        /// <summary>Продажа товара - чек-продажа.</summary>
        SaleGoods = 0
        ,
        /// <summary>Переказ коштів.</summary>
        TransferFunds = 1
        ,
        /// <summary>Обмін валюти.</summary>
        CurrencyExchange = 2
        ,
        /// <summary>Изъятие денежных средств из кассы.</summary>
        CashWithdrawal = 3
    }

    /// <summary>
    /// The subtype is read together with DOCTYPE. WriteXml writes it only for SaleGoods and
    /// CashWithdrawal, and it tests CheckReturn and CheckStorno only under SaleGoods.
    /// </summary>
    public enum POSCheckDocumentSubType
    {
        /// <summary>
        /// Ordinary goods receipt; under SaleGoods it gets no extra head element.
        /// </summary>
        CheckGoods = 0
        ,
        /// <summary>
        /// Return receipt; under SaleGoods it adds ORDERRETNUM to the head.
        /// </summary>
        CheckReturn = 1
        ,
        /// <summary>Службове внесення (аванс для обміну валюти).</summary>
        ServiceDeposit = 2
        ,
        /// <summary>Отримання підкріплення.</summary>
        AdditionalDeposit = 3
        ,
        /// <summary>Службова видача (інкасація для обміну валюти).</summary>
        ServiceIssue = 4
        ,
        /// <summary>
        /// Storno receipt; under SaleGoods it adds ORDERSTORNUM and ends the document right after
        /// CHECKHEAD.
        /// </summary>
        CheckStorno = 5
    }

    /// <summary>
    /// A check containing the inventory record and the table payment methods.
    /// </summary>
    public class CHECK : IStoreable
    {
        // ======================================================================
        //	Readonly members
        // ======================================================================

        [XmlIgnore]
        public List<CSPLibNET.UACertificateInfo> CertList;

        // ======================================================================
        //	Attributes
        // ======================================================================

        /// <summary>Идентификатор чека в таблице БД.</summary>
        [XmlIgnore]
        public long idData;
        [XmlIgnore]
        public bool IsMyCheck;
        /// <summary>Документ не был отправлен.</summary>
        [XmlIgnore]
        public bool NotLoaded;

        /// <summary>Дата создания чека.</summary>
        [XmlIgnore]
        public DateTime OfflineDtCreate; // хранится чек. дата из HEAD (по значению атрибута ORDERDATE)

        [XmlIgnore]
        public long OfflineRegistrarTaxNum;

        /// <summary>
        /// When this is non-blank it takes precedence over CHECKHEAD.ORDERTAXNUM in DocumentTaxNum.
        /// It also switches DocumentDtCreate over to OfflineDtCreate.
        /// </summary>
        [XmlIgnore]
        public string OfflineTaxNum; // фискальный код из CHECKHEAD.ORDERTAXNUM

        /// <summary>Налоговый номер чека.</summary>
        [XmlIgnore]
        public string DocumentTaxNum
        {
            get
            {
                // Falls back to the head's tax number, which is null when CHECKHEAD itself is
                // null.
                return (!string.IsNullOrWhiteSpace(this.OfflineTaxNum) ? this.OfflineTaxNum : this.CHECKHEAD?.ORDERTAXNUM);
            }
        }

        /// <summary>Дата создания чека.</summary>
        [XmlIgnore]
        public DateTime DocumentDtCreate
        {
            get
            {
                // The conditional binds looser than the null operators, so this reads as offline
                // date or (head date, or MinValue when CHECKHEAD is null). The same OfflineTaxNum
                // test as DocumentTaxNum keeps the returned number and date from the same source.
                return (!string.IsNullOrWhiteSpace(this.OfflineTaxNum) ? OfflineDtCreate : this.CHECKHEAD?.DtCreate ?? DateTime.MinValue);
            }
        }

        /// <summary>Информация по чеку (строка заголовка).</summary>
        [XmlElement("CHECKHEAD", Order = 1)]
        public CHECKHEAD CHECKHEAD { get; set; }

        /// <summary>Информация по чеку (итоговые суммы).</summary>
        [XmlElement("CHECKTOTAL", Order = 2)]
        public CHECKTOTAL CHECKTOTAL { get; set; }

        /// <summary>Информация по платежам.</summary>
        [XmlArray("CHECKPAY", Order = 3), XmlArrayItem(ElementName = "ROW")]
        public CHECKPAY[] CHECKPAY { get; set; }

        /// <summary>Информация по налогам.</summary>
        [XmlArray("CHECKTAX", Order = 4), XmlArrayItem(ElementName = "ROW")]
        public CHECKTAX[] CHECKTAX { get; set; }

        /// <summary>Информация по счету.</summary>
        [XmlArray("CHECKBODY", Order = 5), XmlArrayItem(ElementName = "ROW")]
        public CHECKBODY[] CHECKBODY { get; set; }


        /// <summary>RevokeLastOnlineDoc Отозвать последний оперативный чек, выпущенный с этой фискальной памяти. Необходимо 
        /// отозвать если чек типа «Начало автономного режима» заявлен оффлайн по той же фискальной памяти.</summary>
        [XmlIgnore]
        public bool RevokeLastOnlineDoc { get; set; } 

        /// <summary>OfflineRegistratorFiscalNumber (OFLSID - off-line server ID)OFLSID (off-line server ID(если чек отчётный с признаком CHECKHEAD/OFFLINE=true)) - идентификатор автономного сервера ОФУ, выдавшего фискальный код ORDERTAXNUM для применения в автономном режиме.</summary>
        [XmlIgnore]
        public long? OFLSID { get; set; }

        /// <summary> Данных чека для передачи на сервер с XML документом </summary>
        [XmlIgnore]
        public byte[] XML { get; set; }

        /// <summary>
        /// Wraps this check in a fresh StoreItem on every read, keyed by idData. RDT is left at the
        /// default DateTime value.
        /// </summary>
        [XmlIgnore, Core.Common.JSON.Ignore]
        public StoreItem Item
        {
            get
            {
                return new StoreItem()
                {
                    data = this,
                    ID = this.idData,
                    RDT = new DateTime(),
                    RTYPE = StoreType.CHECK
                };
            }
        }
        #region Методы для двоичного представления фискального документа формата «TLV»

        /// <summary>Получить содержимого фискального документа в двоичном формате.</summary>
        public byte[] WriteByteArray()
        {
            // Returns the complete XML document written by WriteXml, including its declaration, in
            // Windows-1251 bytes.
            using (MemoryStream mem = new MemoryStream())
            {
                // WriteXml disposes its own XmlWriter, which flushes all output into mem before
                // ToArray copies it.
                WriteXml(mem);
                return mem.ToArray();
            }
        }

        /// <summary>Получить совокупность полей фискального документа в формате xml.</summary>
        public void WriteXml(Stream stream)
        {
            // Code page 1251 covers the Cyrillic text in names and payment forms. The writer also
            // states this encoding in the XML declaration.
            var settingsx = new XmlWriterSettings
            {
                Encoding = Encoding.GetEncoding(1251),
            };

            using (var xml = XmlWriter.Create(stream, settingsx))
            {
                // CHECKHEAD must be set before this call; every later branch depends on these two
                // values.
                POSCheckDocumentType doctype = (POSCheckDocumentType)CHECKHEAD.DOCTYPE;
                POSCheckDocumentSubType docsubtype = (POSCheckDocumentSubType)CHECKHEAD.DOCSUBTYPE;

                xml.WriteStartDocument();

                xml.WriteStartElement("CHECK");
                // Declares the xsi prefix so that the schema location attribute on the next line
                // can use it.
                xml.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                xml.WriteAttributeString("xsi", "noNamespaceSchemaLocation", null, "check01.xsd");
                xml.WriteStartElement("CHECKHEAD");
                {
                    // Only the six listed types write DOCTYPE. DOCSUBTYPE is written only for
                    // sales and cash withdrawals.
                    switch ((POSCheckDocumentType)this.CHECKHEAD.DOCTYPE)
                    {
                        case POSCheckDocumentType.OpenShift:
                            xml.WriteElement("DOCTYPE", 100);
                            break;
                        case POSCheckDocumentType.CloseShift:
                            xml.WriteElement("DOCTYPE", 101);
                            break;
                        case POSCheckDocumentType.SaleGoods:
                            xml.WriteElement("DOCTYPE", 0);
                            xml.WriteElement("DOCSUBTYPE", this.CHECKHEAD.DOCSUBTYPE);
                            break;
                        case POSCheckDocumentType.CashWithdrawal:
                            xml.WriteElement("DOCTYPE", 3);
                            xml.WriteElement("DOCSUBTYPE", this.CHECKHEAD.DOCSUBTYPE);
                            break;
                        case POSCheckDocumentType.OfflineBegin:
                            xml.WriteElement("DOCTYPE", 102);
                            break;
                        case POSCheckDocumentType.OfflineEnd:
                            xml.WriteElement("DOCTYPE", 103);
                            break;
                    }

                    // Head fields are written in this fixed order for every document type. Only
                    // ORDERRETNUM, ORDERSTORNUM, REVOKELASTONLINEDOC, ORDERTAXNUM and the offline
                    // pair below depend on a condition.
                    xml.WriteElement("UID", this.CHECKHEAD.UID);
                    xml.WriteElement("TIN", this.CHECKHEAD.TIN);
                    xml.WriteElementNN("IPN", this.CHECKHEAD.IPN);
                    xml.WriteElement("ORGNM", this.CHECKHEAD.ORGNM);
                    xml.WriteElement("POINTNM", this.CHECKHEAD.POINTNM);
                    xml.WriteElement("POINTADDR", this.CHECKHEAD.POINTADDR);
                    xml.WriteElement("ORDERDATE", this.CHECKHEAD.ORDERDATE);
                    xml.WriteElement("ORDERTIME", this.CHECKHEAD.ORDERTIME);
                    xml.WriteElement("ORDERNUM", this.CHECKHEAD.ORDERNUM);
                    xml.WriteElement("CASHDESKNUM", this.CHECKHEAD.CASHDESKNUM);
                    xml.WriteElementNN("CASHREGISTERNUM", this.CHECKHEAD.CASHREGISTERNUM);

                    // На этапе подписания документа, печатать метки операций только указанных типов
                    if (doctype == POSCheckDocumentType.SaleGoods && docsubtype == POSCheckDocumentSubType.CheckReturn)
                        xml.WriteElement("ORDERRETNUM", this.CHECKHEAD.ORDERRETNUM);

                    // A storno sale carries the number of the cancelled document here. Its body,
                    // payments and totals are skipped further down.
                    if (doctype == POSCheckDocumentType.SaleGoods && docsubtype == POSCheckDocumentSubType.CheckStorno)
                        xml.WriteElement("ORDERSTORNUM", this.CHECKHEAD.ORDERSTORNUM);

                    // Written as lowercase text. It only appears on a document that opens an
                    // offline period.
                    if (doctype == POSCheckDocumentType.OfflineBegin)
                        xml.WriteElement("REVOKELASTONLINEDOC", RevokeLastOnlineDoc ? "true" : "false");

                    xml.WriteElement("CASHIER", this.CHECKHEAD.CASHIER);
                    xml.WriteElement("LOGOURL", this.CHECKHEAD.LOGOURL);
                    xml.WriteElement("VER", this.CHECKHEAD.VER);

                    // A blank or null fiscal number produces no element at all rather than an
                    // empty one.
                    if (!string.IsNullOrWhiteSpace(this.CHECKHEAD.ORDERTAXNUM))
                        xml.WriteElement("ORDERTAXNUM", this.CHECKHEAD.ORDERTAXNUM);

                    // Доп поля для работы в автономном режиме (актуально с версии 0.29)
                    if (this.CHECKHEAD.OFFLINE)
                    {
                        // The offline flag and the hash of the previous document are written only
                        // for checks issued offline. PREVDOCHASH is never written when OFFLINE is
                        // false.
                        xml.WriteElement("OFFLINE", "true");
                        xml.WriteElementNN("PREVDOCHASH", this.CHECKHEAD.PREVDOCHASH);
                    }
                }
                xml.WriteEndElement();

                // на этом можно закончить
                if (doctype == POSCheckDocumentType.OfflineBegin ||
                    doctype == POSCheckDocumentType.OfflineEnd ||
                    doctype == POSCheckDocumentType.OpenShift ||
                    doctype == POSCheckDocumentType.CloseShift ||
                    doctype == POSCheckDocumentType.SaleGoods && docsubtype == POSCheckDocumentSubType.CheckStorno)
                {
                    xml.WriteEndElement();
                    xml.WriteEndDocument();
                    return;
                }

                // Every remaining document type writes totals, so CHECKTOTAL must not be null
                // here. All three amounts come from two-decimal invariant-culture strings.
                xml.WriteStartElement("CHECKTOTAL");
                {
                    xml.WriteElement("SUM", this.CHECKTOTAL.SUM);//  будет обрабатываться поле _SUM
                    xml.WriteElement("RNDSUM", this.CHECKTOTAL.RNDSUM);//  будет обрабатываться поле _RNDSUM
                    xml.WriteElement("NORNDSUM", this.CHECKTOTAL.NORNDSUM);//  будет обрабатываться поле _NORNDSUM

                    // Не облагаемая НДС сумма по чеку в денежном выражении
                    if (doctype == POSCheckDocumentType.CashWithdrawal)
                    {
                        // A cash withdrawal reports its whole sum as the non-taxable sum and adds
                        // the commission. Other types write neither element.
                        xml.WriteElement("NOTAXSUM", this.CHECKTOTAL.SUM);//  будет обрабатываться поле _SUM
                        xml.WriteElement("COMMISSION", this.CHECKTOTAL.COMMISSION);//  будет обрабатываться поле _Commission
                    }
                }
                xml.WriteEndElement();

                if (this.CHECKPAY != null && this.CHECKPAY.Length > 0)
                {
                    // Only payments with a positive amount are written. ROWNUM counts positions in
                    // this filtered list, so amounts 0, 50 and 20 become rows 1 and 2. If every
                    // payment is zero, no CHECKPAY element appears.
                    var pays = this.CHECKPAY.Where(x => x._SUM > 0).ToList();

                    if (pays.Count > 0)
                    {
                        xml.WriteStartElement("CHECKPAY");
                        for (var i = 0; i < pays.Count; i++)
                        {
                            var payElement = pays[i];
                            xml.WriteStartElement("ROW");
                            xml.WriteAttributeString("ROWNUM", (i + 1).ToString());
                            xml.WriteElementNN("PAYFORMCD", payElement.PAYFORMCD);//  будет обрабатываться поле PAYFORMCD
                            xml.WriteElementNN("PAYFORMNM", payElement.PAYFORMNM);//  будет обрабатываться поле PAYFORMNM
                            xml.WriteElementNN("SUM", payElement.SUM);//  будет обрабатываться поле _SUM
                            xml.WriteElementNN("PROVIDED", payElement.PROVIDED);//  будет обрабатываться поле _SUMPROVIDED
                            xml.WriteElementNN("REMAINS", payElement.REMAINS);//  будет обрабатываться поле _REMAINDER

                            // Payment-system details are written only for a form named exactly
                            // "КАРТКА". This test is case-sensitive, unlike the upper-casing in
                            // PAYFORMCD.
                            if (payElement.PAYFORMNM == "КАРТКА" && payElement.PAYSYS != null && payElement.PAYSYS.Length > 0)
                            {
                                // Only the first entry decides whether the PAYSYS block is
                                // written. Once it is written, every entry gets a ROW, even one
                                // whose three fields are all blank.
                                if (!string.IsNullOrWhiteSpace(payElement.PAYSYS[0].NAME) ||
                                    !string.IsNullOrWhiteSpace(payElement.PAYSYS[0].ACQUIRETRANSID) ||
                                    !string.IsNullOrWhiteSpace(payElement.PAYSYS[0].AUTHCD))
                                {
                                    xml.WriteStartElement("PAYSYS");

                                    for (var j = 0; j < payElement.PAYSYS.Length; j++)
                                    {
                                        var paySystem = payElement.PAYSYS[j];
                                        xml.WriteStartElement("ROW");
                                        xml.WriteAttributeString("ROWNUM", (j + 1).ToString());
                                        // Each tag inside a payment-system row is written only
                                        // when its value is non-blank, so a row can end up empty
                                        // apart from ROWNUM.
                                        if (!string.IsNullOrWhiteSpace(payElement.PAYSYS[j].NAME))
                                            xml.WriteElement("NAME", paySystem.NAME);//  будет обрабатываться поле NAME

                                        if (!string.IsNullOrWhiteSpace(payElement.PAYSYS[j].ACQUIRETRANSID))
                                            xml.WriteElement("ACQUIRETRANSID", paySystem.ACQUIRETRANSID);//  будет обрабатываться поле ACQUIRETRANSID

                                        if (!string.IsNullOrWhiteSpace(payElement.PAYSYS[j].AUTHCD))
                                            xml.WriteElement("AUTHCD", paySystem.AUTHCD);//  будет обрабатываться поле AUTHCD
                                        xml.WriteEndElement();
                                    }

                                    xml.WriteEndElement();
                                }
                            }

                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                }

                // Unlike payments, tax rows are not filtered. ROWNUM follows array position
                // starting at 1, and the ROWNUM property of each row is not used.
                if (this.CHECKTAX != null && this.CHECKTAX.Length > 0)
                {
                    xml.WriteStartElement("CHECKTAX");
                    for (var i = 0; i < this.CHECKTAX.Length; i++)
                    {
                        var taxElement = this.CHECKTAX[i];
                        xml.WriteStartElement("ROW");

                        xml.WriteAttributeString("ROWNUM", (i + 1).ToString());
                        xml.WriteElementNN("TYPE", taxElement.TYPE);//  будет обрабатываться поле TYPE
                        xml.WriteElementNN("NAME", taxElement.NAME);//  будет обрабатываться поле NAME
                        xml.WriteElementNN("LETTER", taxElement.LETTER);//  будет обрабатываться поле LETTER
                        xml.WriteElementNN("PRC", taxElement.PRC);//  будет обрабатываться поле _PRC
                        xml.WriteElementNN("TURNOVER", taxElement.TURNOVER);//  будет обрабатываться поле _TURNOVER
                        xml.WriteElementNN("SUM", taxElement.SUM);//  будет обрабатываться поле _SUM
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }

                // Body rows are numbered by array position. Their content is chosen by document
                // type: withdrawals write recipient fields, and all other types write goods
                // fields.
                if (this.CHECKBODY != null && this.CHECKBODY.Length > 0)
                {
                    xml.WriteStartElement("CHECKBODY");
                    for (var i = 0; i < this.CHECKBODY.Length; i++)
                    {
                        var bodyElement = this.CHECKBODY[i];
                        xml.WriteStartElement("ROW");

                        xml.WriteAttributeString("ROWNUM", (i + 1).ToString());

                        // A withdrawal row holds code, name, cost, recipient name and tax number,
                        // and a comment. It has no quantity, price or tax letters.
                        if (doctype == POSCheckDocumentType.CashWithdrawal)
                        {
                            xml.WriteElementNN("CODE", bodyElement.CODE);//  будет обрабатываться поле CODE
                            xml.WriteElementNN("NAME", bodyElement.NAME);//  будет обрабатываться поле NAME
                            xml.WriteElementNN("COST", bodyElement.COST);//  будет обрабатываться поле COST
                            xml.WriteElementNN("RECIPIENTNM", bodyElement.RECIPIENTNM);//  будет обрабатываться поле RECIPIENTNM
                            xml.WriteElementNN("RECIPIENTIPN", bodyElement.RECIPIENTIPN);//  будет обрабатываться поле RECIPIENTIPN
                            xml.WriteElementNN("COMMENT", bodyElement.COMMENT);//  будет обрабатываться поле COMMENT

                        }
                        else
                        {
                            xml.WriteElementNN("CODE", bodyElement.CODE);//  будет обрабатываться поле CODE
                            xml.WriteElementNN("BARCODE", bodyElement.BARCODE);//  будет обрабатываться поле BARCODE
                            xml.WriteElementNN("UKTZED", bodyElement.UKTZED);//  будет обрабатываться поле UKTZED
                            xml.WriteElementNN("DKPP", bodyElement.DKPP);//  будет обрабатываться поле DKPP
                            xml.WriteElementNN("NAME", bodyElement.NAME);//  будет обрабатываться поле NAME
                            // The unit code is written only when it parses as an integer above
                            // zero. A value of "0", blank or non-numeric text leaves UNITCD out.
                            if (Int32.TryParse(bodyElement.UNITCD, out int unitcd) && unitcd > 0) xml.WriteElementNN("UNITCD", bodyElement.UNITCD); //  будет обрабатываться поле UNITCD
                            xml.WriteElementNN("UNITNM", bodyElement.UNITNM);//  будет обрабатываться поле UNITNM
                            xml.WriteElementNN("AMOUNT", bodyElement.AMOUNT);//  будет обрабатываться поле _AMOUNT
                            // A positive check price overrides the ordinary price. For example,
                            // _PRICECHECK 0 writes PRICE, and _PRICECHECK 12.50 writes PRICECHECK.
                            xml.WriteElementNN("PRICE", bodyElement._PRICECHECK > 0 ? bodyElement.PRICECHECK : bodyElement.PRICE);//  будет обрабатываться поле _PRICECHECK или _PRICE

                            // Tax letters go through WriteElement, not WriteElementNN, the same
                            // way as the head fields.
                            xml.WriteElement("LETTERS", bodyElement.LETTERS);//  будет обрабатываться поле LETTERS

                            xml.WriteElementNN("COST", bodyElement.COST);//  будет обрабатываться поле COST

                            // A body row can hold at most one excise label. When present, it is
                            // wrapped as the single ROW 1 of EXCISELABELS.
                            if (!string.IsNullOrWhiteSpace(bodyElement.ExciseLabel))
                            {
                                xml.WriteStartElement("EXCISELABELS");
                                xml.WriteStartElement("ROW");
                                xml.WriteAttributeString("ROWNUM", "1");
                                xml.WriteElement("EXCISELABEL", bodyElement.ExciseLabel);
                                xml.WriteEndElement();
                                xml.WriteEndElement();
                            }
                        }

                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }

                // Closes CHECK for the full documents; the early return above closes it for
                // head-only documents.
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        #endregion
    }

    /// <summary>
    /// One tax row of the check. Rates and amounts are decimals exposed as strings for XML, and
    /// WriteXml writes TYPE, NAME, LETTER, PRC, TURNOVER and SUM.
    /// </summary>
    public class CHECKTAX
    {
        [XmlAttribute("ROWNUM")]
        public int ROWNUM { get; set; }
        public int TYPE { get; set; }
        public string NAME { get; set; }
        public string LETTER { get; set; }
        [XmlIgnore]
        public decimal _PRC { get; set; }
        /// <summary>
        /// The getter always returns two decimals with a dot, so a rate of 20 becomes "20.00". The
        /// setter first parses with the Ukrainian culture, where a comma is the decimal separator,
        /// so "20,00" reads as 20. If that fails it retries with the US culture. If both fail,
        /// TryParse leaves b at zero and the rate is stored as 0.
        /// </summary>
        public string PRC { get { return _PRC.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _PRC = b; } }
        public bool SIGN { get; set; }
        [XmlIgnore]
        public decimal _TURNOVER { get; set; }
        /// <summary>
        /// Same two-step parse and two-decimal output as PRC, applied to the taxable turnover.
        /// </summary>
        public string TURNOVER { get { return _TURNOVER.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _TURNOVER = b; } }
        [XmlIgnore]
        public decimal _SUM { get; set; }
        /// <summary>
        /// Same two-step parse and two-decimal output as PRC, applied to the tax amount.
        /// </summary>
        public string SUM { get { return _SUM.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _SUM = b; } }
    }

    /// <summary>
    /// One payment row. WriteXml reads the string forms of its amounts and the code derived from
    /// PAYFORMNM, and skips rows whose _SUM is not positive.
    /// </summary>
    public class CHECKPAY
    {
        [XmlAttribute("ROWNUM")]
        public int ROWNUM { get; set; }
        /// <summary>
        /// Read-only and derived: 0 when the upper-cased form name equals "ГОТІВКА", otherwise 1.
        /// PAYFORMNM must be non-null when this is read. Because it has no setter, XmlSerializer
        /// does not emit it; only WriteXml writes it.
        /// </summary>
        public int PAYFORMCD { get { return PAYFORMNM.ToUpper() == "ГОТІВКА" ? 0 : 1; } }
        public string PAYFORMNM { get; set; }
        [XmlIgnore]
        public decimal _SUM { get; set; }
        [XmlIgnore]
        public decimal _SUMPROVIDED { get; set; }
        [XmlIgnore]
        public decimal _REMAINDER { get; set; }
        /// <summary>
        /// Amount paid with this form; parsing and formatting follow the same rules as the tax row
        /// strings.
        /// </summary>
        public string SUM { get { return _SUM.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _SUM = b; } }
        /// <summary>
        /// Amount handed over by the customer, stored in _SUMPROVIDED.
        /// </summary>
        public string PROVIDED { get { return _SUMPROVIDED.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _SUMPROVIDED = b; } }
        /// <summary>
        /// Change returned, stored in _REMAINDER; for example 100 provided against a sum of 80
        /// would normally carry 20 here.
        /// </summary>
        public string REMAINS { get { return _REMAINDER.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _REMAINDER = b; } }
        [XmlArray("PAYSYS")]
        [XmlArrayItem(ElementName = "ROW")]
        public PAYSYS[] PAYSYS { get; set; }
    }
    /// <summary>
    /// Card payment-system data for one row. WriteXml writes each of its three strings only when
    /// non-blank.
    /// </summary>
    public class PAYSYS
    {
        [XmlAttribute("ROWNUM")]
        public int ROWNUM { get; set; }
        public string NAME { get; set; }
        public string AUTHCD { get; set; }
        public string ACQUIRETRANSID { get; set; }
    }

    /// <summary>
    /// Row shape for an excise label. WriteXml writes the label from the body row's ExciseLabel
    /// string rather than from this class.
    /// </summary>
    public class EXCISELABELS
    {
        [XmlAttribute("ROWNUM")]
        public int ROWNUM { get; set; }
        public string EXCISELABEL { get; set; }
    }
    /// <summary>
    /// Header of the check. Its values are written as the first XML section, and DOCTYPE and
    /// DOCSUBTYPE decide what the rest of WriteXml emits.
    /// </summary>
    public class CHECKHEAD
    {
        /// <summary>
        /// Holds a POSCheckDocumentType value as an int; WriteXml casts it without checking range.
        /// </summary>
        public int DOCTYPE { get; set; }

        /// <summary>
        /// Holds a POSCheckDocumentSubType value as an int.
        /// </summary>
        public int DOCSUBTYPE { get; set; }

        public Guid UID { get; set; }

        public string TIN { get; set; }

        public string IPN { get; set; }

        public string ORGNM { get; set; }

        public string POINTNM { get; set; }

        public string POINTADDR { get; set; }

        /// <summary>
        /// Text in day-month-year order with a four-digit year, as read by DtCreate: characters 0-1
        /// give the day, 2-3 the month and 4-7 the year.
        /// </summary>
        public string ORDERDATE { get; set; }

        /// <summary>
        /// Six digits of hours, minutes and seconds; for example "093015" gives 09:30:15 in
        /// DtCreate.
        /// </summary>
        public string ORDERTIME { get; set; }

        public long ORDERNUM { get; set; }

        public string CASHDESKNUM { get; set; }

        public string CASHREGISTERNUM { get; set; }

        public string ORDERRETNUM { get; set; }

        public string ORDERSTORNUM { get; set; }

        public string CASHIER { get; set; }

        public string LOGOURL { get; set; }

        public int VER { get; set; }

        /// <summary>
        /// Fiscal number written to the XML only when non-blank; CHECK.DocumentTaxNum returns it
        /// unless an offline number is set.
        /// </summary>
        public string ORDERTAXNUM { get; set; }

        /// <summary>признак того, что чек выдан в автономном режиме </summary>
        public bool OFFLINE { get; set; }
        public string PREVDOCHASH { get; set; }
        public bool STORNO { get; set; }

        /// <summary>Дата создания чека.</summary>
        [XmlIgnore]
        public DateTime DtCreate
        {
            // Returns MinValue when ORDERDATE is blank. Otherwise it builds the date from fixed
            // substrings of ORDERDATE and ORDERTIME. A shorter string or non-digit text throws
            // instead of returning a default, and ORDERTIME is read only when ORDERDATE is
            // present.
            get
            {
                DateTime d = DateTime.MinValue;
                if (!string.IsNullOrWhiteSpace(ORDERDATE))
                {
                    d = new DateTime(
                        Convert.ToInt32(ORDERDATE.Substring(4, 4)),
                        Convert.ToInt32(ORDERDATE.Substring(2, 2)),
                        Convert.ToInt32(ORDERDATE.Substring(0, 2))
                        ,
                        Convert.ToInt32(ORDERTIME.Substring(0, 2)),
                        Convert.ToInt32(ORDERTIME.Substring(2, 2)),
                        Convert.ToInt32(ORDERTIME.Substring(4, 2))
                        );
                }
                return d;
            }
        }
    }

    /// <summary>
    /// Check totals. WriteXml writes SUM, RNDSUM and NORNDSUM for every full document, and NOTAXSUM
    /// and COMMISSION only for cash withdrawals.
    /// </summary>
    public class CHECKTOTAL
    {
        [XmlIgnore]
        public decimal _Commission { get; set; }
        [XmlIgnore]
        public decimal _SUM { get; set; }
        public decimal _RNDSUM { get; set; }
        public decimal _NORNDSUM { get; set; }
        /// <summary>
        /// Total of the check. The same value is reused as NOTAXSUM for withdrawals; it is parsed
        /// and formatted like the other amount strings.
        /// </summary>
        public string SUM { get { return _SUM.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _SUM = b; } }
        /// <summary>
        /// Rounded total, stored in _RNDSUM.
        /// </summary>
        public string RNDSUM { get { return _RNDSUM.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _RNDSUM = b; } }
        /// <summary>
        /// Total before rounding, stored in _NORNDSUM.
        /// </summary>
        public string NORNDSUM { get { return _NORNDSUM.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _NORNDSUM = b; } }
        /// <summary>
        /// Commission amount, written only on cash-withdrawal documents.
        /// </summary>
        public string COMMISSION { get { return _Commission.ToString("F2", CultureInfo.InvariantCulture); } set { if (!decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal b)) decimal.TryParse(value, NumberStyles.Any, new CultureInfo("en-US"), out b); _Commission = b; } }
    }
}
