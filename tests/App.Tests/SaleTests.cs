// Jobs 3 to 6: pick a register, open the shift, the sale check with its receipt page, storno and
// return, through the pages on the text platform.
using System.IO;
using System.IO.Compression;
using System.Linq;
using FiscalServer;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// Each test starts its own AppSession with a local fiscal server. It checks the pages' text
    /// together with the state that server saves, which State reads.
    /// </summary>
    public class SaleTests
    {
        /// <summary>
        /// Catalogue with excise columns. Milk and bread have none; the third ware has excise
        /// letter Д at rate 5 and 1 in the stamp column. The tests add that ware through the excise
        /// button and give it a stamp.
        /// </summary>
        const string Wares = "Код;Штрих-код;Найменування;Код одиниці;Одиниця;Ціна;Літера ПДВ;Ставка ПДВ;Літера акцизу;Ставка акцизу;УКТЗЕД;ДКПП;Акцизна марка\r\n" +
            "1;4820000000017;Молоко 2,5%;2009;шт;33.45;А;20;;;;;0\r\n2;4820000000024;Хліб білий;2009;шт;21.99;А;20;;;;;0\r\n" +
            "3;4820000000031;Горілка Ялинка 0,5;2009;шт;150.00;А;20;Д;5;;;1\r\n";

        /// <summary>Starts the head on a data folder (another phone, or the first one again) and signs in.</summary>
        static void Phone(AppSession app, string data = null)
        {
            // As a new process would: an earlier test may have left the app viewing closed registers.
            Logic.POSTerminal.POSTerminalService.ViewClosed = false;
            // Only a start on another data folder restarts the app; with none, the running app is
            // signed in again.
            if (data != null)
            {
                Core.Config.PlatformInfo = null;
                // Starts the app on the folder given, pointed at the session's local server on its
                // port.
                JalvoRio.Android.MainActivity.Start(data, "http://127.0.0.1:" + app.Server.Port);
            }
            // The start may look for keys again 2 s on; that is let happen here, not in a later test.
            app.Do("wait 2.5");
            app.SignIn();
        }

        /// <summary>A second phone with its own data folder and the key given (a copy of the first one's when null).</summary>
        static void OtherPhone(AppSession app, string name, string tin = null)
        {
            // The phone's documents folder and the key file it signs in with, in a folder of its
            // own under the session's data.
            string docs = Path.Combine(app.Data, name, "documents"), key = Path.Combine(docs, "key.pfx");
            Directory.CreateDirectory(docs);
            // With no TIN, the first phone's key is copied, so both phones act as the same
            // cashier. Otherwise a new key is made for the TIN, named "Касир" plus the TIN, which
            // is the name later shown when that cashier holds the register.
            if (tin == null)
                File.Copy(Path.Combine(app.Documents, "cashier.pfx"), key);
            else
                KeyMaker.Make(key, AppSession.Password, tin, "Касир " + tin);
            Phone(app, Path.Combine(app.Data, name));
        }

        /// <summary>Signs in, opens the shift of Каса 1 and imports the catalogue.</summary>
        static void OpenShift(AppSession app)
        {
            Phone(app);
            app.Pick("Ялинка");
            // Register 1 is the one the tests work in; the server keeps it as 4000000001.
            app.Pick("Каса 1");
            app.Pick("Відкрити зміну");
            app.Do("yes");
            Import(app, app.Documents);
        }

        /// <summary>Imports the catalogue file through the catalogue page of the register menu.</summary>
        static void Import(AppSession app, string docs)
        {
            // The import reads Nomenclature.csv from the documents folder given, which differs per
            // phone.
            File.WriteAllText(Path.Combine(docs, "Nomenclature.csv"), Wares);
            app.Tap("nomenclature.png");
            // Here the import's result is on the page the tap returns, with no wait.
            Assert.Contains("Імпорт завершено вдало", app.Tap("import.png"));
            app.Do("ok");
            app.Tap("back.png");
        }

        /// <summary>Finds the ware by the start of its name and adds it as it is.</summary>
        static string Add(AppSession app, string name, string button = "Додати")
        {
            // Searches by the first four characters, so the name needs at least four, then picks
            // the full name's row. The button is Додати, or Акциз for a ware that takes a stamp.
            app.Type("Введіть найменування", name.Substring(0, 4));
            app.Pick(name);
            return app.Tap(button);
        }

        static string Sell(AppSession app, string name)
        {
            app.Pick("Новий чек");
            Add(app, name);
            // One unit at the catalogue price goes to fiscalization with no payment sum typed.
            app.Tap("Готово");
            app.Tap("Фіскалізувати");
            // Returns the receipt page, which is left open for the caller.
            return app.Do("ok");
        }

        /// <summary>
        /// Reads the server's own saved state, so tests check what reached the server and not only
        /// what the pages show.
        /// </summary>
        static ServerState State(AppSession app) => ServerState.Load(Path.Combine(app.Data, "fs", "state.json"));

        /// <summary>An EAN-13 barcode (or a QR code) picture (PNG, grey) as a camera would see it.</summary>
        static string Barcode(AppSession app, string code, ZXing.BarcodeFormat format = ZXing.BarcodeFormat.EAN_13)
        {
            // The size is requested as 300 by 100; the rows below use the width and height the
            // pixel data reports.
            var writer = new ZXing.BarcodeWriterPixelData { Format = format, Options = { Width = 300, Height = 100 } };
            ZXing.Rendering.PixelData p = writer.Write(code);
            var raw = new MemoryStream();
            for (int y = 0; y < p.Height; y++)
            {
                // Each PNG row starts with a filter-type byte, and 0 leaves the row's bytes as
                // they are. One byte per pixel follows: the first of each pixel's four bytes,
                // taken as its grey level.
                raw.WriteByte(0);
                for (int x = 0; x < p.Width; x++)
                    raw.WriteByte(p.Pixels[(y * p.Width + x) * 4]);
            }
            var z = new MemoryStream();
            // The zlib stream leaves z open when disposed, so disposing it flushes the compressed
            // data while z can still be read.
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true))
                raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            void Chunk(string type, byte[] d)
            {
                // A chunk is its length, type, data and check value. BitConverter's bytes are
                // reversed to put the most significant byte first, as PNG stores numbers, on a
                // little-endian machine.
                byte[] len = System.BitConverter.GetBytes(d.Length).Reverse().ToArray();
                png.Write(len);
                png.Write(System.Text.Encoding.ASCII.GetBytes(type));
                png.Write(d);
                png.Write(new byte[4]); // CRC, which the camera stand-in does not check
            }
            byte[] w = System.BitConverter.GetBytes(p.Width).Reverse().ToArray(), h = System.BitConverter.GetBytes(p.Height).Reverse().ToArray();
            Chunk("IHDR", w.Concat(h).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray());
            Chunk("IDAT", z.ToArray());
            Chunk("IEND", new byte[0]);
            // The code is escaped to form the file name, so a code such as a web address still
            // gives a valid name.
            string file = Path.Combine(app.Data, System.Uri.EscapeDataString(code) + ".png");
            File.WriteAllBytes(file, png.ToArray());
            return file;
        }

        [Fact]
        public void RegisterPickGivesItsMenuAndRefusesForbiddenOfflineAndAnotherCashiersShift()
        {
            using var app = new AppSession();
            // A phone with another cashier's key opens register 1's shift.
            OtherPhone(app, "other", "2345678901");
            app.Pick("Ялинка");
            string menu = app.Pick("Каса 1");
            Assert.Contains("Зміна закрита", menu);
            Assert.DoesNotContain("Новий чек", menu);
            app.Pick("Відкрити зміну");
            app.Do("yes");
            // Back to the first phone's folder and key.
            Phone(app, app.Data);
            app.Pick("Ялинка");
            // Register 2 is refused with the message that offline work is forbidden on it.
            Assert.Contains("заборонено роботу в режимі офлайн", app.Pick("Каса 2"));
            app.Do("ok");
            // Register 1 is refused while the other cashier's shift is open, naming that cashier
            // as the key was made.
            Assert.Contains("На касі працює інший касир: Касир 2345678901", app.Pick("Каса 1"));
            app.Do("ok");
            // With the shift's offline session left open, ending it lets in no key but the opener's.
            app.Server.Stop();
            // With the server stopped, its saved state gives register 1 an offline next local
            // number of 2. A new server then starts on the same port and folder.
            ServerState state = State(app);
            state.Register(4000000001).OfflineNextLocalNum = 2;
            state.Save(Path.Combine(app.Data, "fs", "state.json"));
            using var server = new Server(app.Server.Port, Path.Combine(app.Data, "fs"), null, "1.0.0.0");
            server.Start();
            OtherPhone(app, "renewed", "2345678901");
            app.Pick("Ялинка");
            Assert.Contains("Завершити офлайн сесію?", app.Pick("Каса 1"));
            // Agreeing to end the offline session still brings the other-cashier refusal: a new
            // key for the opener's TIN is not let in.
            Assert.Contains("На касі працює інший касир: Касир 2345678901", app.Do("ТАК"));
            app.Do("ok");
        }

        [Fact]
        public void DocumentsThePhoneLacksAreFetchedOnEntering()
        {
            using var app = new AppSession();
            OpenShift(app);
            Sell(app, "Хліб білий");
            app.Tap("Готово");
            // The same key on a second phone sells in the shift the first one opened.
            OtherPhone(app, "phone2");
            app.Pick("Ялинка");
            app.Pick("Каса 1");
            // The second phone needs its own catalogue, imported into its own documents folder.
            Import(app, Path.Combine(app.Data, "phone2", "documents"));
            // Its sale is the shift's third document: the open, the first phone's sale, then this
            // one.
            Assert.Contains("ФН чека: 100000003", Sell(app, "Молоко 2,5%"));
            app.Tap("Готово");
            Phone(app, app.Data);
            app.Pick("Ялинка");
            // Entering the register on the first phone fetches the documents it lacks.
            Assert.Contains("Cинхронізацію завершено", app.Pick("Каса 1"));
            app.Do("ok");
            // The first phone's last check number is now 3, counting the second phone's sale.
            Assert.Equal(3, Logic.POSTerminal.Store.GetLastCheckNum(4000000001));
        }

        [Fact]
        public void OpeningTheShiftFiscalizesItAndSwitchesTheMenu()
        {
            using var app = new AppSession();
            Phone(app);
            app.Pick("Ялинка");
            app.Pick("Каса 1");
            // Agreed while the return online runs, the open is left and the menu takes taps again.
            Logic.POSTerminal.POSTerminalService.RunningReturnToOnline = true;
            // Confirmed while the flag marks the return online running, the open is put off.
            app.Pick("Відкрити зміну");
            app.Do("yes");
            Logic.POSTerminal.POSTerminalService.RunningReturnToOnline = false;
            Assert.Contains("Відкрити зміну?", app.Pick("Відкрити зміну"));
            string menu = app.Do("yes");
            Assert.Contains("Зміна відкрита", menu);
            Assert.Contains("Новий чек", menu);
            Assert.Contains("Закрити зміну", menu);
            // The server has the shift open and holds exactly one document, of type 100, so the
            // put-off attempt sent nothing.
            Assert.True(State(app).Register(4000000001).ShiftOpen);
            Assert.Equal(100, State(app).Documents.Single().DocType);
            // The phone's back key steps back one page, to the registers.
            Assert.Contains("Каса 2", app.Do("back"));
        }

        [Fact]
        public void SaleFindsScansEditsAndPaysThenTheReceiptIsSentAndPrinted()
        {
            using var app = new AppSession();
            OpenShift(app);
            app.Pick("Новий чек");
            app.Type("Введіть найменування", "мол");
            app.Pick("Молоко 2,5%");
            // The plus button raises the quantity to 2.
            app.Tap("+");
            app.Type("0.00", "12,5");
            // The price typed with a comma reads as 12.50, so the line is 12.50 × 2 = 25.00.
            Assert.Contains("12.50 грн. х 2.000 | 25.00", app.Tap("Додати"));
            app.Tap("addproduct.png");
            // The scan command feeds the rendered picture, and the app reads the bread's barcode
            // from it.
            Assert.Contains("scanned 4820000000024", app.Do("scan " + Barcode(app, "4820000000024")));
            Assert.Contains("Хліб білий", app.Tap("Додати"));
            app.Pick("Хліб білий");
            app.Tap("totrash.png");
            Assert.DoesNotContain("Хліб", app.Do("yes"));
            // On the payment page, 5 by card and 50 in cash against 25.00 leave 50 + 5 − 25 =
            // 30.00 change.
            app.Tap("Готово");
            app.Do("type 7 5"); // card
            Assert.Contains("30.0", app.Do("type 5 50")); // cash, and the change
            app.Tap("Фіскалізувати");
            string receipt = app.Do("ok");
            // The last document on the server is this check, whose fiscal number the receipt must
            // show.
            string num = State(app).Documents.Last().FiscalNum;
            Assert.Contains("ФН чека: " + num, receipt);
            Assert.Contains("Решта\n30.00\nКАРТКА\n5.00", receipt.Replace("\r", ""));

            Send(app, "E-mail", "buyer@example.com");
            Send(app, "SMS", "0981234567");
            // The outbox files are sorted by name, which the asserts take as the sending order,
            // e-mail first.
            string[] outbox = Directory.GetFiles(Path.Combine(app.Data, "app", "outbox")).OrderBy(f => f).Select(File.ReadAllText).ToArray();
            Assert.Contains("To: buyer@example.com", outbox[0]);
            // The SMS goes to the typed number in international form.
            Assert.Contains("To: +380981234567", outbox[1]);
            // Both messages link to the check by the register number and the check's fiscal
            // number.
            Assert.All(outbox, m => Assert.Contains("fn=4000000001&id=" + num, m));
            Assert.Contains("скопійовано в буфер обміну", Send(app, "Viber", "0981234567"));
            Assert.Contains("ФН чека: " + num, Plugin.Clipboard.CrossClipboard.Current.GetText());
            app.Do("ok");
            // Viber's and WhatsApp's links go to Xamarin.Essentials' Launcher, which has no phone here.
            Send(app, "WhatsApp", "0981234567");
            // Exactly two such errors, one from Viber and one from WhatsApp, are taken off the
            // platform's error list.
            Assert.Equal(2, TextPlatform.Errors.RemoveAll(e => e is Xamarin.Essentials.NotImplementedInReferenceAssemblyException));
            app.Tap("back.png");
            app.Tap("send.png");
            // Printing writes the receipt to a text file named by the check's fiscal number.
            Assert.Contains("printed to", app.Do("На друк"));
            Assert.Contains("ФН чека: " + num, File.ReadAllText(Path.Combine(app.Documents, "Fiscal_Check_" + num + ".txt")));
        }

        static string Send(AppSession app, string how, string to)
        {
            app.Tap("send.png");
            app.Do(how);
            // The address field is found by its placeholder: an e-mail one for e-mail and a phone
            // number for the rest.
            app.Type(how == "E-mail" ? "mail@mail.com" : "0981234567", to);
            return app.Tap("Надіслати");
        }

        [Fact]
        public void StornoCancelsTheLastCheckFromItsReceiptPage()
        {
            using var app = new AppSession();
            OpenShift(app);
            Sell(app, "Хліб білий");
            Assert.Contains("Сторнувати чек?", app.Tap("storno.png"));
            Assert.Contains("Фіскалізацію підтверджено ДПС", app.Do("yes"));
            string page = app.Do("ok");
            Assert.Contains("СТОРНУВАННЯ", page);
            // After the storno, the page no longer offers it.
            Assert.DoesNotContain("storno.png", page);
            var docs = State(app).Documents;
            // The server's documents in order: the open, the sale (now revoked), and the storno
            // with subtype 5.
            Assert.True(docs[1].Revoked);
            Assert.Equal(5, docs[2].DocSubType);
        }

        [Fact]
        public void ReturnAsksForTheOriginalChecksNumberInItsFormat()
        {
            using var app = new AppSession();
            OpenShift(app);
            Sell(app, "Хліб білий");
            app.Tap("Готово");
            app.Pick("Повернення товару");
            Add(app, "Хліб білий");
            // Without a fiscal number, the return is refused.
            Assert.Contains("Введіть фіскальний номер чека", app.Tap("Готово"));
            app.Do("ok");
            // A number with a dash is refused as malformed.
            app.Type("Номер фіскального чеку", "10000-0002");
            Assert.Contains("Некоректний формат номера чека", app.Tap("Готово"));
            app.Do("ok");
            // 100000002 is the sale's fiscal number, the document after the shift's open.
            app.Type("Номер фіскального чеку", "100000002");
            app.Tap("Готово");
            app.Tap("Фіскалізувати");
            string receipt = app.Do("ok");
            Assert.Contains("ВИДАТКОВИЙ ЧЕК", receipt);
            Assert.Contains("100000002", receipt);
            // The return is saved on the server with subtype 1.
            Assert.Equal(1, State(app).Documents.Last().DocSubType);
        }

        [Fact]
        public void EditingALineKeepsItsQuantityAndPriceAndChangesThatLineOnly()
        {
            using var app = new AppSession();
            OpenShift(app);
            app.Pick("Новий чек");
            app.Type("Введіть найменування", "мол");
            app.Pick("Молоко 2,5%");
            // Quantity 1,5 and price 40 make a line of 60.00.
            app.Type("\"\": 1", "1,5");
            app.Type("0.00", "40");
            app.Tap("Додати");
            app.Tap("addproduct.png");
            Add(app, "Молоко 2,5%");
            // The second milk line, at the catalogue price 33.45, is edited to quantity 2, making
            // 66.90.
            app.Pick("33.45 грн. х 1.000");
            app.Type("\"\": 1", "2");
            app.Tap("Готово");
            // A ware with an excise stamp, limited to 1, in the view just before.
            app.Tap("addproduct.png");
            Add(app, "Горілка Ялинка 0,5", "Акциз");
            app.Type("серію та номер", "ABCD123456");
            app.Tap("Готово");
            // Opening the first line again shows its own 1.500 and 60.00, unchanged by the edit of
            // the second.
            string edit = app.Pick("40.00 грн. х 1.500").Replace("\r", "");
            Assert.Contains("\"\": 1.500", edit);
            Assert.Contains("СУМА\n60.00", edit);
            string list = app.Tap("Готово");
            Assert.Contains("40.00 грн. х 1.500 | 60.00", list);
            Assert.Contains("33.45 грн. х 2.000 | 66.90", list);
            app.Tap("Готово");
            // The phone's back key on the payment page goes back to the lines.
            Assert.Contains("33.45 грн. х 2.000", app.Do("back"));
        }

        [Fact]
        public void WareLineMistakesAndExciseLabelsAreRefused()
        {
            using var app = new AppSession();
            OpenShift(app);
            app.Pick("Новий чек");
            app.Type("Введіть найменування", "мол");
            app.Pick("Молоко 2,5%");
            // A zero price is refused before the line is added, and so is a zero quantity once the
            // price is 10.
            app.Type("0.00", "0");
            Assert.Contains("Вкажіть ціну", app.Tap("Додати"));
            app.Do("ok");
            app.Type("0.00", "10");
            app.Type("\"\": 1", "0");
            Assert.Contains("Вкажіть кількість", app.Tap("Додати"));
            app.Do("ok");
            app.Tap("back.png");
            Add(app, "Горілка Ялинка 0,5", "Акциз");
            // Each pair is a label and the refusal it should bring, with null for an accepted
            // label. An empty label is refused again after a malformed one.
            foreach (var (label, refusal) in new[] { ("", "Необхідно заповнити"), ("AB12", "Некоректний формат"), ("", "Необхідно заповнити"), ("ABCD123456", null) })
            {
                app.Type("серію та номер", label);
                string page = app.Tap("Готово");
                if (refusal != null)
                {
                    Assert.Contains(refusal, page);
                    app.Do("ok");
                }
            }
            app.Tap("addproduct.png");
            Add(app, "Горілка Ялинка 0,5", "Акциз");
            app.Type("серію та номер", "abcd123456");
            // A QR code that is no stamp's address is refused and keeps the typed label.
            Assert.Contains("не містить реквізитів акцизної марки", app.Do("scan " + Barcode(app, "https://example.com/", ZXing.BarcodeFormat.QR_CODE)));
            // After the QR code's refusal, the typed label is still in place.
            app.Do("ok");
            // The lower-case label counts as a duplicate of the one accepted above.
            Assert.Contains("Дублювання реквізитів акцизної марки", app.Tap("Готово"));
            app.Do("ok");
        }

        [Fact]
        public void TheSumIsRoundedToTenKopiykasAndTheChangeGiven()
        {
            using var app = new AppSession();
            OpenShift(app);
            app.Pick("Новий чек");
            Add(app, "Молоко 2,5%");
            // 33.45 becomes 33.50 on the payment page, the nearest ten kopiykas.
            Assert.Contains("33.50", app.Tap("Готово"));
            app.Do("type 5 50"); // cash
            app.Tap("Фіскалізувати");
            string receipt = app.Do("ok").Replace("\r", "");
            Assert.Contains("Сума без заокруглення\n33.45", receipt);
            Assert.Contains("СУМА\n33.50 грн", receipt);
            // 50 in cash against the rounded 33.50 gives 16.50 change, while the receipt also
            // keeps the unrounded sum.
            Assert.Contains("Решта\n16.50", receipt);
        }
    }
}
