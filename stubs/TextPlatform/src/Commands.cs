// Stands in for the phone's Xamarin.Forms platform renderer (Xamarin.Forms.Platform.Android): what a
// user's touches and keys would make the renderers do, given as typed commands:
//   tap N | type N <text> | enter N | pick N [K] | yes | no | ok | cancel | <alert button text>
//   back | scan <picture.png> | wait [seconds] | screen | quit
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Text
{
    internal static class Commands
    {
        private static VisualElement s_focused;

        public static string Run(string command)
        {
            if (command.Length == 0 || command.StartsWith("#"))
                return null;
            string[] words = command.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToLowerInvariant();
            object dialog = TextPlatform.TopDialog();
            switch (verb)
            {
                case "quit":
                case "exit":
                    TextPlatform.Quit = true;
                    return null;
                case "screen":
                    return null;
                case "wait":
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(words.Length > 1 ? double.Parse(words[1], CultureInfo.InvariantCulture) : 1));
                    return null;
                case "back":
                    return TextPlatform.Invoke(() => Back(dialog));
                case "scan":
                    return Scan(command.Substring(4).Trim().Trim('"'));
            }
            if (dialog != null)
                return TextPlatform.Invoke(() => Answer(dialog, verb == "tap" && words.Length > 1 ? words[1] : command));
            // Only commands naming an on-screen number reach here, so a bare "tap" or "enter" gets
            // the usage text.
            if (words.Length < 2 || !int.TryParse(words[1], out int number))
                return "unknown command: " + command + " (tap N, type N text, enter N, pick N [K], back, scan FILE, wait [s], quit)";
            Target target = TextPlatform.Targets.FirstOrDefault(t => t.Number == number);
            if (target == null)
                return "no [" + number + "] on the screen";
            string rest = command.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries).Skip(2).FirstOrDefault() ?? "";
            return TextPlatform.Invoke(() => Act(verb, target, rest));
        }

        private static string Act(string verb, Target target, string text)
        {
            // List rows are let through here because Pick checks the row's own cell IsEnabled
            // instead.
            if (target.Element is VisualElement ve && !ve.IsEnabled && target.List == null)
                return "[" + target.Number + "] is disabled";
            switch (verb)
            {
                case "tap":
                    return Tap(target);
                case "type":
                    return Type(target.Element, text);
                case "enter":
                    if (!(target.Element is Entry entry))
                        return "[" + target.Number + "] is no entry";
                    Focus(null);
                    entry.SendCompleted();
                    return null;
                case "pick":
                    if (target.List != null)
                        return Pick(target);
                    // A picker is set directly by its 1-based item number, whereas on the phone
                    // tapping a Picker opens a selection dialog first.
                    if (target.Element is Picker picker && int.TryParse(text, out int k) && k >= 1 && k <= picker.Items.Count)
                    {
                        picker.SelectedIndex = k - 1;
                        return null;
                    }
                    return "pick N for a list row, pick N K for item K of a picker";
            }
            return "unknown command: " + verb;
        }

        private static string Tap(Target target)
        {
            if (target.List != null)
                return Pick(target);
            switch (target.Element)
            {
                case Button button:
                    button.SendClicked();
                    return null;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return null;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return null;
                case RadioButton radio:
                    radio.IsChecked = true;
                    return null;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return null;
                case ToolbarItem item:
                    ((IMenuItemController)item).Activate();
                    return null;
                case Entry _:
                case Editor _:
                    Focus((VisualElement)target.Element);
                    return null;
                case View view when ScreenBuilder.HasTap(view):
                    foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(view);
                    return null;
            }
            return "[" + target.Number + "] cannot be tapped";
        }

        private static string Type(Element element, string text)
        {
            switch (element)
            {
                case InputView input:
                    Focus(input);
                    // The whole text is set at once, so TextChanged fires once with the full
                    // value, unlike the Android renderer, which updates Text on every keystroke.
                    input.Text = text;
                    return null;
                case DatePicker date:
                    if (!DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
                        return "a date is typed as yyyy-MM-dd or dd.MM.yyyy";
                    // The date is set directly, whereas on the phone a DatePicker opens a calendar
                    // dialog.
                    date.Date = value;
                    return null;
            }
            return "nothing to type into there";
        }

        /// <summary>Moves the input focus (Focused / Unfocused events), as touching a field does.</summary>
        private static void Focus(VisualElement element)
        {
            if (s_focused == element)
                return;
            s_focused?.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
            s_focused = element;
            element?.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            // A focused field taken off its page loses the focus there and then, as on the phone.
            Page page = FindPage(element);
            if (page != null)
            {
                page.DescendantRemoved -= FocusedRemoved;
                page.DescendantRemoved += FocusedRemoved;
            }
        }

        private static Page FindPage(Element element)
        {
            while (element != null && !(element is Page))
                element = element.Parent;
            return element as Page;
        }

        private static void FocusedRemoved(object sender, ElementEventArgs e)
        {
            if (e.Element == s_focused)
                Focus(null);
        }

        private static string Pick(Target target)
        {
            if (!target.Cell.IsEnabled)
                return "that row is disabled";
            if (target.Group >= 0)
                target.List.NotifyRowTapped(target.Group, target.Index, target.Cell);
            else
                target.List.NotifyRowTapped(target.Index, target.Cell);
            return null;
        }

        /// <summary>The hardware back button: an open alert is cancelled; otherwise the root page
        /// (the top modal page or the main page) is sent the back press, and if nobody handles it a
        /// modal page is popped.</summary>
        private static string Back(object dialog)
        {
            if (dialog != null)
                return Answer(dialog, "cancel");
            Focus(null);
            Application app = Application.Current;
            Page modal = app.NavigationProxy.ModalStack.LastOrDefault();
            Page root = modal ?? app.MainPage;
            Page before = TextPlatform.TopPage();
            if (root.SendBackButtonPressed() || TextPlatform.TopPage() != before)
                return null;
            if (modal != null)
            {
                modal.Navigation.PopModalAsync();
                return null;
            }
            // The app is never sent to the background here; the command only reports that nothing
            // handled the press.
            return "back not handled: on the phone the app would go to the background";
        }

        private static string Answer(object dialog, string answer)
        {
            string[] buttons;
            if (dialog is AlertArguments alert)
                buttons = new[] { alert.Accept, alert.Cancel };
            else
            {
                var sheet = (ActionSheetArguments)dialog;
                buttons = new[] { sheet.Destruction }.Concat(sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Cancel }).ToArray();
            }
            string[] shown = buttons.Where(b => b != null).ToArray();
            string chosen = null;
            if (int.TryParse(answer, out int n) && n >= 1 && n <= shown.Length)
                chosen = shown[n - 1];
            chosen = chosen ?? shown.FirstOrDefault(b => string.Equals(b, answer, StringComparison.OrdinalIgnoreCase));
            if (chosen == null && dialog is AlertArguments a)
            {
                string word = answer.ToLowerInvariant();
                if ((word == "yes" || word == "ok") && a.Accept != null) chosen = a.Accept;
                else if (word == "no" || word == "cancel" || word == "ok") chosen = a.Cancel;
            }
            if (chosen == null && dialog is ActionSheetArguments s && answer.ToLowerInvariant() == "cancel")
                chosen = s.Cancel ?? "";
            if (chosen == null)
                return "answer the alert: " + string.Join(", ", shown.Select(b => "\"" + b + "\"")) + " or their numbers";
            TextPlatform.CloseDialog(dialog);
            if (dialog is AlertArguments alertArgs)
                alertArgs.SetResult(alertArgs.Accept != null && chosen == alertArgs.Accept);
            else
                ((ActionSheetArguments)dialog).SetResult(chosen.Length == 0 ? null : chosen);
            return null;
        }

        /// <summary>Shows the picture to the camera view on the page: it decodes it and reports the
        /// result from this (non-UI) thread, as the camera does.</summary>
        private static string Scan(string file)
        {
            if (!System.IO.File.Exists(file))
                return "no picture " + file;
            Element camera = TextPlatform.Invoke(() => TextPlatform.Targets.Select(t => t.Element).FirstOrDefault(e => e != null && e.GetType().GetMethod("ScanPicture") != null));
            if (camera == null)
                return "no camera on the screen";
            object result;
            try
            {
                result = camera.GetType().GetMethod("ScanPicture").Invoke(camera, new object[] { file });
            }
            catch (TargetInvocationException e)
            {
                return "scan failed: " + e.InnerException.Message;
            }
            return result == null ? "no barcode recognised in " + file : "scanned " + result;
        }
    }
}
