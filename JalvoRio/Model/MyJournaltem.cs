/*
 * Holds the data for one bindable journal row: date parts, texts, icon, color and kind flags.
 * Setters raise nothing, so callers invoke OnPropertyChanged after edits to refresh bindings.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace JalvoRio.Model
{
	public class MyJournaltem : INotifyPropertyChanged
	{
		public long Id { get; set; }
		public DateTime Date { get; set; }
		public object Item { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public string Summa { get; set; }
		public ImageSource Icon { get; set; }
		public bool IsDetail { get; set; }
		public string DayMonth { get; set; }
		public string DayWeek { get; set; }
		public string DayTime { get; set; }
		public Color DayOfWeekColor { get; set; }
		public EventHandler<SelectedItemChangedEventArgs> Act { get; set; }

		public bool IsItem { get; set; }
		public bool IsTitle { get; set; }
		public bool IsTotal { get; set; }
		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged()
		{
			// Passing an empty property name signals that every property may have changed.
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(""));
		}
	}
}
