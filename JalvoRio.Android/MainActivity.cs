// The Android head's start on this machine, standing in for MainActivity (the phone's
// FormsAppCompatActivity): sets the text platform going, registers the head's services, creates
// the shared App and starts it as the phone would, then runs the terminal loop.
//   JalvoRio.Android [--data <folder>] [--server http://127.0.0.1:PORT]
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Plugin.Messaging;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace JalvoRio.Android
{
    public static class MainActivity
    {
        public static void Main(string[] args)
        {
            string data = "data", server = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") data = args[++i];
                else if (args[i] == "--server") server = args[++i];
            }
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;
            Application app = Start(data, server);
            TextPlatform.Run(app, Console.In, Console.Out);
        }

        /// <summary>
        /// Everything the phone does before the user sees the app: the text platform, the head's
        /// services in DependencyService, the server addresses in settings.json (when a server is
        /// given), then the App, created and started (OnStart). Returns the running App.
        /// </summary>
        public static Application Start(string dataFolder, string serverUrl)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var platformInfo = new PlatformInfo(dataFolder);
            if (!string.IsNullOrEmpty(serverUrl))
                WriteServerSettings(platformInfo.AppFolder, serverUrl.TrimEnd('/'));
            CrossMessaging.OutboxFolder = Path.Combine(platformInfo.AppFolder, "outbox");
            TextPlatform.Init();
            DependencyService.RegisterSingleton<global::Core.IPlatformInfo>(platformInfo);
            DependencyService.RegisterSingleton(new global::Core.DataIO.SQLiteConnection());
            return TextPlatform.Start(() => new App());
        }

        private static void WriteServerSettings(string appFolder, string serverUrl)
        {
            string path = Path.Combine(appFolder, global::Core.Config.SettingsFile);
            JsonObject settings = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
            settings["FiscalServerUrl"] = serverUrl + "/fs";
            settings["VersionUrl"] = serverUrl + "/version.txt";
            File.WriteAllText(path, settings.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
