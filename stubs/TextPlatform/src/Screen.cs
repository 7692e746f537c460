// Stands in for the phone's Xamarin.Forms platform renderer (Xamarin.Forms.Platform.Android): what
// the renderers would draw, written as text. Each visible element of the top page gives a line;
// each thing a user can act on gets a number that the commands use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Text
{
    /// <summary>One numbered thing on the screen.</summary>
    internal sealed class Target
    {
        public int Number;
        public Element Element;
        public string Line;
        public ListView List;
        public int Group = -1;
        public int Index;
        public Cell Cell;
    }

    internal sealed class ScreenBuilder
    {
        private readonly StringBuilder _text = new StringBuilder();
        private bool _numbered = true;
        private bool _actionsOnly;

        public List<Target> Targets { get; } = new List<Target>();

        public string Build(Page page, object dialog, IEnumerable<string> notes)
        {
            // While an alert is open only its buttons can be pressed, so only they are numbered.
            _numbered = dialog == null;
            if (page == null)
                _text.AppendLine("=== (no page) ===");
            else
            {
                _text.AppendLine("=== " + page.GetType().Name + (string.IsNullOrWhiteSpace(page.Title) ? "" : ": " + page.Title) + " ===");
                foreach (ToolbarItem item in page.ToolbarItems)
                    Add(item, 0, "(" + item.Text + ")");
                Visit(page, 0);
            }
            // A native alert is a separate popup over the page. Here it is a boxed block written
            // after the page text, and the page's targets are dropped, so the numbers in the box
            // count from 1.
            if (dialog != null)
            {
                Targets.Clear();
                Dialog(dialog);
            }
            foreach (string note in notes)
                _text.AppendLine("(note) " + note);
            _text.AppendLine("---");
            return _text.ToString();
        }

        /// <summary>True while a visible activity indicator of the page runs.</summary>
        public static bool IsBusy(Element element)
        {
            if (element == null || element is VisualElement ve && !ve.IsVisible)
                return false;
            if (element is ActivityIndicator indicator && indicator.IsRunning)
                return true;
            return !(element is ListView) && Children(element).Any(IsBusy);
        }

        private void Dialog(object dialog)
        {
            _text.AppendLine("+--------------------------------");
            if (dialog is AlertArguments alert)
            {
                Lines("| ", alert.Title);
                Lines("| ", alert.Message);
                var buttons = new List<string>();
                if (alert.Accept != null) buttons.Add(alert.Accept);
                if (alert.Cancel != null) buttons.Add(alert.Cancel);
                DialogButtons(dialog, buttons);
            }
            else if (dialog is ActionSheetArguments sheet)
            {
                Lines("| ", sheet.Title);
                var buttons = new List<string>();
                if (sheet.Destruction != null) buttons.Add(sheet.Destruction);
                buttons.AddRange(sheet.Buttons ?? Enumerable.Empty<string>());
                if (sheet.Cancel != null) buttons.Add(sheet.Cancel);
                DialogButtons(dialog, buttons);
            }
            _text.AppendLine("+--------------------------------");
        }

        private void DialogButtons(object dialog, List<string> buttons)
        {
            foreach (string button in buttons)
            {
                var t = new Target { Number = Targets.Count + 1, Line = button };
                Targets.Add(t);
                _text.AppendLine("| [" + t.Number + "] " + button);
            }
        }

        private void Lines(string prefix, string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
                _text.AppendLine(prefix + line);
        }

        private void Add(Element element, int depth, string line)
        {
            var t = new Target { Number = Targets.Count + 1, Element = element, Line = line };
            Targets.Add(t);
            bool actionsOnly = _actionsOnly;
            _actionsOnly = false;
            Write(depth, (_numbered ? "[" + t.Number + "] " : "") + line);
            _actionsOnly = actionsOnly;
        }

        private void Write(int depth, string line)
        {
            if (_actionsOnly)
                return;
            string indent = new string(' ', depth * 2);
            _text.AppendLine(indent + line.Replace("\r\n", "\n").Replace("\n", Environment.NewLine + indent));
        }

        private void Visit(Element element, int depth)
        {
            if (element is VisualElement ve)
            {
                if (!ve.IsVisible)
                    return;
                ve.IsPlatformEnabled = true;
            }
            string disabled = element is VisualElement v && !v.IsEnabled ? "  (disabled)" : "";
            switch (element)
            {
                case Label label:
                    string text = LabelText(label);
                    if (HasTap(label))
                        Add(label, depth, "> " + text + disabled);
                    else if (!string.IsNullOrWhiteSpace(text))
                        Write(depth, text);
                    return;
                case Button button:
                    Add(button, depth, "(" + button.Text + ")" + disabled);
                    return;
                case ImageButton imageButton:
                    Add(imageButton, depth, "(image " + SourceName(imageButton.Source) + ")" + disabled);
                    return;
                case Entry entry:
                    Add(entry, depth, "entry \"" + entry.Placeholder + "\": " + (entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text) + disabled);
                    return;
                case Editor editor:
                    Add(editor, depth, "editor \"" + editor.Placeholder + "\": " + editor.Text + disabled);
                    return;
                case CheckBox check:
                    Add(check, depth, (check.IsChecked ? "[x]" : "[ ]") + " checkbox" + disabled);
                    return;
                case RadioButton radio:
                    Add(radio, depth, (radio.IsChecked ? "(o) " : "( ) ") + (radio.Content is View content ? Inline(content) : radio.Content?.ToString()) + disabled);
                    return;
                case Switch toggle:
                    Add(toggle, depth, "switch " + (toggle.IsToggled ? "on" : "off") + disabled);
                    return;
                case Picker picker:
                    var items = picker.Items.Select((item, i) => (i + 1) + " " + item);
                    Add(picker, depth, "picker \"" + picker.Title + "\": " + picker.SelectedItem + " {" + string.Join(" | ", items) + "}" + disabled);
                    return;
                case DatePicker date:
                    Add(date, depth, "date " + date.Date.ToString(string.IsNullOrEmpty(date.Format) ? "d" : date.Format) + disabled);
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                        Write(depth, "(... working ...)");
                    return;
                // A real WebView loads and draws the page. This fetches nothing: an HTML source is
                // printed as the text TextPlatform.HtmlToText gives, and a URL source as the bare
                // address.
                case WebView web:
                    Write(depth, "--- web page ---");
                    if (web.Source is HtmlWebViewSource html)
                        Write(depth, TextPlatform.HtmlToText(html.Html));
                    else if (web.Source is UrlWebViewSource url)
                        Write(depth, url.Url);
                    Write(depth, "--- end of web page ---");
                    return;
                case ListView list:
                    List(list, depth);
                    return;
            }
            // The real scanner view reads frames from the device camera. Here any element with a
            // public ScanPicture method becomes one numbered target, and the scan command hands it
            // a picture file.
            if (element.GetType().GetMethod("ScanPicture") != null)
            {
                Add(element, depth, "camera: scan <picture.png>");
                return;
            }
            if (element is View view && HasTap(view))
            {
                if (!HasActionable(view))
                {
                    Add(view, depth, "> " + Inline(view) + disabled);
                    return;
                }
                Add(view, depth, "> (tap area)" + disabled);
                depth++;
            }
            foreach (Element child in Children(element))
                Visit(child, depth);
        }

        private void List(ListView list, int depth)
        {
            if (list.HeaderElement != null)
                Visit(list.HeaderElement, depth);
            // The phone's list draws only the rows that fit and scrolls. Here every row is written
            // and numbered, so rows far down the list still get a target.
            ITemplatedItemsList<Cell> items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < items.Count; g++)
                {
                    ITemplatedItemsList<Cell> group = items.GetGroup(g);
                    Write(depth, "-- " + CellText(group.HeaderContent) + " --");
                    for (int i = 0; i < group.Count; i++)
                        Row(list, g, i, group[i], depth + 1);
                }
            }
            else
                for (int i = 0; i < items.Count; i++)
                    Row(list, -1, i, items[i], depth + 1);
            if (list.FooterElement != null)
                Visit(list.FooterElement, depth);
        }

        private void Row(ListView list, int group, int index, Cell cell, int depth)
        {
            var t = new Target { Number = Targets.Count + 1, Element = list, List = list, Group = group, Index = index, Cell = cell, Line = CellText(cell) };
            Targets.Add(t);
            Write(depth, (_numbered ? "[" + t.Number + "] " : "") + t.Line + (cell.IsEnabled ? "" : "  (disabled)"));
            // The row's own buttons and fields are listed under it, its texts are already in its line.
            if (cell is ViewCell viewCell && viewCell.View != null && HasActionable(viewCell.View))
            {
                _actionsOnly = true;
                foreach (Element child in Children(viewCell.View))
                    Visit(child, depth + 1);
                _actionsOnly = false;
            }
        }

        private static string CellText(Cell cell)
        {
            switch (cell)
            {
                case null: return "";
                case TextCell text: return text.Text + (string.IsNullOrWhiteSpace(text.Detail) ? "" : " - " + text.Detail);
                case SwitchCell toggle: return toggle.Text + ": " + (toggle.On ? "on" : "off");
                case EntryCell entry: return entry.Label + ": " + entry.Text;
                case ViewCell view: return view.View == null ? "" : Inline(view.View);
                default: return cell.ToString();
            }
        }

        /// <summary>The texts shown inside an element, on one line.</summary>
        private static string Inline(Element element)
        {
            var parts = new List<string>();
            Collect(element, parts);
            return string.Join(" | ", parts);
        }

        private static void Collect(Element element, List<string> parts)
        {
            if (element is VisualElement ve && !ve.IsVisible)
                return;
            string text = element switch
            {
                Label label => LabelText(label),
                Button button => "(" + button.Text + ")",
                Entry entry => entry.Text,
                CheckBox check => check.IsChecked ? "[x]" : "[ ]",
                Image image => HasTap(image) || image.Parent is View parent && HasTap(parent) ? "image " + SourceName(image.Source) : "",
                _ => null
            };
            if (text != null)
            {
                if (!string.IsNullOrWhiteSpace(text))
                    parts.Add(text.Replace("\r\n", " ").Replace("\n", " "));
                return;
            }
            foreach (Element child in Children(element))
                Collect(child, parts);
        }

        private static bool HasActionable(Element element)
        {
            return Children(element).Any(child => (!(child is VisualElement ve) || ve.IsVisible) &&
                (child is Button || child is ImageButton || child is Entry || child is Editor || child is CheckBox || child is RadioButton
                 || child is Switch || child is Picker || child is DatePicker || child is ListView || child is View v && HasTap(v)
                 || child.GetType().GetMethod("ScanPicture") != null || HasActionable(child)));
        }

        internal static bool HasTap(View view) => view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        private static string LabelText(Label label)
        {
            if (label.FormattedText != null)
                return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
            return label.Text;
        }

        /// <summary>The children in the order a user reads them (a grid's by row, then column).</summary>
        internal static IEnumerable<Element> Children(Element element)
        {
            IEnumerable<Element> children = element.LogicalChildren;
            if (element is Grid)
                children = children.OrderBy(c => Grid.GetRow((BindableObject)c)).ThenBy(c => Grid.GetColumn((BindableObject)c));
            return children.ToList();
        }

        /// <summary>A picture's name: the file, or the resource name of an embedded-resource source.</summary>
        private static string SourceName(ImageSource source)
        {
            switch (source)
            {
                case null: return "";
                case FileImageSource file: return file.File;
                case UriImageSource uri: return uri.Uri?.ToString();
                case StreamImageSource stream:
                    return ClosureString(stream.Stream, 3) is string name ? ShortName(name) : "picture";
                default: return "picture";
            }
        }

        /// <summary>ImageSource.FromResource keeps the resource name in the closure of its stream
        /// delegate (itself wrapping another delegate).</summary>
        private static string ClosureString(Delegate d, int depth)
        {
            if (d?.Target == null || depth == 0)
                return null;
            foreach (FieldInfo field in d.Target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object value = field.GetValue(d.Target);
                if (value is string s)
                    return s;
                if (value is Delegate inner && ClosureString(inner, depth - 1) is string found)
                    return found;
            }
            return null;
        }

        private static string ShortName(string resource)
        {
            string[] parts = resource.Split('.');
            return parts.Length >= 2 ? parts[parts.Length - 2] + "." + parts[parts.Length - 1] : resource;
        }
    }
}
