/*
 * Holds one bindable menu row, with an amount kept as a decimal in Summa, a separate string in
 * Sum, and a selection handler in Act.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace JalvoRio.Model
{
	public class MyMenuItem : INotifyPropertyChanged
	{
		public long Id { get; set; }
		public bool IsTotal { get; set; }
		public bool IsItem { get; set; }
		public DateTime Date { get; set; }
		public object Item { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public decimal Summa { get; set; }
		public string Sum { get; set; }
		public ImageSource Icon { get; set; }
		public EventHandler<SelectedItemChangedEventArgs> Act { get; set; }
		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged()
		{
			// As in the journal row, one empty-named event refreshes all bindings at once.
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(""));
		}
	}
}
