// Stands in for Xam.Plugins.Clipboard (Plugin.Clipboard), the phone's clipboard. The clipboard of
// this machine is the process: the text set is kept and handed back.
namespace Plugin.Clipboard
{
    public interface IClipboard
    {
        void SetText(string text);
        string GetText();
    }

    public static class CrossClipboard
    {
        public static IClipboard Current { get; } = new ClipboardImplementation();
    }

    public class ClipboardImplementation : IClipboard
    {
        private string _text;

        public void SetText(string text)
        {
            _text = text;
        }

        public string GetText()
        {
            return _text;
        }
    }
}
