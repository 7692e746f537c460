// Job 14: offline mode and the return online, through the pages on the text platform; the fiscal
// server stand-in is stopped and started again on the same port and state folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using FiscalServer;
using JalvoRio.Forms;
using Logic.POSTerminal;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace App.Tests
{
    public class OfflineTests : IDisposable
    {
        private const string Offline = "Розпочато роботу в режимі офлайн";
        private const string Returned = "Повернення в режим онлайн виконано";

        /// <summary>Signs in, opens a shift on register 1 and puts a ware into the catalogue.</summary>
        private static void OpenShift(AppSession app)
        {
            app.EnterRegister();
            app.Tap("Відкрити зміну");
            Assert.Contains("Зміна відкрита", app.Do("ТАК"));
            POSTerminalService.Instance().AddWares(new CHECKBODY { CODE = "1", NAME = "Хліб", BARCODE = "4820000000001", PRICE = "20.00", UNITCD = "796", UNITNM = "шт" }, null);
        }

        /// <summary>Fills a sale (or a return of the check) of one ware up to the payment page.</summary>
        private static string Goods(AppSession app, string retNum = null)
        {
            app.Pick(retNum == null ? "Новий чек" : "Повернення товару");
            app.Type("Введіть найменування", "Хліб");
            app.Pick("Хліб |");
            app.Tap("Додати");
            if (retNum != null)
                app.Type("Номер фіскального чеку", retNum);
            return app.Tap("Готово");
        }

        /// <summary>Fiscalizes the filled check and returns its fiscal number, back on the menu.</summary>
        private static string Fiscalize(AppSession app)
        {
            string screen = app.Tap("Фіскалізувати");
            if (screen.Contains("Фіскалізацію підтверджено") || screen.Contains(Offline))
                screen = app.Do("ok");
            string num = Regex.Match(screen, @"ФН чека: (\S+)").Groups[1].Value;
            app.Tap("Готово");
            return num;
        }

        private static string Deposit(AppSession app, string sum)
        {
            app.Pick("Службове внесення");
            app.Type("0.00", sum);
            return app.Tap("Готово");
        }

        private static Server Restart(AppSession app, Action<RegisterState> change = null)
        {
            string dir = Path.Combine(app.Data, "fs"), file = Path.Combine(dir, "state.json");
            if (change != null)
            {
                ServerState state = ServerState.Load(file);
                change(state.Register(4000000001));
                state.Save(file);
            }
            Server server = new Server(app.Server.Port, dir, null, "1.0.0.0");
            server.Start();
            return server;
        }

        /// <summary>What the minute's timer does: the main form's return attempt, now.</summary>
        private static string TryReturn(string expected)
        {
            MainMenuForm main = (MainMenuForm)Application.Current.MainPage.Navigation.NavigationStack[0];
            TextPlatform.Invoke(() => main.RunTimer());
            return TextPlatform.WaitFor(expected);
        }

        private static void SignOut(AppSession app)
        {
            for (int i = 0; i < 3 && !app.Do("screen").Contains("Увійти"); i++)
                app.Tap("back.png");
        }

        /// <summary>The main form's return timer would go on into the next test's app: it is stopped.</summary>
        public void Dispose()
        {
            object main = Application.Current.MainPage.Navigation.NavigationStack[0];
            (typeof(MainMenuForm).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main) as System.Threading.Timer)?.Change(-1, -1);
        }

        [Fact]
        public void OfflineDocumentsAreSentOnReturnAndCountInTheServersTotals()
        {
            using var app = new AppSession();
            OpenShift(app);
            Goods(app);
            string online = Fiscalize(app);
            Assert.Matches(@"^\d+$", online);
            app.Server.Stop();

            Goods(app);
            Assert.Contains(Offline, app.Tap("Фіскалізувати"));
            string sale = Regex.Match(app.Do("ok"), @"ФН чека: (\S+)").Groups[1].Value;
            app.Tap("Готово");
            long session = long.Parse(sale.Split('.')[0]);
            Assert.Equal(session + ".2.", sale.Substring(0, sale.LastIndexOf('.') + 1));
            // Offline a return is taken only for a check of this register.
            Assert.Contains(POSTerminalService.OFFLINE_RETCHECK_MSG, Goods(app, "100000099"));
            app.Do("ok");
            app.Type("Номер фіскального чеку", online);
            app.Tap("Готово");
            Assert.StartsWith(session + ".3.", Fiscalize(app));
            // The X-report (from the local checks) leaves the offline mode on.
            Assert.Contains("X-ЗВІТ", app.Pick("X-звіт"));
            app.Tap("back.png");
            Assert.DoesNotContain("Відсутній зв'язок", Deposit(app, "100.00"));
            string journal = app.Pick("Журнал");
            Assert.Contains("№ " + session + ".1.", journal);
            Assert.Contains("Початок офлайн сесії", journal);
            Assert.Contains("№ " + session + ".4.", journal);
            app.Tap("back.png");
            // A refused sum, and the form left: the return online below still goes on.
            Assert.Contains("Вкажіть cуму", Deposit(app, "abc"));
            app.Do("ok");
            app.Tap("back.png");

            using Server server = Restart(app);
            Assert.Contains(Returned, TryReturn(Returned));
            app.Do("ok");
            RegisterState reg = ServerState.Load(Path.Combine(app.Data, "fs", "state.json")).Register(4000000001);
            Assert.Equal(session + 1, reg.OfflineSessionId);
            // Online again with the server's numbering, and the shift's totals hold the offline documents.
            Assert.Contains("Фіскалізацію підтверджено", Deposit(app, "50.00"));
            app.Do("ok");
            string z = app.Pick("Закрити зміну");
            Assert.Matches(@"Кількість чеків продажу\s+2\b", z);
            Assert.Matches(@"Кількість чеків повернення\s+1\b", z);
            Assert.Matches(@"Службове внесення\s+150\.00", z);
        }

        [Fact]
        public void ADataErrorOnReturnOffersToDeleteTheOfflineSession()
        {
            using var app = new AppSession();
            OpenShift(app);
            // Another phone's two deposits, which this one lacks: the offline session takes their numbers.
            foreach (string sum in new[] { "7.00", "8.00" })
            {
                Assert.Contains("Фіскалізацію підтверджено", Deposit(app, sum));
                app.Do("ok");
            }
            CHECK other = null;
            for (int i = 0; i < 2; i++)
            {
                other = Store.GetLastCheck(4000000001);
                Store.DeleteCheck(other.idData);
                POSTerminalService.HistoryChecks.Remove(other);
            }
            POSTerminalService.SetNextCheckNum(other.CHECKHEAD.ORDERNUM);
            app.Server.Stop();
            Assert.Contains(Offline, Deposit(app, "10.00"));
            app.Do("ok");
            using Server server = Restart(app);
            const string ask = "Видалити дані офлайн сесії?";
            Assert.Contains("Нумерація чеків не відповідає даним фіскального сервера", TryReturn(ask));
            // Declined, the question comes back at the next document; meanwhile the other phone
            // deposits 9.00. Agreed, the session is gone and the server's documents come.
            app.Do("НІ");
            System.Net.HttpStatusCode? sent = null;
            POSTerminalService.Instance().OfflineMode = false;
            POSTerminalService.Instance().SendServiceIntroductionCheck(res => sent = res.StatusCode, null,
                ServerState.Load(Path.Combine(app.Data, "fs", "state.json")).Register(4000000001).NextLocalNum, new() { new CHECKBODY { _COST = 9 } });
            System.Threading.SpinWait.SpinUntil(() => sent != null, 10000);
            Assert.Equal(System.Net.HttpStatusCode.OK, sent);
            POSTerminalService.Instance().OfflineMode = true;
            Assert.Contains(ask, app.Pick("Службове внесення"));
            app.Do("ТАК");
            string journal = app.Pick("Журнал");
            Assert.DoesNotContain("Початок офлайн сесії", journal);
            Assert.Contains("Службове внесення | 7.00", journal);
            Assert.Contains("Службове внесення | 8.00", journal);
            Assert.Contains("Службове внесення | 9.00", journal);
            app.Tap("back.png");
            Assert.Contains("Фіскалізацію підтверджено", Deposit(app, "10.00"));
            app.Do("ok");
            // The numbering goes on from the server's: the next offline session is taken too.
            server.Stop();
            Assert.Contains(Offline, Deposit(app, "20.00"));
            app.Do("ok");
            using Server again = Restart(app);
            Assert.Contains(Returned, TryReturn(Returned));
            app.Do("ok");
        }

        [Fact]
        public void SigningInWithUnsentOfflineDataResumesOfflineAndReturns()
        {
            using var app = new AppSession();
            OpenShift(app);
            app.Server.Stop();
            Assert.Contains(Offline, Deposit(app, "10.00"));
            app.Do("ok");
            SignOut(app);
            // Still offline: the register's menu comes straight back and documents stay offline.
            Assert.Contains("Зміна відкрита", app.SignIn());
            Assert.DoesNotContain("Відсутній зв'язок", Deposit(app, "20.00"));
            SignOut(app);
            using Server server = Restart(app);
            app.SignIn();
            Assert.Contains(Returned, TextPlatform.WaitFor(Returned));
            app.Do("ok");
            ServerState state = ServerState.Load(Path.Combine(app.Data, "fs", "state.json"));
            Assert.Equal(new[] { 100, 102, 0, 0, 103 }, state.Documents.Select(d => d.DocType).ToArray());
        }

        [Fact]
        public void AtSignInOfflineNumberingTheServerHasPassedOffersDeletion()
        {
            using var app = new AppSession();
            OpenShift(app);
            app.Server.Stop();
            Assert.Contains(Offline, Deposit(app, "10.00"));
            app.Do("ok");
            SignOut(app);
            using Server server = Restart(app, r => r.NextLocalNum++);
            Assert.Contains("Нумерація чеків не відповідає даним фіскального сервера", app.SignIn());
            // The server lacks the numbers it passed, so the catch-up stops with a notice.
            Assert.Contains("Зміна відкрита", app.Do("ТАК"));
            app.Do("ok");
            Assert.DoesNotContain("Початок офлайн сесії", app.Pick("Журнал"));
        }
    }
}
