/*
 * Defines the JSON shapes exchanged with the POS terminal service, bound to lowercase keys through
 * Newtonsoft.Json attributes, plus an envelope that carries a call's outcome back to callers. Tax
 * objects nest their transactions registrars; registrar status, document lookups and shift totals
 * each have their own types. ShiftTotals nests per-direction totals, which in turn list pay forms
 * and taxes. Members without JsonProperty rely on Newtonsoft's default matching by property name,
 * which ignores case when deserializing.
 */
using System.Collections.Generic;
using System.Net;
using CSPLibNET;
using Newtonsoft.Json;

namespace Logic.POSTerminal
{
    /// <summary>
    /// Result envelope: HTTP status, the server's own error code and a message, next to the payload
    /// and request document typed as object, so callers must cast them to the type the command
    /// returns.
    /// </summary>
    public class POSTerminalResponseObjects
    {
        public string Message { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public POSServerErrorCode ServerErrorCode { get; set; }
        public object Response { get; set; }
        public object RequestDocument { get; set; }
        public List<UACertificateInfo> CertList { get; set; }
    }

    /// <summary>
    /// Root of the tax objects reply; TaxObjects stays null if the JSON has no 'taxobjects' key.
    /// </summary>
    public class ResponseObjects
    {
        [JsonProperty("taxobjects")]
        public TaxObjectItem[] TaxObjects { get; set; }
    }

    public class TaxObjectItem
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("entity")]
        public long Entity { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("orgname")]
        public string OrgName { get; set; }

        [JsonProperty("tin")]
        public string Tin { get; set; }

        [JsonProperty("ipn")]
        public string Ipn { get; set; }

