// Jobs 13, 15, 16, 17 and the signature choice of job 2, through the pages on the text platform:
// the goods catalogue, the closed registers, the local data service and the new version notice.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Core.DataIO;
using FiscalServer;
using JalvoRio.Forms.POSTerminal;
using JalvoRio.Helpers;
using Logic.POSTerminal;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace App.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// Signs in, picks the business unit and taps the catalogue icon. The screen text it
        /// returns is the ware list, which the backup test searches for a ware name.
        /// </summary>
        static string OpenCatalogue(AppSession app)
        {
            app.SignIn();
            app.Pick("Ялинка");
            return app.Tap("nomenclature.png");
        }

        /// <summary>Types into the nth entry under the label on the edit form (numbers move with its save button).</summary>
        static string Fill(AppSession app, string label, string value, int nth = 0) =>
            app.Do("type " + Regex.Matches(app.Do("screen"), Regex.Escape(label) + @"\r?\n\[(\d+)\] entry")[nth].Groups[1].Value + " " + value);

        /// <summary>
        /// The first line is a header that the import skips; export writes one back too. Each ware
        /// line holds 13 semicolon-separated fields: code, barcode, name, a second code and name
        /// pair, price, then letter and rate pairs.
        /// </summary>
        static void Catalogue(AppSession app, string lines) =>
            File.WriteAllText(Path.Combine(app.Documents, MyHelpers.NomenclatureFileName), "header\r\n" + lines);

        [Fact]
        public void WaresAreAddedEditedAndDeletedWithUniqueBarcodes()
        {
            using var app = new AppSession();
            OpenCatalogue(app);
            // A new ware form fills the code entry (placeholder "0") with the next free code. That
            // is 1 in this empty catalogue, and 2 once Хліб is saved.
            Assert.Contains("entry \"0\": 1", app.Tap("addproduct.png"));
            Fill(app, "Штрих-код", "4820000000017");
            Fill(app, "Найменування", "Хліб");
            Fill(app, "Ціна (грн.)", "25");
            // The labels Код and Найменування each appear twice on the form, so index 1 reaches
            // the later pair. It takes 2009 and шт, the same fields an import line carries after
            // the ware name.
            Fill(app, "Код", "2009", 1);
            Fill(app, "Найменування", "шт", 1);
            Fill(app, "Літера", "А");
            Fill(app, "Ставка (%)", "20");
            // After a save, the list row reads name | barcode | price with two decimals, so 25
            // shows as 25.00.
            Assert.Contains("Хліб | 4820000000017 | 25.00", app.Tap("Готово"));

            Assert.Contains("entry \"0\": 2", app.Tap("addproduct.png"));
            Fill(app, "Штрих-код", "4820000000017");
            Fill(app, "Найменування", "Молоко");
            Fill(app, "Ціна (грн.)", "30");
            // A refused save keeps the form with all its entries, so after ok only the faulty
            // field is retyped.
            Assert.Contains("Товар з таким штрих-кодом вже існує", app.Tap("Готово"));
            app.Do("ok");
            Fill(app, "Штрих-код", "4820000000024");
            Fill(app, "Літера", "А");
            Fill(app, "Ставка (%)", "7");
            // Хліб has bound the letter А to the 20% rate, so pairing А with 7 is refused until
            // the rate is back at 20.
            Assert.Contains("Літера 'А' використовується для 'ПДВ 20%'", app.Tap("Готово"));
            app.Do("ok");
            Fill(app, "Ставка (%)", "20");
            // The trailing letter breaks the code format; the same code without it is accepted.
            Fill(app, "Код за ДКПП", "01.11.11-11x");
            Assert.Contains("Некоректний формат кода 'ДКПП'", app.Tap("Готово"));
            app.Do("ok");
            Fill(app, "Код за ДКПП", "01.11.11-11");
            Assert.Contains("Молоко | 4820000000024 | 30.00", app.Tap("Готово"));

            app.Pick("Хліб");
            Fill(app, "Штрих-код", "4820000000024");
            Assert.Contains("Товар з таким штрих-кодом вже існує", app.Tap("Готово"));
            app.Do("ok");
            // Back leaves the edit unsaved: the list still shows Хліб with its own barcode.
            Assert.Contains("Хліб | 4820000000017", app.Tap("back.png"));
            app.Pick("Молоко");
            Fill(app, "Ціна (грн.)", "32");
            // A store that refuses the write keeps the page and says so.
            LocalStore.db.Execute("CREATE TEMP TRIGGER refuse BEFORE UPDATE ON YTSTORE BEGIN SELECT RAISE(ABORT, 'full'); END");
            Assert.Contains("Товар не збережено", app.Tap("Готово"));
            app.Do("ok");
            // With the trigger dropped, the same tap saves, since the form still holds the price
            // 32.
            LocalStore.db.Execute("DROP TRIGGER refuse");
            Assert.Contains("Молоко | 4820000000024 | 32.00", app.Tap("Готово"));

            app.Pick("Хліб");
            app.Tap("totrash.png");
            string list = app.Do("yes");
            Assert.DoesNotContain("Хліб", list);
            // The search matches a name fragment regardless of case: "мол" finds Молоко, while
            // "хл" matches only the deleted Хліб and so hides Молоко.
            Assert.Contains("Молоко", app.Type("Введіть найменування", "мол"));
            Assert.DoesNotContain("Молоко", app.Type("Введіть найменування", "хл"));

            app.Tap("addproduct.png");
            Fill(app, "Найменування", "Сир");
            Fill(app, "Ціна (грн.)", "90");
            // The same refusal on INSERT covers a new ware: the form stays and shows its message.
            LocalStore.db.Execute("CREATE TEMP TRIGGER refuse BEFORE INSERT ON YTSTORE BEGIN SELECT RAISE(ABORT, 'full'); END");
            Assert.Contains("Товар не збережено", app.Tap("Готово"));
            app.Do("ok");
            LocalStore.db.Execute("DROP TRIGGER refuse");
        }

        [Fact]
        public void CatalogueIsImportedFromAndExportedToTheDocumentsFolder()
        {
            using var app = new AppSession();
            Catalogue(app, "1;4820000000017;Хліб;2009;шт;25.00;А;20;Б;5;;;0\r\n7;4820000000024;Молоко;;;32.00;;;;;;;0\r\n8;4820000000017;Дубль;;;10.00;;;;;;;0\r\n" +
                "9;;Цукор;;;30.00;А;7;;;;;0\r\n10;;Сіль;;;10.00;В;20;А;5;;;0\r\n" +
                "16;;Вафлі;;;22.00;Ж;;;;;;0\r\n17;;Печиво;;;22.00;Е;15;;;;;0\r\n18;;Пиво;;;30.00;;;Д;;;;0\r\n");
            OpenCatalogue(app);
            // A duplicate barcode, and letters the ware form refuses: А at another rate, А for excise,
            // a letter with no rate or with a VAT rate other than 0, 7, 14 or 20.
            Assert.Contains("Не імпортовано рядків: 6", app.Tap("import.png"));
            string list = app.Do("ok");
            Assert.Contains("Хліб | 4820000000017 | 25.00", list);
            Assert.DoesNotContain("Дубль", list);
            // The next code after the import is 8. That is one above the highest imported code, 7;
            // the refused rows' codes 8 to 18 are not counted.
            Assert.Contains("entry \"0\": 8", app.Tap("addproduct.png"));
            app.Tap("back.png");

            // The file written above is still in the documents folder, so export asks to replace
            // it; Так confirms.
            Assert.Contains("присутній. Замінити?", app.Tap("send.png"));
            Assert.Contains("Експорт завершено вдало", app.Do("Так"));
            app.Do("ok");
            // Export writes a header, then the two imported rows field for field. Молоко comes
            // before Хліб although its code is higher, so rows are not ordered by code.
            Assert.Equal(new[] { "7;4820000000024;Молоко;;;32.00;;;;;;;0", "1;4820000000017;Хліб;2009;шт;25.00;А;20;Б;5;;;0" },
                File.ReadAllLines(Path.Combine(app.Documents, MyHelpers.NomenclatureFileName)).Skip(1));
        }

        [Fact]
        public void ScannedBarcodeFillsTheWareWhichTheSaleCheckFinds()
        {
            using var app = new AppSession();
            string png = Path.Combine(app.Data, "ean.png");
            Ean13Png(png, "4820000000031");
            OpenCatalogue(app);
            app.Tap("addproduct.png");
            app.Tap("scan.png");
            // Keeps the scan page, the last one pushed, so the test can check its scanner after
            // the scan command.
            var scanPage = TextPlatform.Invoke(() => (NomenclatureScanForm)Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Last());
            Assert.Contains("entry \"0\": 4820000000031", app.Do("scan " + png));
            // A successful read returns to the form with the barcode filled in and leaves the
            // scanner stopped.
            Assert.False(scanPage.zxing.IsScanning);
            Fill(app, "Найменування", "Сир");
            Fill(app, "Ціна (грн.)", "100");
            Assert.Contains("Сир | 4820000000031 | 100.00", app.Tap("Готово"));

            app.Tap("back.png");
            app.Pick("Каса 1");
            app.Pick("Відкрити зміну");
            app.Do("yes");
            app.Pick("Новий чек");
            // The sale check's name search finds the new ware by the prefix "Си", with the price
            // from the catalogue.
            Assert.Contains("Сир | 4820000000031 | 100.00", app.Type("Введіть найменування", "Си"));
        }

        [Fact]
        public void LocalDataIsBackedUpDeletedAndRestored()
        {
            using var app = new AppSession();
            Catalogue(app, "1;4820000000017;Хліб;;;25.00;;;;;;;0\r\n");
            OpenCatalogue(app);
            // One imported ware and an opened shift give both the catalogue and the register
            // journal something for the copy to keep.
            app.Tap("import.png");
            app.Do("ok");
            app.Tap("back.png");
            app.Pick("Каса 1");
            app.Pick("Відкрити зміну");
            app.Do("yes");
            for (int i = 0; i < 3; i++)
                app.Tap("back.png");

            app.Tap("service.png");
            app.Tap("Створити копію");
            // Copy, delete and restore finish in the background, so the test waits for each result
            // message before ok closes it.
            Assert.Contains("Копію збережено", TextPlatform.WaitFor("Копію збережено"));
            app.Do("ok");
            Assert.True(File.Exists(Path.Combine(app.Documents, MyHelpers.BackupFileName)));
            app.Tap("service.png");
            app.Tap("Видалити дані");
            app.Do("yes");
            Assert.Contains("Видалення виконано", TextPlatform.WaitFor("Видалення виконано"));
            app.Do("ok");
            Assert.DoesNotContain("Хліб", OpenCatalogue(app));

            for (int i = 0; i < 3; i++)
                app.Tap("back.png");
            app.Tap("service.png");
            app.Tap("Відновити копію");
            app.Do("yes");
            Assert.Contains("Відновлення виконано", TextPlatform.WaitFor("Відновлення виконано"));
            app.Do("ok");
            Assert.Contains("Хліб", OpenCatalogue(app));
            app.Tap("back.png");
            app.Pick("Каса 1");
            // The restore brings back both the ware and the shift opening in the register's
            // journal.
            Assert.Contains("Відкриття зміни", app.Pick("Журнал"));
        }

        [Fact]
        public void ClosedRegistersAreOnlyViewed()
        {
            using var app = new AppSession(withKey: false);
            // The key is made for the cashier number that the registry lists, so the registry
            // edits below decide the sign-in path.
            KeyMaker.Make(Path.Combine(app.Documents, "org.pfx"), AppSession.Password, "3456789012", "Касир", "ТОВ", "34554362");
            app.SignIn();
            app.Pick("Ялинка");
            app.Pick("Каса 1");
            app.Pick("Відкрити зміну");
            app.Do("yes");
            for (int i = 0; i < 3; i++)
                app.Tap("back.png");

            // The registry no longer lists register 1 for the cashier: its stored documents make it a closed one.
            string registry = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "registry.json"));
            // Holds the replacement server. It is null until the first Registry call, which
            // therefore stops the session's own server.
            Server server = null;
            // Restarts the server on the same port with the edited registry and the session's fs
            // folder, so the app keeps the same address and stored documents.
            void Registry(string text)
            {
                (server ?? app.Server).Stop();
                File.WriteAllText(Path.Combine(app.Data, "registry.json"), text);
                server = new Server(app.Server.Port, Path.Combine(app.Data, "fs"), Path.Combine(app.Data, "registry.json"));
                server.Start();
            }
            try
            {
                // Only register 4000000002 stays listed for the cashier, so 4000000001 counts as
                // closed.
                Registry(registry.Replace("[ 4000000001, 4000000002, 4000000003 ]", "[ 4000000002 ]"));
                Assert.Contains("Продовжити роботу касира", app.SignIn());
                app.Tap("Перегляд закритих");
                app.Tap("Готово");
                // A closed register's menu offers the journal but no shift opening.
                string menu = app.Pick("4000000001");
                Assert.Contains("Журнал", menu);
                Assert.DoesNotContain("Відкрити зміну", menu);
                Assert.Contains("Відкриття зміни", app.Pick("Журнал"));
                for (int i = 0; i < 3; i++)
                    app.Tap("back.png");
                // Backing out returns to the sign-in choice with continue-as-cashier still
                // selected.
                Assert.Contains("(o) Продовжити роботу касира", app.Do("screen"));
                Assert.Contains("Господарські одиниці", app.Tap("Готово"));
                // The units page has no Готово, which shows that the choice page was left.
                Assert.DoesNotContain("Готово", app.Do("screen"));
                app.Tap("back.png");

                // A user who is no cashier at all goes straight to view-only mode.
                Registry(Regex.Replace(registry, ".*\"3456789012\".*\n", ""));
                Assert.Contains("Користувач не зареєстрований як касир", app.SignIn());
                app.Do("ok");
                Assert.Contains("Журнал", app.Pick("4000000001"));
            }
            finally
            {
                // Only the replacement is stopped here; the first Registry call already stopped
                // the session's own server.
                server?.Stop();
            }
        }

        [Fact]
        public void NewerVersionShowsTheUpdatePageOnceBeforeSignIn()
        {
            // The field is static and so carries over between tests in one process; it is set to
            // DateTime.MinValue before the session starts.
            typeof(UpdateNotoficationManager).GetField("_lastCheckDate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            using var app = new AppSession(version: "9.9.9.9");
            // The check answers in the background; the password is typed once it has.
            System.Threading.SpinWait.SpinUntil(() => ((JalvoRio.Forms.MainMenuForm)Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack[0]).NewVersion != null, 10000);
            // SpinUntil gives up silently after 10 000 ms, and a missing notice then fails this
            // assertion.
            Assert.Contains("Доступна нова версія: 9.9.9.9", app.SignIn());
            // Готово on the notice leads on to the password page, whose entry shows masked text.
            Assert.Contains("******", app.Tap("Готово"));
            Assert.Contains("Ялинка", app.Tap("Увійти"));
        }

        [Fact]
        public void SeveralOrExpiredKeysAreChosenFromTheListAndAnEndingOneWarns()
        {
            using (var app = new AppSession())
            {
                // A second key file makes sign-in list the keys to choose from, and the info image
                // opens a key's status.
                app.MakeKey("second.pfx", "2345678901");
                Assert.Contains("Касир 2345678901", app.SignIn());
                Assert.Contains("Активний", app.Tap("> image info.png"));
                app.Tap("back.png");
                app.Pick("Касир 2345678901");
                Assert.Contains("Ялинка", app.Tap("Готово"));
                // Back from the units returns to the key choice, and back once more returns to
                // sign-in.
                Assert.Contains("Оберіть підпис", app.Tap("back.png"));
                Assert.Contains("Увійти", app.Tap("back.png"));
            }
            using (var app = new AppSession(withKey: false))
            {
                // With days: 3 and fromDays: -10 the sign-in reports the certificate as expired,
                // and Готово refuses it.
                app.MakeKey("old.pfx", "3456789012", days: 3, fromDays: -10);
                Assert.Contains("Термін дії сертифіката закінчився", app.SignIn());
                Assert.Contains("Протермінований", app.Tap("> image info.png"));
                app.Tap("back.png");
                Assert.Contains("Сертифікат не може бути використаний для входу", app.Tap("Готово"));
                app.Do("ok");
                app.Tap("back.png");
                // Removing the expired file leaves only soon.pfx. Its sign-in warns of the coming
                // end, but ok still reaches the units.
                File.Delete(Path.Combine(app.Documents, "old.pfx"));
                app.MakeKey("soon.pfx", "3456789012", days: 5);
                Assert.Contains("Завершення терміну дії сертифіката", app.SignIn());
                Assert.Contains("Ялинка", app.Do("ok"));
                Assert.Contains("Увійти", app.Tap("back.png"));
            }
        }

        /// <summary>An EAN-13 picture as an 8-bit grey PNG, drawn by ZXing.Net.</summary>
        static void Ean13Png(string path, string code)
        {
            // ZXing's pixel writer gives four bytes per pixel. The bars are pure black or white,
            // so the first byte of each pixel is already the grey value.
            var pic = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.EAN_13, Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 100, Margin = 10 } }.Write(code);
            var data = new MemoryStream();
            // leaveOpen keeps data readable after disposing the zlib stream, which writes the
            // compressed trailer.
            using (var z = new ZLibStream(data, CompressionLevel.Fastest, true))
                for (int y = 0; y < pic.Height; y++)
                {
                    // Each PNG row starts with its filter type; 0 means the bytes follow
                    // unchanged.
                    z.WriteByte(0);
                    for (int x = 0; x < pic.Width; x++)
                        z.WriteByte(pic.Pixels[(y * pic.Width + x) * 4]);
                }
            using var f = File.Create(path);
            // The fixed eight-byte signature that every PNG file begins with.
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // Width and height come big-endian, then bit depth 8 and colour type 0 (grey).
            // Compression, filter and interlace methods are 0, the only kind PngPicture reads.
            Chunk(f, "IHDR", [.. Int(pic.Width), .. Int(pic.Height), 8, 0, 0, 0, 0]);
            Chunk(f, "IDAT", data.ToArray());
            Chunk(f, "IEND", []);
        }

        static void Chunk(Stream f, string type, byte[] data)
        {
            byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
            // PNG's CRC-32 starts from all ones, covers the type and data bytes but not the
            // length, and is complemented at the end.
            uint crc = ~0u;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
            }
            // The length counts only the data, not the type or CRC, so IEND has length 0.
            f.Write(Int(data.Length));
            f.Write(body);
            f.Write(Int((int)~crc));
        }

        /// <summary>
        /// PNG stores integers big-endian: 300 gives 0, 0, 1, 44.
        /// </summary>
        static byte[] Int(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    }
}
