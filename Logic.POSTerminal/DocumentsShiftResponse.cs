/*
 * Holds a list of documents for a shift, each with its shift id, fiscal number, document class and
 * check type as strings.
 */
namespace Logic.POSTerminal
{
    public class DocumentsShiftResponse
    {
        public DocumentShift[] Documents { get; set; }
    }

    public class DocumentShift
    {
        public long ShiftId { get; set; }

        public string NumFiscal { get; set; }

        public string DocClass { get; set; }

        public string CheckDocType { get; set; }
    }
}