        /// <summary>
        /// Registrars are nested inside their tax object, so a registrar list is reached only
        /// through the tax object that owns it.
        /// </summary>
        [JsonProperty("transactionsregistrars")]
        public TransactionsRegistrarItem[] TransactionsRegistrars { get; set; }
    }

    public class TransactionsRegistrarItem
    {
        /// <summary>
        /// Held as long here, while document fiscal numbers elsewhere in this file are strings.
        /// </summary>
        [JsonProperty("numfiscal")]
        public long NumFiscal { get; set; }

        [JsonProperty("numlocal")]
        public long NumLocal { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("closed")]
        public bool Closed { get; set; }
    }

    /// <summary>
    /// Registrar status reply: shift state and id, the name, issuer id, serial and subject key id
    /// fields, numbering counters and offline-session parameters.
    /// </summary>
    public class RequestStatusRRO
    {
        [JsonProperty("shiftstate")]
        public CashRegisterState ShiftState { get; set; }

        [JsonProperty("shiftid")]
        public long ShiftId { get; set; }

        [JsonProperty("openshiftfiscalnum")]
        public string OpenShiftFiscalNum { get; set; }

        [JsonProperty("zreppresent")]
        public bool ZRepPresent { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("issuerid")]
        public string IssuerId { get; set; }

        [JsonProperty("serial")]
        public string Serial { get; set; }

        [JsonProperty("subjectkeyid")]
        public string SubjectKeyId { get; set; }

        [JsonProperty("nextlocalnum")]
        public long NextLocalNum { get; set; }

        /// <summary>
        /// Has no JsonProperty, so it is filled only if the JSON happens to carry a key matching
        /// its name; otherwise it stays 0 until code sets it.
        /// </summary>
        public long NextLocalNumForSend { get; set; }

        [JsonProperty("lastfiscalnum")]
        public string LastFiscalNum { get; set; }

        /// <summary>
        /// Nullable, so an absent or null value stays distinct from zero; POSTerminalCall takes the
        /// same pair as long? for its offline overload.
        /// </summary>
        [JsonProperty("offlinesessionid")]
        public long? OfflineSessionId { get; set; }

        [JsonProperty("offlineseed")]
        public long? OfflineSeed { get; set; }

        [JsonProperty("offlinesupported")]
        public bool OfflineSupported { get; set; }

        [JsonProperty("chiefcashier")]
        public bool ChiefCashier { get; set; }

        /// <summary>
        /// Nullable like the other offline fields, whereas NextLocalNum is a plain long and becomes
        /// 0 when missing.
        /// </summary>
        [JsonProperty("offlinenextlocalnum")]
        public long? OfflineNextLocalNum { get; set; }

        [JsonProperty("offlinesessionduration")]
        public int? OfflineSessionDuration { get; set; }

        [JsonProperty("offlinesessionsmonthlyduration")]
        public int? OfflineSessionsMonthlyDuration { get; set; }
    }

    /// <summary>
    /// These enums carry no StringEnumConverter, unlike DocExtReq.Type, so when serialized they are
    /// written as numbers.
    /// </summary>
    public class DocumentInfoByLocalNumResp
    {
        [JsonProperty("numfiscal")]
        public string NumFiscal { get; set; }

        [JsonProperty("docclass")]
        public POSDocumentClass DocClass { get; set; }

        [JsonProperty("checkdocumenttype")]
        public POSCheckDocumentType CheckDocumentType { get; set; }

        [JsonProperty("revoked")]
        public bool Revoked { get; set; }
    }

    /// <summary>
    /// Request body mirroring the three members that the POSTerminalCall overload taking a long
    /// registrar number fills.
    /// </summary>
    class DocExtReq
    {
        [JsonProperty("numfiscal")]
        public string NumFiscal { get; set; }

        [JsonProperty("registrarnumfiscal")]
        public long RegistrarNumFiscal { get; set; }

        /// <summary>
        /// StringEnumConverter writes Type as its member name, for example OriginalXml, instead of
        /// its number; with no JsonProperty the key is 'Type'.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public DocumentRequestType Type { get; set; }
    }

    /// <summary>
    /// No JsonProperty attributes, so keys are matched by property name; ResultCode is kept as a
    /// string rather than a number.
    /// </summary>
    public class CmdDocExtResp
    {
        public string UID { get; set; }
        public string Data { get; set; }
        public string ResultCode { get; set; }
        public string ResultText { get; set; }
    }

    public class RequestLastShiftTotals
    {
        [JsonProperty("shiftstate")]
        public CashRegisterState ShiftState { get; set; }

        [JsonProperty("zreppresent")]
        public bool ZRepPresent { get; set; }

        [JsonProperty("totals")]
        public ShiftTotals Totals { get; set; }
    }

    /// <summary>
    /// Real and Ret share one type with pay forms and taxes, while Cash uses a separate shape that
    /// adds Commission.
    /// </summary>
    public class ShiftTotals
    {
        [JsonProperty("real")]
        public ShiftTotalsOrderType Real { get; set; }

        [JsonProperty("ret")]
        public ShiftTotalsOrderType Ret { get; set; }

        /// <summary>
        /// Members of ShiftTotalsCash have no attributes, unlike their siblings, so their keys are
        /// matched by property name.
        /// </summary>
        [JsonProperty("cash")]
        public ShiftTotalsCash Cash { get; set; }

        [JsonProperty("serviceinput")]
        public decimal ServiceInput { get; set; }

        [JsonProperty("serviceoutput")]
        public decimal ServiceOutput { get; set; }
    }

    public class ShiftTotalsOrderType
    {
        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("orderscount")]
        public int OrdersCount { get; set; }

        /// <summary>
        /// Both lists stay null, not empty, when the JSON omits them, so code iterating them needs
        /// a null check.
        /// </summary>
        [JsonProperty("payform")]
        public List<ShiftTotalsPayForm> PayForm { get; set; }

        [JsonProperty("tax")]
        public List<ShiftTotalsTax> Tax { get; set; }
    }

    public class ShiftTotalsCash
    {
        public decimal Sum { get; set; }
        public decimal Commission { get; set; }
        public int OrdersCount { get; set; }
    }

    public class ShiftTotalsPayForm
    {
        /// <summary>
        /// Stored under shortened names ending in Cd and Nm but bound to the full 'payformcode' and
        /// 'payformname' keys.
        /// </summary>
        [JsonProperty("payformcode")]
        public string PayFormCd { get; set; }

        [JsonProperty("payformname")]
        public string PayFormNm { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }

    public class ShiftTotalsTax
    {
        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("letter")]
        public string Letter { get; set; }

        [JsonProperty("prc")]
        public decimal Prc { get; set; }

        [JsonProperty("sign")]
        public bool Sign { get; set; }

        [JsonProperty("turnover")]
        public decimal Turnover { get; set; }

        /// <summary>
        /// Nullable, unlike Turnover and Sum, so a missing 'sourcesum' stays null instead of
        /// becoming 0.
        /// </summary>
        [JsonProperty("sourcesum")]
        public decimal? SourceSum { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }
    }
}
