using System;
using System.Globalization;
using Xamarin.Forms;

namespace JalvoRio.Components
{
	/// <summary>
	/// Quantity counter: a minus button, an entry with the number and a plus button. The buttons
	/// keep the value between MinValue and MaxValue; a typed number is kept only under MaxValue, so
	/// a typed 0 reaches the caller's own check. Every assignment of Value, and every change made
	/// with the buttons or the entry, raises ValueChanged with the new value.
	/// </summary>
	public class UpDown : ContentView
	{
		public decimal MinValue { get; set; } = 0;
		public decimal MaxValue { get; set; } = decimal.MaxValue;
		public event EventHandler<decimal> ValueChanged;
		public Entry entryValue;

		private readonly Button _downButton;
		private readonly Button _upButton;
		private decimal _value;
		private bool _settingText;

		public UpDown()
		{
			_downButton = new Button
			{
				Text = "-",
				FontSize = 18,
				WidthRequest = 40,
				HeightRequest = 40,
				VerticalOptions = LayoutOptions.Center
			};
			_downButton.Clicked += (s, e) => Value = _value - 1;

			entryValue = new Entry
			{
				HorizontalTextAlignment = TextAlignment.Center,
				VerticalOptions = LayoutOptions.Center,
				TextColor = Color.FromRgba(0, 122, 255, 255),
				WidthRequest = 70,
				HeightRequest = 40,
				Keyboard = Keyboard.Numeric,
				Text = "0"
			};
			entryValue.TextChanged += EntryTextChanged;

			_upButton = new Button
			{
				Text = "+",
				FontSize = 18,
				WidthRequest = 40,
				HeightRequest = 40,
				VerticalOptions = LayoutOptions.Center
			};
			_upButton.Clicked += (s, e) => Value = _value + 1;

			PropertyChanged += (s, e) =>
			{
				// The inner controls follow the counter's own IsEnabled.
				if (e.PropertyName == IsEnabledProperty.PropertyName)
				{
					_downButton.IsEnabled = IsEnabled;
					_upButton.IsEnabled = IsEnabled;
					entryValue.IsEnabled = IsEnabled;
				}
			};

			Content = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 5,
				Children = { _downButton, entryValue, _upButton }
			};
		}

		public decimal Value
		{
			get => _value;
			set
			{
				_value = Math.Min(Math.Max(value, MinValue), MaxValue);
				_settingText = true;
				entryValue.Text = _value.ToString(CultureInfo.InvariantCulture);
				_settingText = false;
				ValueChanged?.Invoke(this, _value);
			}
		}

		private void EntryTextChanged(object sender, TextChangedEventArgs e)
		{
			if (_settingText)
				return;
			// Typed text is read as a number in either decimal separator; text that is not a
			// number leaves the value as it is until the entry holds a number again.
			if (decimal.TryParse(e.NewTextValue, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal v) ||
				decimal.TryParse(e.NewTextValue, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
			{
				_value = Math.Min(v, MaxValue);
				ValueChanged?.Invoke(this, _value);
			}
		}
	}
}
