// Jobs 7 to 12: cash issue, service deposit and issue, X-report, Z-report and closing the shift, the
// journal and the export of a period's Z-reports, through the pages on the text platform.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Logic.POSTerminal;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// Each test starts its own AppSession and drives the app's pages with text commands. It then
    /// checks the page text, the files written to the session's documents folder, or the service's
    /// static state.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Catalogue in the semicolon-separated layout the import reads: a header, bread at 25.50
        /// under VAT letter А at 20 percent, and milk at 40.00 under letter Б at 7 percent. The tax
        /// figures in the mixed-shift test follow from these rates.
        /// </summary>
        const string Wares = "Код;Штрих-код;Найменування;Код одиниці;Одиниця;Ціна;Літера ПДВ;Ставка ПДВ\r\n"
            + "1;4820000000011;Хліб;2009;шт;25.50;А;20\r\n2;4820000000028;Молоко;2009;шт;40.00;Б;7\r\n";

        /// <summary>The numbers of the enabled things whose line holds the text, in screen order.</summary>
        static int[] Nums(string screen, string text) => screen.Split('\n')
            .Where(l => l.Contains(text) && !l.Contains("(disabled)"))
            .Select(l => Regex.Match(l, @"\[(\d+)\]")).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).ToArray();

        /// <summary>Waits (bounded) for what a step that goes to the server or to a file shows at its end.</summary>
        static string Wait(string text) => TextPlatform.WaitFor(text);

        /// <summary>
        /// Types into the nth enabled field whose line holds the text, as Nums counts them on the
        /// screen given. It returns the screen after typing, so the next call counts fields on the
        /// current page. An index past the matches throws.
        /// </summary>
        static string Type(AppSession app, string screen, string text, int nth, string value) =>
            app.Do("type " + Nums(screen, text)[nth] + " " + value);

        /// <summary>Enters register 1 (the wares imported through the catalogue first) and opens a shift.</summary>
        static string Open(AppSession app, bool wares = false)
        {
            app.EnterRegister();
            // Entering the register goes to the server, so the menu is waited for before anything
            // is picked from it.
            Wait("Відкрити зміну");
            if (wares)
            {
                // The import reads the catalogue from the session's documents folder under this
                // name, so the file is written there first.
                File.WriteAllText(Path.Combine(app.Documents, "Nomenclature.csv"), Wares);
                app.Tap("nomenclature.png");
                app.Tap("import.png");
                // The import's result appears only when it finishes, hence the wait before the
                // assertion.
                Assert.Contains("Імпорт завершено вдало", Wait("Імпорт завершено"));
                app.Do("ok");
                // Goes back to the register menu, where the shift is opened.
                app.Tap("back.png");
            }
            app.Pick("Відкрити зміну");
            app.Do("ТАК");
            return Wait("Зміна відкрита");
        }

        /// <summary>A sale (or, with retNum, a return) of the wares paid in cash and card; returns the check's fiscal number.</summary>
        static string Check(AppSession app, string cash, string card, string retNum, params (string Name, string Qty)[] wares)
        {
            app.Pick(retNum == null ? "Новий чек" : "Повернення товару");
            for (int i = 0; i < wares.Length; i++)
            {
                // The first ware's search field is already on the new page; each further ware
                // needs the add button first.
                if (i > 0)
                    app.Tap("addproduct.png");
                app.Type("Введіть найменування", wares[i].Name);
                // The bar after the name selects the ware's row in the results, whose line goes on
                // after a bar.
                app.Pick(wares[i].Name + " |");
                app.Type("entry \"\":", wares[i].Qty);
                app.Tap("Додати");
            }
            if (retNum != null)
                app.Type("Номер фіскального чеку", retNum);
            // Готово leads to the payment page. Its first "0.00" field takes the cash sum, and the
            // second of those fields takes the card sum below.
            string s = Type(app, app.Tap("Готово"), "entry \"0.00\"", 0, cash);
            if (card != null)
                Type(app, s, "entry \"0.00\"", 1, card);
            app.Tap("Фіскалізувати");
            Wait("Фіскалізацію підтверджено");
            // Dismissing the confirmation shows the receipt, which holds the check's fiscal
            // number.
            string receipt = app.Do("ok");
            app.Tap("Готово");
            // When the receipt has no fiscal number the match fails, and an empty string is
            // returned.
            return Regex.Match(receipt, @"ФН чека: (\d+)").Groups[1].Value;
        }

        /// <summary>
        /// Picks the deposit or issue item, types the sum and confirms. The confirmation is
        /// returned still open, so each caller dismisses it with "ok".
        /// </summary>
        static string Service(AppSession app, string menu, string sum)
        {
            app.Pick(menu);
            app.Type("entry \"0.00\"", sum);
            app.Tap("Готово");
            return Wait("Фіскалізацію підтверджено");
        }

        /// <summary>Shows the Z-report, registers it and closes the shift; returns the report as it was shown.</summary>
        static string Close(AppSession app)
        {
            app.Pick("Закрити зміну");
            // The report text is taken here, before confirming, because the close ends on the
            // menu.
            string z = Wait("Z-ЗВІТ");
            app.Tap("Готово");
            app.Do("ТАК");
            Assert.Contains("Фіскалізацію підтверджено ДПС. Зміну закрито.", Wait("Зміну закрито"));
            app.Do("ok");
            return z;
        }

        /// <summary>The report's figures, one a line joined by '|', from the sections down to the count of returns.</summary>
        static string Figures(string page)
        {
            var lines = page.Split('\n').Select(l => l.Trim()).ToList();
            // from is the line after the X-ЗВІТ or Z-ЗВІТ heading, or the top if there is no
            // heading. to is the line after the returns-count label, which holds the count itself.
            int from = lines.FindIndex(l => l.EndsWith("-ЗВІТ")) + 1, to = lines.IndexOf("Кількість чеків повернення") + 1;
            // Take(to - from + 1) keeps both ends: a heading at 4 and the label at 11 give from 5,
            // to 12 and eight lines. Document fiscal-number lines are dropped, so the figures
            // don't depend on the document's number.
            return string.Join("|", lines.Skip(from).Take(to - from + 1).Where(l => !l.StartsWith("ФН документа")));
        }

        [Fact]
        public void CashIssueIsFiscalizedAndShown()
        {
            using var app = new AppSession();
            Open(app);
            // The issue page's two sum fields, amount and commission, are filled first; the
            // recipient's name and code then go into its empty text fields.
            string s = Type(app, app.Pick("Видача готівки"), "entry \"0.00\"", 0, "20");
            s = Type(app, s, "entry \"0.00\"", 1, "1.50");
            s = Type(app, s, "entry \"\"", 0, "Петренко Петро");
            Type(app, s, "entry \"\"", 1, "12AB");
            // A code holding letters is refused before anything is sent.
            Assert.Contains("Некоректний формат кода 'ПН'", app.Tap("Готово"));
            // After the error dialog the code field is filled again, with ten digits, and passes.
            Type(app, app.Do("ok"), "entry \"\"", 1, "1234567890");
            app.Tap("Готово");
            Wait("Фіскалізацію підтверджено ДПС");
            Assert.Contains("Службова видача", app.Do("ok"));
            app.Pick("Журнал");
            // The issue's journal row is picked by its kind and sum.
            string receipt = app.Pick("Видача готівки | 20.00");
            Assert.Contains("ВИДАЧА ГОТІВКИ", receipt);
            Assert.Contains("Отримувач: Петренко Петро\nКод отримувача: 1234567890", receipt);
            Assert.Contains("СУМА\n20.00 грн\nКомісія\n1.50", receipt);
        }

        [Fact]
        public void ServiceIssueStartsFromTheCashInTheDrawer()
        {
            using var app = new AppSession();
            Open(app);
            Assert.Contains("Фіскалізацію підтверджено ДПС", Service(app, "Службове внесення", "100.50"));
            app.Do("ok");
            // The issue page starts from the cash in the drawer, here the 100.50 just deposited.
            Assert.Contains("entry \"0.00\": 100.50", app.Pick("Службова видача"));
            app.Type("entry \"0.00\"", "60,25");
            // on a phone set to Arabic, whose decimal separator is "٫"
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            // Only the tap that sends the issue runs under a culture whose decimal separator is
            // neither point nor comma. The finally puts the old default back, so no later test
            // inherits it.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ar-EG");
            try { app.Tap("Готово"); Wait("Фіскалізацію підтверджено ДПС"); }
            finally { CultureInfo.DefaultThreadCurrentCulture = culture; }
            app.Do("ok");
            // The next issue starts from 100.50 − 60.25 = 40.25, so the comma sum was read as
            // 60.25 under that culture.
            Assert.Contains("entry \"0.00\": 40.25", app.Pick("Службова видача"));
        }

        [Fact]
        public void XReportShowsTheShiftAndExportsItsCsvAskingBeforeReplacing()
        {
            using var app = new AppSession();
            Open(app);
            Service(app, "Службове внесення", "100.50");
            app.Do("ok");
            string x = app.Pick("X-звіт");
            // With no sales or returns those sections are absent, and the figures start at the
            // deposit.
            Assert.Equal("Службове внесення|100.50|Службова видача|0.00|Кількість чеків продажу|0|Кількість чеків повернення|0", Figures(x));
            app.Tap("send.png");
            Assert.Contains("Експорт завершено вдало", Wait("Експорт завершено"));
            app.Do("ok");
            // Single fails unless exactly one X-report file was written.
            string csv = Directory.GetFiles(app.Documents, "X_*.csv").Single();
            // In the data row after the header, the register number 4000000001 is followed by an
            // empty document number, and the deposit 100.50 is the second-last field.
            Assert.EndsWith(";4000000001;;0.00;0;0.00;0;0.00;0.00;0;100.50;0.00", File.ReadAllLines(csv)[1]);
            // the files the next seconds' exports would write are there already
            for (int i = 0; i < 10; i++)
                File.WriteAllText(Path.Combine(app.Documents, DateTime.Now.AddSeconds(i).ToString("'X_'ddMMyyyy_HHmmss'.csv'")), "kept");
            // With every name of the next ten seconds taken, this export finds its file present
            // whichever second it falls in.
            app.Tap("send.png");
            Assert.Contains("присутній. Замінити?", Wait("Замінити?"));
            app.Do("Відміна");
            // Cancelling leaves all ten files with their "kept" content.
            Assert.Equal(10, Directory.GetFiles(app.Documents, "X_*.csv").Count(f => File.ReadAllText(f) == "kept"));
        }

        [Fact]
        public void ZReportOfTheServerTotalsClosesTheShiftAndExportsItsCsv()
        {
            using var app = new AppSession();
            Open(app);
            Service(app, "Службове внесення", "100");
            app.Do("ok");
            Assert.Equal("Службове внесення|100.00|Службова видача|0.00|Кількість чеків продажу|0|Кількість чеків повернення|0", Figures(Close(app)));
            string menu = app.Do("screen");
            // After closing, the menu offers opening the shift and no longer offers closing it.
            Assert.Contains("Відкрити зміну", menu);
            Assert.DoesNotContain("Закрити зміну", menu);
            app.Pick("Журнал");
            // The Z-report page in the journal shows its document fiscal number, which the export
            // row must carry.
            string fn = Regex.Match(app.Pick("Z-звіт"), @"ФН документа: (\d+)").Groups[1].Value;
            app.Tap("send.png");
            Assert.Contains("Експорт завершено вдало", Wait("Експорт завершено"));
            string csv = Directory.GetFiles(app.Documents, "Z_*.csv").Single();
            app.Do("ok");
            // Unlike the X-report row, the field after the register number holds the Z-report's
            // document fiscal number.
            Assert.EndsWith(";4000000001;" + fn + ";0.00;0;0.00;0;0.00;0.00;0;100.00;0.00", File.ReadAllLines(csv)[1]);
        }

        [Fact]
        public async Task ZReportPutOffOrRefusedLetsTheCashierAndTheReturnOnlineGoOn()
        {
            using var app = new AppSession();
            Open(app);
            app.Pick("Закрити зміну");
            Wait("Z-ЗВІТ");
            // The return online runs as the cashier confirms: the close is put off, the button answers again.
            POSTerminalService.RunningReturnToOnline = true;
            // Confirmed while the static flag reports the return online running, the close is put
            // off rather than sent.
            app.Tap("Готово");
            app.Do("ТАК");
            POSTerminalService.RunningReturnToOnline = false;
            // With the flag cleared, the same button asks again, so the page was left usable.
            Assert.Contains("Сформувати Z-звіт і закрити зміну?", app.Tap("Готово"));
            // Another phone of the register sent a document meanwhile, so the server refuses the report's number.
            var done = new TaskCompletionSource<POSTerminalResponseObjects>();
            // Sends a deposit straight through the service with the next local check number.
            // Either the success or the error callback completes the task, so the await ends both
            // ways.
            POSTerminalService.Instance().SendServiceIntroductionCheck(r => done.TrySetResult(r), (r, a) => done.TrySetResult(r),
                POSTerminalService.GetNextCheckNum(), new List<CHECKBODY> { new CHECKBODY { COST = "1" } });
            await done.Task;
            app.Do("ТАК");
            Assert.Contains("Невірний локальний номер", Wait("Помилка!"));
            // The refusal leaves the flag that stops the return online unset.
            Assert.False(POSTerminalService.StopReturnToOnline);
            app.Do("ok");
        }

        [Fact]
        public void JournalOpensItsDocumentsAndExportsTheZReportsOfAPeriod()
        {
            using var app = new AppSession();
            Open(app, wares: true);
            // One bread paid 25.50 in cash; its fiscal number is kept to find its journal row.
            string fn = Check(app, "25.50", null, null, ("Хліб", "1"));
            Close(app);
            string journal = app.Pick("Журнал");
            Assert.Contains("Z-звіт | 25.50", journal);
            Assert.Contains(fn + " | Фіскальний чек | 25.50", journal);
            // Row [2] is the shift's close, and the open below it is followed by the shift's sum
            // of 25.50. A shift's rows therefore run from its close down to its open.
            Assert.Matches(@"\[2\].*Закриття зміни\n(.*\n)+.*Відкриття зміни\n.*Сума \| 25.50", journal);
            Assert.Contains("ФІСКАЛЬНИЙ ЧЕК\nХліб А\n25.50", app.Pick("Фіскальний чек"));
            app.Tap("back.png");
            Assert.Contains("Z-ЗВІТ\nФН документа:", app.Pick("Z-звіт"));
            app.Tap("back.png");
            app.Tap("send.png");
            // The export asks for a start date, typed as three days back in yyyy-MM-dd into the
            // field TextPlatform.Number finds by "date".
            app.Do("type " + TextPlatform.Number("date") + " " + DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"));
            app.Tap("Готово");
            Assert.Contains("Експорт завершено вдало", Wait("Експорт завершено"));
            app.Do("ok");
            // The file is named by the period: Z_, the start date, an underscore and today, both
            // as ddMMyyyy.
            string file = Path.Combine(app.Documents, "Z_" + DateTime.Today.AddDays(-3).ToString("ddMMyyyy") + "_" + DateTime.Today.ToString("ddMMyyyy") + ".csv");
            Assert.Contains(";4000000001;", File.ReadAllLines(file)[1]);
            // The row carries sales of 25.50 from one check and no returns.
            Assert.Contains(";25.50;1;0.00;0;", File.ReadAllLines(file)[1]);
        }

        [Fact]
        public void ReportsOfAMixedShiftEqualItsDocumentsAndTheJournalListsThemAll()
        {
            using var app = new AppSession();
            Open(app, wares: true);
            // Two breads at 25.50 and one milk at 40.00 make 91.00, paid as 50 in cash and 41 by
            // card.
            string sale = Check(app, "50", "41", null, ("Хліб", "2"), ("Молоко", "1"));
            // Returns the milk against the sale's fiscal number, paying 40 back in cash.
            Check(app, "40", null, sale, ("Молоко", "1"));
            Service(app, "Службове внесення", "100");
            app.Do("ok");
            // cash in the drawer: 50 of the sale, less 40 returned, and 100 deposited
            Assert.Matches(@"entry ""0.00"": 110(\.0*)?\n", app.Pick("Службова видача"));
            app.Type("entry \"0.00\"", "60");
            app.Tap("Готово");
            Wait("Фіскалізацію підтверджено ДПС");
            app.Do("ok");
            // Taxes are taken out of the prices. Letter А on 51.00 at 20 percent is 51 × 20 / 120
            // = 8.50. Letter Б on 40.00 at 7 percent is 40 × 7 / 107 = 2.6168, shown as 2.62, for
            // both the sale and the return.
            const string figures = "Продажі|ГОТІВКА|50.00|КАРТКА|41.00|Сума|91.00|Повернення|ГОТІВКА|40.00|Сума|40.00|"
                + "Податки за продажами|ПДВ А|8.50|ПДВ Б|2.62|Податки за поверненнями|ПДВ Б|2.62|"
                + "Службове внесення|100.00|Службова видача|60.00|Кількість чеків продажу|1|Кількість чеків повернення|1";
            // The X-report during the shift and the Z-report at its close give the same figures.
            Assert.Equal(figures, Figures(app.Pick("X-звіт")));
            app.Tap("back.png");
            Assert.Equal(figures, Figures(Close(app)));
            string journal = app.Pick("Журнал");
            // Each kind of document of the shift has its row, with the return listed as a
            // "Видатковий чек".
            foreach (string row in new[] { "Закриття зміни", "Z-звіт | 91.00", "Службова видача | 60.00", "Службове внесення | 100.00",
                "Видатковий чек | 40.00", sale + " | Фіскальний чек | 91.00", "Відкриття зміни", "Сума | 91.00" })
                Assert.Contains(row, journal);
        }

        [Fact]
        public async Task JournalPastAHundredDocumentsOffersTheFullList()
        {
            using var app = new AppSession();
            Open(app);
            // 100 deposits fiscalized and saved as the deposit page does it
            var service = POSTerminalService.Instance();
            // Each deposit of 1 is sent and saved by the service calls the deposit page uses, with
            // no page shown.
            for (int i = 0; i < 100; i++)
            {
                var done = new TaskCompletionSource<POSTerminalResponseObjects>();
                service.SendServiceIntroductionCheck(r => done.TrySetResult(r), (r, a) => done.TrySetResult(r),
                    POSTerminalService.GetNextCheckNum(), new List<CHECKBODY> { new CHECKBODY { COST = "1" } });
                var res = await done.Task;
                var ticket = (TICKET)res.Response;
                // The next local number follows the server's order number, so the next send does
                // not reuse one.
                POSTerminalService.SetNextCheckNum(Convert.ToInt64(ticket.ORDERNUM) + 1);
                var check = (CHECK)res.RequestDocument;
                // The fiscal number from the server's ticket goes into the check's head before
                // saving.
                check.CHECKHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
                service.SaveCheck(check, null);
            }
            string journal = app.Pick("Журнал");
            // The first view lists exactly the 100 deposits; the shift's opening, the oldest
            // document, falls past the limit.
            Assert.Equal(100, Regex.Matches(journal, "Службове внесення").Count);
            Assert.DoesNotContain("Відкриття зміни", journal);
            // The full list adds the opening, and its sum row shows 100 deposits of 1 as 100.00.
            journal = app.Pick("Показати повний перелік");
            Assert.Contains("Відкриття зміни", journal);
            Assert.Contains("Сума | 100.00", journal);
            Assert.DoesNotContain("Показати повний перелік", journal);
        }
    }
}
