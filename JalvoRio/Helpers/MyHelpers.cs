/*
 * Builds shared screen pieces and the receipt in two forms: an HTML page filled into an embedded
 * template, and a plain-text message. Both forms take their title from GetCheckTitle, and the HTML
 * rows are built with GetRow and Separator. The file operations are report and catalogue CSV
 * export, catalogue import, and database backup, restore and re-creation. They all follow one
 * path: ask the user on the UI thread, show the page mask, do the work inside Task.Run, then
 * finish through Done or Failed. Done and Failed hide the mask on the main thread and call the
 * callback. CSV text goes out through Csv and WriteText and comes back through SplitCsv, and
 * database copies close the local store for the length of the copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Core;
using Core.DataIO;
using JalvoRio.Forms;
using JalvoRio.Forms.POSTerminal;
using JalvoRio.Views;
using Logic.POSTerminal;
using Xamarin.Forms;

namespace JalvoRio.Helpers
{
    /// <summary>
    /// Result of a helper operation: an error of zero or below means success.
    /// </summary>
    public delegate void HelperResultDelegate(int error, object obj);

    /// <summary>
    /// Shared pieces of the screens (list cells, separator lines, the receipt HTML and text) and
    /// the file work of the service screens. Files are written to and read from the platform's
    /// documents folder.
    /// </summary>
    public static class MyHelpers
    {
        /// <summary>
        /// File the catalogue is exported to and imported from.
        /// </summary>
        public const string NomenclatureFileName = "Nomenclature.csv";

        /// <summary>
        /// File of the local data backup.
        /// </summary>
        public const string BackupFileName = "JalvoRio.bak";

        /// <summary>
        /// A table row spanning both columns that draws only a grey rule; the receipt body uses it
        /// to close each of its sections.
        /// </summary>
        private const string Separator = "<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>";

        #region -----  VIEWS  -----

        /// <summary>
        /// A list cell holding the view on a white row with a separator line under it.
        /// </summary>
        public static ViewCell GetViewCell(this View view)
        {
            // The row height is fixed at 55 whatever the view needs. The line from GetLine sits
            // inside the same stack below the view, so each cell draws its own separator.
            return new ViewCell
            {
                Height = 55,
                View = new StackLayout
                {
                    BackgroundColor = Color.FromHex("#FFffffff"),
                    Spacing = 3,
                    Padding = new Thickness(10, 0, 10, 0),
                    Orientation = StackOrientation.Vertical,
                    Children = { view, GetLine(1) }
                }
            };
        }

        /// <summary>
        /// A thin grey horizontal line of the given height.
        /// </summary>
        public static ContentView GetLine(int height = 1)
        {
            return new ContentView
            {
                HeightRequest = height,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.FromRgba(204, 204, 204, 255)
            };
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email) || email.Contains(" "))
                return false;
            try
            {
                // Malformed text makes the constructor throw, and the catch turns that into false.
                var address = new MailAddress(email);
                // The address must be the whole text and its domain must have a dot, e.g.
                // "mail@mail.com".
                return address.Address == email && address.Host.Contains(".") && !address.Host.EndsWith(".");
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region -----  CHECK  -----

        /// <summary>
        /// Title of the document as printed on the receipt.
        /// </summary>
        private static string GetCheckTitle(CHECK check)
        {
            // The document type is checked first. Shift, offline-session and cash-withdrawal
            // documents take their title from it whatever their subtype. Every other document
            // falls to the subtype switch, where any subtype not listed gets the fiscal-check
            // title.
            switch (check.CHECKHEAD.DOCTYPE)
            {
                case (int)POSCheckDocumentType.OpenShift:
                    return "ВІДКРИТТЯ ЗМІНИ";
                case (int)POSCheckDocumentType.CloseShift:
                    return "ЗАКРИТТЯ ЗМІНИ";
                case (int)POSCheckDocumentType.OfflineBegin:
                    return "ПОЧАТОК ОФЛАЙН СЕСІЇ";
                case (int)POSCheckDocumentType.OfflineEnd:
                    return "ЗАВЕРШЕННЯ ОФЛАЙН СЕСІЇ";
                case (int)POSCheckDocumentType.CashWithdrawal:
                    return "ВИДАЧА ГОТІВКИ";
            }
            switch (check.CHECKHEAD.DOCSUBTYPE)
            {
                case (int)POSCheckDocumentSubType.CheckReturn:
                    return "ВИДАТКОВИЙ ЧЕК";
                case (int)POSCheckDocumentSubType.ServiceDeposit:
                    return "СЛУЖБОВЕ ВНЕСЕННЯ";
                case (int)POSCheckDocumentSubType.AdditionalDeposit:
                    return "ОТРИМАННЯ ПІДКРІПЛЕННЯ";
                case (int)POSCheckDocumentSubType.ServiceIssue:
                    return "СЛУЖБОВА ВИДАЧА";
                case (int)POSCheckDocumentSubType.CheckStorno:
                    return "СТОРНУВАННЯ";
                default:
                    return "ФІСКАЛЬНИЙ ЧЕК";
            }
        }

        /// <summary>
        /// Makes a two-column row, 70% left-aligned and 30% right-aligned. With bold set, both
        /// cells are wrapped in &lt;B&gt;.
        /// </summary>
        private static string GetRow(string left, string right, bool bold = false)
        {
            return $"<TR VALIGN=TOP><TD WIDTH=70% STYLE=\"border: none; padding: 0cm\"><P LANG=\"uk-UA\" ALIGN=LEFT>{(bold ? "<B>" + left + "</B>" : left)}</P></TD>" +
                   $"<TD WIDTH=30% STYLE=\"border: none; padding: 0cm\"><P LANG=\"uk-UA\" ALIGN=RIGHT>{(bold ? "<B>" + right + "</B>" : right)}</P></TD></TR>";
        }

        /// <summary>
        /// The receipt page: the embedded check template with its header fields, lines, totals,
        /// payments, taxes and fiscal numbers filled in. An empty source when the template is
        /// missing.
        /// </summary>
        public static HtmlWebViewSource GetHtmlWebViewSourceCheck(BaseContentPage page, CHECK check)
        {
            HtmlWebViewSource source = new HtmlWebViewSource();
            // The template is an embedded resource. A missing resource, a null check or a check
            // without a header all give the empty source, so the web view shows nothing.
            byte[] bArray = Images.Resources.GetBytes("JalvoRio.Images.Info.Check.html");
            if (bArray == null || check?.CHECKHEAD == null)
                return source;

            string html = Encoding.UTF8.GetString(bArray, 0, bArray.Length);
            // Each placeholder is filled by plain string replacement. #IPN# becomes a whole
            // paragraph, or null when there is no IPN, and Replace with null removes the
            // placeholder entirely.
            html = html.Replace("#TIME#", check.DocumentDtCreate.ToString("dd.MM.yyyy HH:mm:ss"))
                .Replace("#NAMEFOP#", POSTerminalService.OrgNameNormalize(check.CHECKHEAD.ORGNM, check.CHECKHEAD.TIN))
                .Replace("#NAMESHOP#", check.CHECKHEAD.POINTNM)
                .Replace("#ADDRESS#", check.CHECKHEAD.POINTADDR)
                .Replace("#TIN#", "ІД: " + check.CHECKHEAD.TIN)
                .Replace("#IPN#", string.IsNullOrWhiteSpace(check.CHECKHEAD.IPN) ? null : "<p align=\"CENTER\" style=\"margin-bottom: 0cm\">ПН: " + check.CHECKHEAD.IPN + "</p>")
                .Replace("#TITLE#", GetCheckTitle(check))
                .Replace("#CASHIER#", string.IsNullOrWhiteSpace(check.CHECKHEAD.CASHIER) ? "" : "Касир: " + check.CHECKHEAD.CASHIER);

            // The body always starts with a Separator. After it come the sections in order:
            // references to the returned or cancelled check, lines, totals, payments and taxes.
            // Each present section closes with its own Separator, and an absent section adds
            // nothing.
            StringBuilder body = new StringBuilder();
            body.Append(Separator);
            if (!string.IsNullOrWhiteSpace(check.CHECKHEAD.ORDERRETNUM))
                body.Append(GetRow("Повернення за чеком №", check.CHECKHEAD.ORDERRETNUM));
            if (!string.IsNullOrWhiteSpace(check.CHECKHEAD.ORDERSTORNUM))
                body.Append(GetRow("Сторнування чека №", check.CHECKHEAD.ORDERSTORNUM));
            if (check.CHECKBODY?.Length > 0)
            {
                foreach (var row in check.CHECKBODY)
                {
                    // Each line shows its name, the tax letters when present, and the cost.
                    // Optional detail rows follow. The quantity row prints PRICECHECK when
                    // _PRICECHECK is positive and PRICE otherwise, for example "2 x 15.00".
                    body.Append(GetRow(row.NAME + (string.IsNullOrWhiteSpace(row.LETTERS) ? "" : " " + row.LETTERS), row.COST));
                    if (row._AMOUNT > 0)
                        body.Append(GetRow(row.AMOUNT + " x " + (row._PRICECHECK > 0 ? row.PRICECHECK : row.PRICE), ""));
                    if (!string.IsNullOrWhiteSpace(row.UKTZED))
                        body.Append(GetRow("УКТЗЕД: " + row.UKTZED, ""));
                    if (!string.IsNullOrWhiteSpace(row.ExciseLabel))
                        body.Append(GetRow("АМ: " + row.ExciseLabel, ""));
                    if (!string.IsNullOrWhiteSpace(row.RECIPIENTNM))
                        body.Append(GetRow("Отримувач: " + row.RECIPIENTNM, ""));
                    if (!string.IsNullOrWhiteSpace(row.RECIPIENTIPN))
                        body.Append(GetRow("Код отримувача: " + row.RECIPIENTIPN, ""));
                    if (!string.IsNullOrWhiteSpace(row.COMMENT))
                        body.Append(GetRow("Коментар: " + row.COMMENT, ""));
                }
                body.Append(Separator);
            }
            if (check.CHECKTOTAL != null)
            {
                // The unrounded sum and the rounding amount are shown above the total only when
                // _RNDSUM is nonzero. Likewise, the commission row needs a nonzero _Commission.
                if (check.CHECKTOTAL._RNDSUM != 0)
                {
                    body.Append(GetRow("Сума без заокруглення", check.CHECKTOTAL.NORNDSUM));
                    body.Append(GetRow("Заокруглення", check.CHECKTOTAL.RNDSUM));
                }
                body.Append(GetRow("СУМА", check.CHECKTOTAL.SUM + " грн", true));
                if (check.CHECKTOTAL._Commission != 0)
                    body.Append(GetRow("Комісія", check.CHECKTOTAL.COMMISSION));
                body.Append(Separator);
            }
            if (check.CHECKPAY?.Length > 0)
            {
                // A payment form with nothing paid by it is left out.
                foreach (var pay in check.CHECKPAY.Where(p => p._SUM != 0))
                {
                    body.Append(GetRow(pay.PAYFORMNM, pay.SUM));
                    // The paid and change rows need positive amounts. For example, _SUMPROVIDED
                    // 200 and _REMAINDER 50 print both rows, while a zero remainder prints only
                    // the paid row.
                    if (pay._SUMPROVIDED > 0)
                        body.Append(GetRow("Сплачено", pay.PROVIDED));
                    if (pay._REMAINDER > 0)
                        body.Append(GetRow("Решта", pay.REMAINS));
                    // A payment-system row needs a non-null entry with a name. The authorisation
                    // code is appended only when present, and ACQUIRETRANSID fills the right cell.
                    if (pay.PAYSYS != null)
                        foreach (var paysys in pay.PAYSYS.Where(p => p != null && !string.IsNullOrWhiteSpace(p.NAME)))
                            body.Append(GetRow(paysys.NAME + (string.IsNullOrWhiteSpace(paysys.AUTHCD) ? "" : " код авт. " + paysys.AUTHCD), paysys.ACQUIRETRANSID));
                }
                body.Append(Separator);
            }
            if (check.CHECKTAX?.Length > 0)
            {
                foreach (var tax in check.CHECKTAX)
                    body.Append(GetRow(tax.NAME + " " + tax.LETTER + " " + tax.PRC + "%", tax.SUM));
                body.Append(Separator);
            }
            // The markers are HTML comments, so an unfilled marker shows nothing. This is what
            // happens to <!--#FN#--> when the document has no tax number.
            html = html.Replace("<!--#CHECK#-->", body.ToString());

            // The fiscal numbers are printed only for a fiscalized document.
            if (!string.IsNullOrWhiteSpace(check.DocumentTaxNum))
            {
                html = html.Replace("<!--#FN#-->",
                    "<p align='CENTER' style='margin-bottom: 0cm'>ФН чека: " + check.DocumentTaxNum + "</p>" +
                    "<p align='CENTER' style='margin-bottom: 0cm'>ФН ПРРО: " + check.CHECKHEAD.CASHREGISTERNUM + "</p>" +
                    (check.CHECKHEAD.OFFLINE ? "<p align='CENTER' style='margin-bottom: 0cm'>ОФЛАЙН</p>" : "") +
                    "<p align='CENTER' style='margin-bottom: 0cm'>ФІСКАЛЬНИЙ ЧЕК ПРРО</p>");
            }
            source.Html = html;
            return source;
        }

        /// <summary>
        /// The receipt as plain text for a message: seller, lines, total, payments and fiscal
        /// numbers.
        /// </summary>
        public static string GetMsgCheck(CHECK check)
        {
            // The check and its header must not be null here. The point name and address lines are
            // skipped when blank, and every line ends with CRLF.
            StringBuilder sb = new StringBuilder();
            sb.Append(POSTerminalService.OrgNameNormalize(check.CHECKHEAD.ORGNM, check.CHECKHEAD.TIN) + "\r\n");
            if (!string.IsNullOrWhiteSpace(check.CHECKHEAD.POINTNM))
                sb.Append(check.CHECKHEAD.POINTNM + "\r\n");
            if (!string.IsNullOrWhiteSpace(check.CHECKHEAD.POINTADDR))
                sb.Append(check.CHECKHEAD.POINTADDR + "\r\n");
            sb.Append("ІД: " + check.CHECKHEAD.TIN + "\r\n");
            sb.Append(GetCheckTitle(check) + "\r\n");
            if (check.CHECKBODY != null)
                foreach (var row in check.CHECKBODY)
                    sb.Append(row.NAME + (row._AMOUNT > 0 ? " " + row.AMOUNT + " x " + (row._PRICECHECK > 0 ? row.PRICECHECK : row.PRICE) : "") + " = " + row.COST + "\r\n");
            if (check.CHECKTOTAL != null)
                sb.Append("СУМА: " + check.CHECKTOTAL.SUM + " грн\r\n");
            if (check.CHECKPAY != null)
                foreach (var pay in check.CHECKPAY.Where(p => p._SUM != 0))
                    sb.Append(pay.PAYFORMNM + ": " + pay.SUM + "\r\n");
            // Both fiscal numbers are written whether or not the document has them, so an
            // unfiscalized document leaves empty values after the labels.
            sb.Append("ФН чека: " + check.DocumentTaxNum + "\r\n");
            sb.Append("ФН ПРРО: " + check.CHECKHEAD.CASHREGISTERNUM + "\r\n");
            sb.Append(check.DocumentDtCreate.ToString("dd.MM.yyyy HH:mm:ss"));
            return sb.ToString();
        }

        #endregion

        #region -----  FILES  -----

        /// <summary>
        /// A bare file name is placed in the documents folder; a path is used as it stands.
        /// </summary>
        private static string GetDocumentsPath(string fName)
        {
            // A rooted path is used as given, and any other name goes into
            // PlatformInfo.SdcardCertFolder. Config.PlatformInfo must already be set, which only
            // the Config.init overload taking platformInfo does.
            if (Path.IsPathRooted(fName))
                return fName;
            return Config.PlatformInfo.PathCombine(Config.PlatformInfo.SdcardCertFolder, fName);
        }

        private static string GetDbPath()
        {
            // The database path is the DBFile setting under the app folder. A DBFile value loaded
            // from settings.json therefore changes which file backup and restore touch.
            return Config.PlatformInfo.PathCombine(Config.PlatformInfo.AppFolder, (string)Config.Values["DBFile"]);
        }

        /// <summary>
        /// Runs the callback on the main thread after the mask is hidden.
        /// </summary>
        private static void Done(BaseContentPage page, HelperResultDelegate callback, int error, object obj)
        {
            // Posting to the main thread lets the Task.Run bodies call this directly. The mask is
            // hidden first, then the callback gets the error and the object.
            Device.BeginInvokeOnMainThread(() =>
            {
                page.HideMask();
                callback?.Invoke(error, obj);
            });
        }

        /// <summary>
        /// Reports a failed operation to the user and then the callback.
        /// </summary>
        private static void Failed(BaseContentPage page, HelperResultDelegate callback, string msg)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                page.HideMask();
                // The callback gets error 1 and the message only after the user closes the message
                // box.
                page.ShowMessage("Помилка!", msg, (e, k) => callback?.Invoke(1, msg));
            });
        }

        /// <summary>
        /// Asks before a file in the documents folder is replaced; true when there is no such file
        /// or the user agrees.
        /// </summary>
        private static async Task<bool> ConfirmReplaceAsync(BaseContentPage page, string path)
        {
            // A missing file needs no question. Otherwise the alert decides, and "Так" gives true.
            if (!File.Exists(path))
                return true;
            return await page.DisplayAlert("Увага!", "Файл '" + path + "' присутній. Замінити?", "Так", "Відміна");
        }

        private static void WriteText(string path, string text)
        {
            // UTF-8 with a byte order mark, so spreadsheet programs read the Cyrillic text.
            File.WriteAllText(path, text, new UTF8Encoding(true));
        }

        /// <summary>
        /// A field with a semicolon, quote or newline is wrapped in quotes, and its inner quotes
        /// are doubled. For example, a;"b" becomes "a;""b""". Null becomes an empty field, and
        /// SplitCsv reverses the quoting.
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? "";
            if (value.Contains(";") || value.Contains("\"") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Splits one line on semicolons that are outside quotes, and inside quotes a doubled quote
        /// gives one quote. For example, 1;"a;""b""";2 gives the fields 1, a;"b" and 2. The last
        /// field is always added, so an empty line gives one empty field.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var result = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ';') { result.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            result.Add(sb.ToString());
            return result;
        }

        /// <summary>
        /// The ware form's rule: a letter has a rate, keeps the rate the catalogue has for it and is
        /// not one the catalogue uses for the other tax.
        /// </summary>
        private static bool LetterFits(string letter, decimal prc, Func<string, decimal> samePrc, Func<string, decimal> otherPrc)
        {
            // A missing letter always fits. Otherwise three things must hold: the rate is not
            // negative, samePrc gives a negative value or the same rate, and otherPrc gives a
            // negative value. For example, letter X at 20 fits when the same table has no X or has
            // X at 20, and the other table has no X. A rate of -1 from a bad value always fails.
            if (letter == null)
                return true;
            decimal stored = samePrc(letter);
            return prc >= 0 && (stored < 0 || stored == prc) && otherPrc(letter) < 0;
        }

        private static decimal ParseDecimal(string value, decimal def)
        {
            if (string.IsNullOrWhiteSpace(value))
                return def;
            // Invariant culture is tried first, then uk-UA. When neither parses, def is returned,
            // so a bad price becomes 0 and a bad rate becomes -1, and the import skips both.
            if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) &&
                !decimal.TryParse(value, NumberStyles.Any, new CultureInfo("uk-UA"), out d))
                return def;
            return d;
        }

        /// <summary>
        /// The reports as a table: a header line and one line per report.
        /// </summary>
        private static string GetZRepCsv(IEnumerable<ZREP> reps)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Дата;ФН ПРРО;ФН документа;Продажі;Чеків продажу;Повернення;Чеків повернення;Видача готівки;Комісія;Чеків видачі;Службове внесення;Службова видача\r\n");
            foreach (var rep in reps)
            {
                // Each report gives one line, in the header's column order. A missing section
                // falls back to 0.00 or 0, and the cash figures are formatted with two decimals in
                // invariant culture. Only the register and document numbers go through Csv.
                sb.Append(string.Join(";", new[]
                {
                    rep.ZREPHEAD.DtCreate.ToString("dd.MM.yyyy HH:mm:ss"),
                    Csv(rep.ZREPHEAD.CASHREGISTERNUM),
                    Csv(rep.ZREPHEAD.ORDERTAXNUM),
                    rep.ZREPREALIZ?.SUM ?? "0.00",
                    (rep.ZREPREALIZ?.ORDERSCNT ?? 0).ToString(),
                    rep.ZREPRETURN?.SUM ?? "0.00",
                    (rep.ZREPRETURN?.ORDERSCNT ?? 0).ToString(),
                    (rep.ZRepCash?.Sum ?? 0).ToString("F2", CultureInfo.InvariantCulture),
                    (rep.ZRepCash?.Commission ?? 0).ToString("F2", CultureInfo.InvariantCulture),
                    (rep.ZRepCash?.OrdersCount ?? 0).ToString(),
                    rep.ZREPBODY?.SERVICEINPUT ?? "0.00",
                    rep.ZREPBODY?.SERVICEOUTPUT ?? "0.00"
                }) + "\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the report of the page to the CSV file fName (a bare name goes to the documents
        /// folder). The caller has already asked about replacing an existing file.
        /// </summary>
        public static void ExportXReportProc(XReportForm page, string fName, HelperResultDelegate callback)
        {
            ExportRepProc(page, page.XRep, fName, callback);
        }

        /// <summary>
        /// Does the same as the X-report export, but with the page's Z-report.
        /// </summary>
        public static void ExportZReportProc(ZReportForm page, string fName, HelperResultDelegate callback)
        {
            ExportRepProc(page, page.ZRep, fName, callback);
        }

        /// <summary>
        /// The form is disabled and the mask shown before the background write. The single report
        /// goes through GetZRepCsv, so the file has the same header as the period export. On
        /// success the callback receives fName as it was given, not the full path.
        /// </summary>
        private static void ExportRepProc(BaseContentPage page, ZREP rep, string fName, HelperResultDelegate callback)
        {
            page.IsDisabledForm = true;
            page.ShowMask();
            Task.Run(() =>
            {
                try
                {
                    WriteText(GetDocumentsPath(fName), GetZRepCsv(new[] { rep }));
                    Done(page, callback, 0, fName);
                }
                catch (Exception ex)
                {
                    Failed(page, callback, "Помилка експорту: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Writes the Z-reports of the register chosen in the page's period to one CSV file in the
        /// documents folder. With no reports in the period, or when the user keeps an existing
        /// file, the cancel callback runs.
        /// </summary>
        public static async Task ZReportExportAsync(ExportZReportForm page, HelperResultDelegate callback, HelperResultDelegate cancelCallback)
        {
            // Dates are taken without their time and swapped when given in reverse. The upper
            // bound is the start of the day after "to", so reports from the whole last day count.
            // For example, day 5 to day 1 becomes day 1 inclusive up to day 6 exclusive.
            DateTime from = page.dateFromPicker.Date.Date;
            DateTime to = page.dateToPicker.Date.Date;
            if (from > to)
            {
                var d = from;
                from = to;
                to = d;
            }
            // Reports are matched to the current register by its fiscal number as text, then
            // sorted by creation time.
            string cashRegisterNum = POSTerminalService.CashRegisterItem?.NumFiscal.ToString();
            var reps = (POSTerminalService.HistoryZrep ?? new List<ZREP>())
                .Where(z => z.ZREPHEAD != null && z.ZREPHEAD.CASHREGISTERNUM == cashRegisterNum
                            && z.ZREPHEAD.DtCreate >= from && z.ZREPHEAD.DtCreate < to.AddDays(1))
                .OrderBy(z => z.ZREPHEAD.DtCreate).ToList();
            if (reps.Count == 0)
            {
                page.ShowMessage("Увага!", "За вказаний період Z-звіти відсутні", (e, k) => cancelCallback?.Invoke(1, null));
                return;
            }
            // The file name is Z_ followed by the from and to dates, each as ddMMyyyy, taken after
            // any swap.
            string path = GetDocumentsPath(string.Format("Z_{0:ddMMyyyy}_{1:ddMMyyyy}.csv", from, to));
            if (!await ConfirmReplaceAsync(page, path))
            {
                cancelCallback?.Invoke(1, null);
                return;
            }
            page.ShowMask();
            // Task.Run is awaited, yet the result still reaches the caller only through Done or
            // Failed on the main thread.
            await Task.Run(() =>
            {
                try
                {
                    WriteText(path, GetZRepCsv(reps));
                    Done(page, callback, 0, path);
                }
                catch (Exception ex)
                {
                    Failed(page, callback, "Помилка експорту: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Writes the catalogue to Nomenclature.csv in the documents folder, one ware a line,
        /// after a header line. NomenclatureImportAsync reads the same form back.
        /// </summary>
        public static async Task NomenclatureExportAsync(BaseContentPage page, HelperResultDelegate callback)
        {
            string path = GetDocumentsPath(NomenclatureFileName);
            // Declining the replacement calls the same callback as success, but with error 1.
            if (!await ConfirmReplaceAsync(page, path))
            {
                callback?.Invoke(1, null);
                return;
            }
            page.ShowMask();
            // ToList takes a snapshot on the calling thread before the background work starts, and
            // the export writes only that snapshot.
            var wares = POSTerminalService.NomenclatureWares?.ToList() ?? new List<CHECKBODY>();
            await Task.Run(() =>
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    // The column order here is the index order the import reads: 0 code, 1
                    // barcode, 2 name, 5 price, 6 to 9 the tax and excise letters with their
                    // rates, 10 UKTZED, 11 DKPP, 12 the excise label flag.
                    sb.Append("Код;Штрих-код;Найменування;Код одиниці;Одиниця;Ціна;Літера ПДВ;Ставка ПДВ;Літера акцизу;Ставка акцизу;УКТЗЕД;ДКПП;Акцизна марка\r\n");
                    foreach (var w in wares.OrderBy(o => o.NAME))
                    {
                        // A rate is written only for a nonblank letter with a rate of zero or
                        // more, in invariant culture. PRICE goes out as the ware holds it, and the
                        // label flag as 1 or 0.
                        sb.Append(string.Join(";", new[]
                        {
                            Csv(w.CODE), Csv(w.BARCODE), Csv(w.NAME), Csv(w.UNITCD), Csv(w.UNITNM), w.PRICE,
                            Csv(w.LETTER), w.LETTER_PRC >= 0 && !string.IsNullOrWhiteSpace(w.LETTER) ? w.LETTER_PRC.ToString(CultureInfo.InvariantCulture) : "",
                            Csv(w.LETTEREXCISE), w.LETTEREXCISE_PRC >= 0 && !string.IsNullOrWhiteSpace(w.LETTEREXCISE) ? w.LETTEREXCISE_PRC.ToString(CultureInfo.InvariantCulture) : "",
                            Csv(w.UKTZED), Csv(w.DKPP), w.ExciseLabelNotEmpty ? "1" : "0"
                        }) + "\r\n");
                    }
                    WriteText(path, sb.ToString());
                    Done(page, callback, 0, path);
                }
                catch (Exception ex)
                {
                    Failed(page, callback, "Помилка експорту: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Reads Nomenclature.csv from the documents folder: a ware whose code is in the catalogue
        /// is updated, any other is added. Lines without a positive whole code, a name and a price,
        /// with a barcode another ware has, or with a tax or excise letter the ware form refuses,
        /// are skipped and counted in the error.
        /// </summary>
        public static async Task NomenclatureImportAsync(BaseContentPage page, HelperResultDelegate callback)
        {
            string path = GetDocumentsPath(NomenclatureFileName);
            if (!File.Exists(path))
            {
                page.ShowMessage("Увага!", "Файл '" + path + "' не знайдено", (e, k) => callback?.Invoke(1, null));
                return;
            }
            page.ShowMask();
            // The service instance is taken before the background work starts; AddWares and
            // UpdWares report back only through their callbacks.
            var service = POSTerminalService.Instance();
            await Task.Run(async () =>
            {
                try
                {
                    // The file is read as UTF-8, and the byte order mark that WriteText adds does
                    // not end up in the first line's text.
                    var lines = File.ReadAllLines(path, Encoding.UTF8);
                    int skipped = 0;
                    // The first line is the header.
                    for (int i = 1; i < lines.Length; i++)
                    {
                        if (string.IsNullOrWhiteSpace(lines[i]))
                            continue;
                        var f = SplitCsv(lines[i]);
                        // Short lines are padded to 13 fields so every index below exists, with
                        // the missing fields counted as empty.
                        while (f.Count < 13)
                            f.Add("");
                        string code = f[0].Trim();
                        string barcode = string.IsNullOrWhiteSpace(f[1]) ? null : f[1].Trim();
                        decimal price = ParseDecimal(f[5], 0);
                        // An existing ware is found by exact match on the trimmed code text, and
                        // this happens before the code is checked as a number.
                        var ware = POSTerminalService.NomenclatureWares.FirstOrDefault(w => w.CODE == code);
                        bool isNew = ware == null;
                        string letter = string.IsNullOrWhiteSpace(f[6]) ? null : f[6].Trim().ToUpper();
                        string letterExcise = string.IsNullOrWhiteSpace(f[8]) ? null : f[8].Trim().ToUpper();
                        // A rate is read only when its letter is present. A missing or bad rate
                        // gives -1, which LetterFits rejects.
                        decimal letterPrc = letter == null ? -1 : ParseDecimal(f[7], -1);
                        decimal letterExcisePrc = letterExcise == null ? -1 : ParseDecimal(f[9], -1);
                        // A line is skipped when any of these holds: the code is not a positive
                        // whole number, the name is empty, or the price is not positive. It is
                        // also skipped when the barcode is not unique (an existing ware's own code
                        // is excluded from that check), the tax rate is not 0, 7, 14 or 20, or
                        // either letter clashes with the catalogue. For example, a line with code
                        // 0 or price 0.00 is counted.
                        if (!long.TryParse(code, out long n) || n <= 0 || string.IsNullOrWhiteSpace(f[2]) || price <= 0
                            || !(isNew ? Store.CheckUniqBarCode(barcode) : Store.CheckUniqBarCode(barcode, code))
                            || letter != null && letterPrc != 0 && letterPrc != 7 && letterPrc != 14 && letterPrc != 20
                            || !LetterFits(letter, letterPrc, Store.GetTaxPrc, Store.GetExcisePrc)
                            || !LetterFits(letterExcise, letterExcisePrc, Store.GetExcisePrc, Store.GetTaxPrc))
                        {
                            skipped++;
                            continue;
                        }
                        // An existing ware is the catalogue's own object, so these assignments
                        // change it before UpdWares is called.
                        if (isNew)
                            ware = new CHECKBODY();
                        ware.CODE = code;
                        ware.BARCODE = barcode;
                        ware.NAME = f[2].Trim();
                        ware.UNITCD = f[3].Trim();
                        ware.UNITNM = f[4].Trim();
                        ware._PRICE = price;
                        ware.LETTER = letter;
                        ware.LETTER_PRC = letterPrc;
                        ware.LETTEREXCISE = letterExcise;
                        ware.LETTEREXCISE_PRC = letterExcisePrc;
                        ware.UKTZED = f[10].Trim();
                        ware.DKPP = f[11].Trim();
                        ware.ExciseLabelNotEmpty = f[12].Trim() == "1";

                        // Each save is awaited before the next line through a TaskCompletionSource
                        // set by the service callback, so wares are written one at a time. A true
                        // result marks a failed save, which is counted like a skipped line.
                        var saved = new TaskCompletionSource<bool>();
                        if (isNew)
                            service.AddWares(ware, (error, obj) => saved.TrySetResult(error));
                        else
                            service.UpdWares(ware, (error, obj) => saved.TrySetResult(error));
                        if (await saved.Task)
                            skipped++;
                    }
                    // Any skipped or failed line ends in Failed with the count, even though every
                    // other line was saved.
                    if (skipped > 0)
                        Failed(page, callback, "Не імпортовано рядків: " + skipped);
                    else
                        Done(page, callback, 0, path);
                }
                catch (Exception ex)
                {
                    Failed(page, callback, "Помилка імпорту: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Copies the local database file to the backup file in the documents folder.
        /// </summary>
        public static async Task BackupDbAsync(BaseContentPage page, HelperResultDelegate callback, HelperResultDelegate cancelCallback)
        {
            string path = GetDocumentsPath(BackupFileName);
            if (!await ConfirmReplaceAsync(page, path))
            {
                cancelCallback?.Invoke(1, null);
                return;
            }
            page.ShowMask();
            await Task.Run(() =>
            {
                try
                {
                    // The database file in the app folder overwrites any earlier backup.
                    CopyClosedDb(GetDbPath(), path);
                    Done(page, callback, 0, path);
                }
                catch (Exception ex)
                {
                    Failed(page, cancelCallback, "Помилка створення копії: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Copies one database file over another with the local store closed, so the file holds
        /// everything written.
        /// </summary>
        private static void CopyClosedDb(string from, string to)
        {
            // The store is closed so the database file is complete while it is copied. The finally
            // reopens it even when the copy throws, and the exception then reaches the caller's
            // catch.
            LocalStore.CloseDb();
            try
            {
                File.Copy(from, to, true);
            }
            finally
            {
                LocalStore.OpenDb();
            }
        }

        /// <summary>
        /// Replaces the local database with the backup file from the documents folder, after the
        /// user agrees.
        /// </summary>
        public static async Task RestoreDbAsync(BaseContentPage page, HelperResultDelegate callback, HelperResultDelegate cancelCallback)
        {
            string path = GetDocumentsPath(BackupFileName);
            if (!File.Exists(path))
            {
                page.ShowMessage("Увага!", "Файл копії '" + path + "' не знайдено", (e, k) => cancelCallback?.Invoke(1, null));
                return;
            }
            // The current database is always overwritten here, so the question is asked whenever a
            // backup exists rather than through ConfirmReplaceAsync.
            if (!await page.DisplayAlert("Увага!", "Поточні дані буде замінено даними копії. Продовжити?", "Так", "Відміна"))
            {
                cancelCallback?.Invoke(1, null);
                return;
            }
            page.ShowMask();
            await Task.Run(() =>
            {
                try
                {
                    // Copies in the reverse direction from backup, the backup file over the
                    // database path, with the store closed during the copy.
                    CopyClosedDb(path, GetDbPath());
                    Done(page, callback, 0, path);
                }
                catch (Exception ex)
                {
                    Failed(page, cancelCallback, "Помилка відновлення: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Deletes the local data (the database is made anew), after the user agrees.
        /// </summary>
        public static async Task ReCreateDbAsync(BaseContentPage page, HelperResultDelegate callback, HelperResultDelegate cancelCallback)
        {
            if (!await page.DisplayAlert("Увага!", "Всі локальні дані (журнал, товари) буде видалено. Продовжити?", "Так", "Відміна"))
            {
                cancelCallback?.Invoke(1, null);
                return;
            }
            page.ShowMask();
            await Task.Run(() =>
            {
                try
                {
                    // ReCreate reports a failure flag through its callback. A throw from the call
                    // itself goes to the catch instead, and either failure ends with
                    // cancelCallback. On success the callback gets a null object.
                    LocalStore.ReCreate((error) =>
                    {
                        if (error)
                            Failed(page, cancelCallback, "Помилка видалення даних");
                        else
                            Done(page, callback, 0, null);
                    });
                }
                catch (Exception ex)
                {
                    Failed(page, cancelCallback, "Помилка видалення даних: " + ex.Message);
                }
            });
        }

        #endregion
    }
}
