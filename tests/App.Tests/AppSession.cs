// The app as a user runs it in the job tests: the fiscal server stand-in on a free loopback port, a
// key made by the test in the documents folder, and the head's start (002) on the text platform.
using System;
using System.IO;
using System.Linq;
using FiscalServer;
using Xamarin.Forms.Platform.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    public sealed class AppSession : IDisposable
    {
        public const string Password = "secret";
        public readonly string Data = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Server Server;
        private readonly DateTime started;

        public AppSession(bool withKey = true, string version = "1.0.0.0", int keyDays = 365)
        {
            Server = new Server(0, Path.Combine(Data, "fs"), null, version);
            Server.Start();
            Directory.CreateDirectory(Documents);
            if (withKey)
                MakeKey("cashier.pfx", "3456789012", keyDays);
            // Each session starts as a new process would: no platform known to Core yet, no closed
            // registers in view.
            Core.Config.PlatformInfo = null;
            Logic.POSTerminal.POSTerminalService.ViewClosed = false;
            started = DateTime.UtcNow;
            JalvoRio.Android.MainActivity.Start(Data, "http://127.0.0.1:" + Server.Port);
            TextPlatform.WaitIdle();
        }

        public string Documents => Path.Combine(Data, "documents");

        public void MakeKey(string file, string tin, int days = 365, int fromDays = -1) =>
            KeyMaker.Make(Path.Combine(Documents, file), Password, tin, "Касир " + tin, days: days, fromDays: fromDays);

        /// <summary>Runs a text-platform command and returns the page as it then shows.</summary>
        public string Do(string command) => TextPlatform.Execute(command);

        /// <summary>Acts on the first numbered thing whose line holds the text.</summary>
        public string Tap(string text) => Do("tap " + TextPlatform.Number(text));
        public string Pick(string text) => Do("pick " + TextPlatform.Number(text));
        public string Type(string text, string value) => Do("type " + TextPlatform.Number(text) + " " + value);

        /// <summary>Signs in from the login screen and returns the outlets page.</summary>
        public string SignIn(string password = Password)
        {
            TextPlatform.WaitFor("Увійти");
            Type("Введіть пароль", password);
            return Tap("Увійти");
        }

        /// <summary>Signs in, picks register 1 of the outlet and returns its menu.</summary>
        public string EnterRegister(string register = "Каса 1")
        {
            SignIn();
            Pick("Ялинка");
            return Pick(register);
        }

        public void Dispose()
        {
            // The start's key retry (2 s on) fires within this session, not in the next one.
            TimeSpan left = started.AddSeconds(2.5) - DateTime.UtcNow;
            if (left > TimeSpan.Zero)
                System.Threading.Thread.Sleep(left);
            Server.Stop();
            Assert.Empty(TextPlatform.Errors);
        }
    }
}
