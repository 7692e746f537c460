// Stands in for the phone's Xamarin.Forms platform renderer (Xamarin.Forms.Platform.Android and the
// activity that hosts it): sets Forms up on a text-mode platform, shows the top page of the
// navigation stack as text, takes a user's commands (tap, type, pick, answer an alert, back, scan,
// quit) and, after each, waits until the app has settled before it shows the page again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Text
{
    public static class TextPlatform
    {
        private static readonly object s_lock = new object();
        private static readonly List<object> s_dialogs = new List<object>();
        private static readonly List<string> s_notes = new List<string>();
        // MessagingCenter holds its subscribers weakly; this one lives as long as the platform.
        private static readonly object s_subscriber = new object();
        private static MainThread s_main;
        private static Page s_shown;
        private static List<Target> s_targets = new List<Target>();

        /// <summary>How long a command waits at most for the app to settle.</summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);

        /// <summary>Set by a quit command (or the app quitting); ends Run.</summary>
        public static bool Quit { get; set; }

        /// <summary>Exceptions that main-thread work did not handle (the phone would have crashed).</summary>
        public static List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>
        /// Sets Forms going on this platform: the main thread, Device.PlatformServices and Device.Info
        /// (reporting Android), the system resources in DependencyService and the alert channels.
        /// Safe to call more than once.
        /// </summary>
        public static void Init()
        {
            lock (s_lock)
            {
                if (s_main != null)
                    return;
                s_main = new MainThread();
                s_main.Unhandled = e =>
                {
                    lock (Errors) Errors.Add(e);
                    Note("unhandled exception on the main thread: " + e.GetType().Name + ": " + e.Message);
                    Console.Error.WriteLine(e);
                };
                s_main.AfterWorkItem = WatchPages;
                HttpWatch.Start();
                Invoke(() =>
                {
                    Device.PlatformServices = new TextPlatformServices(s_main);
                    Device.Info = new TextDeviceInfo();
                    Device.SetIdiom(TargetIdiom.Phone);
                    Device.SetFlags(new List<string>());
                    DependencyService.Register<ISystemResourcesProvider, TextResourcesProvider>();
                    MessagingCenter.Subscribe<Page, AlertArguments>(s_subscriber, Page.AlertSignalName, (page, args) => { lock (s_dialogs) s_dialogs.Add(args); });
                    MessagingCenter.Subscribe<Page, ActionSheetArguments>(s_subscriber, Page.ActionSheetSignalName, (page, args) => { lock (s_dialogs) s_dialogs.Add(args); });
                });
            }
        }

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public static void Invoke(Action action) => s_main.Send(_ => action(), null);

        /// <summary>Runs the function on the main thread and returns its value.</summary>
        public static T Invoke<T>(Func<T> func)
        {
            T value = default(T);
            s_main.Send(_ => value = func(), null);
            return value;
        }

        /// <summary>
        /// Creates the application on the main thread, shows its main page and starts it (OnStart),
        /// as the phone's activity does, then waits until it settles.
        /// </summary>
        public static Application Start(Func<Application> create)
        {
            Init();
            // Alerts the app before left open are never answered: their awaits no longer count.
            lock (s_dialogs) s_dialogs.Clear();
            s_main.ForgetOperations();
            lock (s_notes) s_notes.Clear();
            Quit = false;
            Application app = Invoke(() =>
            {
                s_shown = null;
                Application created = create();
                WatchPages();
                created.SendStart();
                return created;
            });
            WaitIdle();
            return app;
        }

        /// <summary>
        /// The terminal loop: prints the page, then reads commands line by line until quit or the end
        /// of the input, printing the page after each.
        /// </summary>
        public static void Run(Application app, TextReader input, TextWriter output)
        {
            if (Application.Current != app)
                Start(() => app);
            bool echo = input != Console.In || Console.IsInputRedirected;
            output.Write(Screen());
            output.Flush();
            string line;
            while (!Quit && (line = input.ReadLine()) != null)
            {
                if (echo)
                    output.WriteLine("> " + line);
                output.Write(Execute(line));
                output.Flush();
            }
        }

        /// <summary>Carries out one command, waits until the app settles and returns the page as text.</summary>
        public static string Execute(string command)
        {
            Init();
            lock (s_notes) s_notes.Clear();
            string result;
            try
            {
                result = Commands.Run((command ?? "").Trim());
            }
            catch (Exception e)
            {
                result = "command failed: " + e.Message;
            }
            if (!string.IsNullOrEmpty(result))
                Note(result);
            WaitIdle();
            return Screen();
        }

        /// <summary>The current page (and any open alert) as text, with the numbers commands use.</summary>
        public static string Screen()
        {
            Init();
            string[] notes;
            lock (s_notes)
                notes = s_notes.ToArray();
            try
            {
                return Invoke(() => Build(notes));
            }
            catch (TimeoutException)
            {
                return "(the main thread does not respond)" + Environment.NewLine + "---" + Environment.NewLine;
            }
        }

        private static string Build(string[] notes)
        {
            var screen = new ScreenBuilder();
            string text = screen.Build(TopPage(), TopDialog(), notes);
            s_targets = screen.Targets;
            return text;
        }

        /// <summary>The number shown on the screen for the first actionable thing whose line
        /// contains the text (as printed by the last Screen), or 0.</summary>
        public static int Number(string text)
        {
            Target t = s_targets.FirstOrDefault(x => x.Line.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            return t?.Number ?? 0;
        }

        /// <summary>Waits (bounded) until the screen shows the text; returns the screen.</summary>
        public static string WaitFor(string text, TimeSpan? timeout = null)
        {
            DateTime end = DateTime.UtcNow + (timeout ?? Timeout);
            while (true)
            {
                WaitIdle(TimeSpan.FromSeconds(2));
                string screen = Screen();
                if (screen.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || DateTime.UtcNow > end)
                    return screen;
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits until the main-thread queue is idle, no short timer is pending, no HTTP request is
        /// in flight, no work queued to the thread pool waits to start, and, unless an alert waits
        /// for the user, no async void handler started on the main thread still runs and no
        /// activity indicator on the page runs; at most the timeout. True when settled.
        /// </summary>
        public static bool WaitIdle(TimeSpan? timeout = null)
        {
            DateTime end = DateTime.UtcNow + (timeout ?? Timeout);
            int quiet = 0;
            while (DateTime.UtcNow < end)
            {
                bool dialog = TopDialog() != null;
                if (s_main.IsIdle(dialog) && HttpWatch.Active == 0 && ThreadPool.PendingWorkItemCount == 0 && (dialog || !PageBusy()) && s_main.IsIdle(dialog))
                {
                    if (++quiet >= 4)
                        return true;
                }
                else
                    quiet = 0;
                Thread.Sleep(50);
            }
            return false;
        }

        private static bool PageBusy()
        {
            try
            {
                return Invoke(() => ScreenBuilder.IsBusy(TopPage()));
            }
            catch (TimeoutException)
            {
                return true;
            }
        }

        /// <summary>Plain text of an HTML page: tags dropped, block ends as line breaks, entities decoded.</summary>
        public static string HtmlToText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";
            string s = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<br\s*/?>|</(p|div|tr|li|h[1-6]|table)\s*>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"</t[dh]\s*>", " ", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<[^>]*>", "");
            s = System.Net.WebUtility.HtmlDecode(s);
            var lines = s.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>Adds a line to the screen until the next command (what the phone would show
        /// outside the app, e.g. a print job or a browser opening).</summary>
        public static void Note(string text)
        {
            lock (s_notes) s_notes.Add(text);
        }

        internal static List<Target> Targets => s_targets;

        internal static object TopDialog()
        {
            lock (s_dialogs)
                return s_dialogs.LastOrDefault();
        }

        internal static void CloseDialog(object dialog)
        {
            lock (s_dialogs) s_dialogs.Remove(dialog);
        }

        /// <summary>The page the user sees: the top modal page, else the main page, down through
        /// navigation, flyout and tabbed pages.</summary>
        internal static Page TopPage()
        {
            Application app = Application.Current;
            if (app == null)
                return null;
            Page page = app.NavigationProxy?.ModalStack.LastOrDefault() ?? app.MainPage;
            while (true)
            {
                if (page is NavigationPage nav && nav.CurrentPage != null) page = nav.CurrentPage;
                else if (page is FlyoutPage flyout && flyout.Detail != null) page = flyout.Detail;
                else if (page is TabbedPage tabs && tabs.CurrentPage != null) page = tabs.CurrentPage;
                else return page;
            }
        }

        /// <summary>
        /// After each main-thread work item: when the top page has changed, the renderer's work is
        /// done here: the pages and their elements are marked platform-enabled (so their alerts are
        /// sent) and the old page gets Disappearing, the new one Appearing.
        /// </summary>
        private static void WatchPages()
        {
            Page top = TopPage();
            if (top == s_shown)
                return;
            Page old = s_shown;
            s_shown = top;
            Application app = Application.Current;
            var pages = new List<Page>();
            if (app.MainPage != null) pages.Add(app.MainPage);
            pages.AddRange(app.NavigationProxy.ModalStack);
            foreach (Page root in pages.ToList())
                if (root is NavigationPage nav)
                    pages.AddRange(nav.Navigation.NavigationStack);
            foreach (Page page in pages)
            {
                page.IsPlatformEnabled = true;
                foreach (Element e in page.Descendants())
                    if (e is VisualElement ve)
                        ve.IsPlatformEnabled = true;
            }
            old?.SendDisappearing();
            if (top != null)
            {
                if (old == null && app.MainPage != null)
                    app.MainPage.SendAppearing();
                top.SendAppearing();
            }
        }
    }
}
