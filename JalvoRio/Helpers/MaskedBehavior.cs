using Xamarin.Forms;

namespace JalvoRio.Helpers
{
    /// <summary>
    /// Fits an entry's text to Mask: each 'X' takes one typed character, any other mask character
    /// is put in as it stands, and text longer than the mask is cut.
    /// </summary>
    public class MaskedBehavior : Behavior<Entry>
    {
        public string Mask { get; set; }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEntryTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(bindable);
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            var entry = (Entry)sender;
            if (string.IsNullOrEmpty(Mask) || string.IsNullOrEmpty(e.NewTextValue))
                return;
            string text = e.NewTextValue;
            string result = "";
            int t = 0;
            for (int m = 0; m < Mask.Length && t < text.Length; m++)
            {
                if (Mask[m] == 'X')
                    result += text[t++];
                else
                {
                    result += Mask[m];
                    // A typed character equal to the literal is taken as that literal.
                    if (text[t] == Mask[m])
                        t++;
                }
            }
            if (result != text)
                entry.Text = result;
        }
    }
}
