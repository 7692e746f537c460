/*
 * Limits an entry's text while attached by listening to its TextChanged event. Whenever the new
 * text is longer than MaxLength it is cut back to that length. Setting Text raises the event
 * again, this time with text that fits, so the loop stops after one step.
 */
using Xamarin.Forms;

namespace JalvoRio.Helpers
{
    /// <summary>
    /// Keeps an entry's text at most MaxLength characters long; longer text is cut.
    /// </summary>
    public class EntryLengthBehavior : Behavior<Entry>
    {
        public int MaxLength { get; set; }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEntryTextChanged;
        }

        /// <summary>
        /// The handler is removed before the base detach so it never fires for an entry that is no
        /// longer attached.
        /// </summary>
        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(bindable);
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            var entry = (Entry)sender;
            // For example, MaxLength 4 turns "12345" into "1234". MaxLength keeps its default of 0
            // unless it is set, and then any text at all is cleared.
            if (e.NewTextValue != null && e.NewTextValue.Length > MaxLength)
                entry.Text = e.NewTextValue.Substring(0, MaxLength);
        }
    }
}
