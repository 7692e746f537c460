/*
 * Fixed Ukrainian texts for the cash register screens. They cover section names, shift opening and
 * closing titles and prompts, X- and Z-report captions, certificate validity notes and
 * confirmation messages. Each property returns a constant string, so callers read them like
 * fields. Nothing here formats or combines them.
 */
namespace Language.POSTerminal
{
    /// <summary>
    /// Texts of the cash register screens.
    /// </summary>
    public static class Menu
    {
        public static string AddItem => "Новий товар";
        public static string Cashbox => "Каса";
        public static string CertDaysExpired => "Термін дії сертифіката закінчився";
        /// <summary>
        /// A format string: {0} takes the value shown after the "valid until" text, so callers pass
        /// it through string.Format. None of the other texts has a placeholder.
        /// </summary>
        public static string CertDaysLeft => "Дійсний до {0}";
        public static string Check => "Чек";
        public static string CloseShift => "Зміна закрита";
        public static string CloseTheShift => "Закрити зміну";
        public static string ClosingShift => "Закриття зміни";
        public static string Code => "код";
        /// <summary>
        /// Ends with a colon and a space so the document's fiscal number can be appended directly;
        /// ForTheCashierAlreadyWorking likewise expects the other cashier's name after it.
        /// </summary>
        public static string DocumentFiscalNumber => "ФН документа: ";
        public static string FiscalizationconfirmedGFSU => "Фіскалізацію підтверджено ДПС.";
        public static string FormZReportAndCloseTheShift => "Сформувати Z-звіт і закрити зміну?";
        public static string ForTheCashierAlreadyWorking => "На касі працює інший касир: ";
        public static string Journal => "Журнал";
        public static string Newcheck => "Новий чек";
        public static string Nomenclature => "Товари";
        public static string OpenShift => "Зміна відкрита";
        public static string OpeningShift => "Відкриття зміни";
        public static string OpenTheShift => "Відкрити зміну";
        public static string OpenTheShiftDialog => "Відкрити зміну?";
        public static string PointOfSale => "Господарські одиниці";
        public static string TheGoodsAreAlreadyOnTheListOfItems => "Товар з таким кодом вже є в переліку товарів.";
        public static string TheShiftClosed => "Зміну закрито.";
        public static string WaresInfo => "Товар";
        public static string X_report => "X-звіт";
        public static string Z_report => "Z-звіт";
        public static string Zero => "0";
    }
}
