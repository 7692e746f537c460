// This machine's implementation of what the Android head hands the shared code (Core.IPlatformInfo):
// its folders, files, version and main thread, standing in for the phone's storage and print
// service. All folders lie under the one data folder given at start: the app folder (settings,
// local store, outbox) and the documents folder (the phone's sdcard folder: key files and exports).
// Printing writes what would be printed to a text file in the documents folder.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace JalvoRio.Android
{
    public class PlatformInfo : global::Core.IPlatformInfo
    {
        public PlatformInfo(string dataFolder)
        {
            AppFolder = Path.Combine(Path.GetFullPath(dataFolder), "app");
            SdcardCertFolder = Path.Combine(Path.GetFullPath(dataFolder), "documents");
            Directory.CreateDirectory(AppFolder);
            Directory.CreateDirectory(SdcardCertFolder);
        }

        public string AppFolder { get; }

        public string SdcardCertFolder { get; }

        public bool AndroidQorLater => false;

        public string PathCombine(string path1, string path2) => Path.Combine(path1, path2);

        public bool FileExists(string path) => File.Exists(path);

        public void FileDelete(string path) => File.Delete(path);

        public bool ExternalFileExists(string fileName) => File.Exists(Path.Combine(SdcardCertFolder, fileName));

        public string CheckPermission() => string.Empty;

        public string GetVersion() => typeof(PlatformInfo).Assembly.GetName().Version.ToString();

        public void InvokeOnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);

        /// <summary>No app on this machine handles messenger links.</summary>
        public bool IsOpenUri(string uri) => false;

        public void Print(object view, string jobName)
        {
            string text = view is WebView web && web.Source is HtmlWebViewSource html ? TextPlatform.HtmlToText(html.Html) : view?.ToString();
            string name = new string((jobName ?? "print").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            string path = Path.Combine(SdcardCertFolder, name + ".txt");
            File.WriteAllText(path, text);
            TextPlatform.Note("printed to " + path);
        }
    }
}
