/*
 * Wraps an Entry with a search icon and a rotating spinner in an AbsoluteLayout, and reports typed
 * text with a delay. Each text change updates Text. Text reaching the minimum length shows the
 * spinner and schedules a 500 ms check that raises TextChanged only for the latest keystroke,
 * while blank text is reported at once. Focus gains and losses are forwarded through OnFocus.
 * SizeChange places the children whenever the layout resizes, and Dispose detaches the handlers
 * the constructor attached.
 */
using System;
using Core;
using Core.Events;
using Xamarin.Forms;

namespace JalvoRio.Components
{
	public class Autocomplete : ContentView
	{
		/// <summary>
		/// Minimum trimmed length before the spinner is shown and a delayed TextChanged is
		/// scheduled.
		/// </summary>
		public int CountCharsStartAutocomplite { get; set; } = 2;
		public Autocomplete()
		{
			_startDate = DateTime.Now;
			Entry = new Entry()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.Center,
				HeightRequest = 40,
				HorizontalTextAlignment = TextAlignment.Start
			};
			Entry.Unfocused += this.UnFocus;
			Entry.Focused += this.Focus;

			_spinner = new Image()
			{
				HorizontalOptions = LayoutOptions.End,
				VerticalOptions = LayoutOptions.Center,
				IsVisible = false
			};

			InfoImage = new Image()
			{
				Source = ImageSource.FromResource("JalvoRio.Images.Components.find.png")
			};
			padding = 0;

			_spinner.Source = ImageSource.FromResource("JalvoRio.Images.Components.spinner.png");
			_spinner.WidthRequest = 34;
			// Height is 40 plus twice padding; with padding 0 it equals the Entry height, which
			// SizeChange uses to center children vertically.
			grid = new AbsoluteLayout
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				HeightRequest = 40 + (padding * 2)
			};

			// Positions depend on grid.Width, which is known only after layout, so they are set on
			// SizeChanged.
			grid.SizeChanged += SizeChange;

			grid.Children.Add(Entry);
			grid.Children.Add(InfoImage);
			grid.Children.Add(_spinner);


			Entry.TextChanged += _entry_TextChanged;

			Content = grid;
		}

		public bool NotPausedSearch { get; set; }
		public Entry Entry { get; }
		public event EventHandler<Xamarin.Forms.TextChangedEventArgs> TextChanged;
		public Image InfoImage;
		private string _prompt;
		private string _text;
		private string _placeholder;

		private readonly AbsoluteLayout grid;
		private readonly Image _spinner;
		private readonly int padding;


		public string Prompt
		{
			get => _prompt;
			set
			{
				_prompt = value;
				Entry.Placeholder = _prompt;
			}
		}

		public string Text
		{
			get => _text;
			set
			{
				_text = value;
				Entry.Text = _text;
			}
		}
		public string Placeholder
		{
			get => _placeholder;
			set
			{
				_placeholder = value;
				Entry.Placeholder = _placeholder;
			}
		}
		public bool InfoImageVisible
		{
			get => InfoImage.IsVisible;
			set => InfoImage.IsVisible = value;
		}

		/// <summary>
		/// Write-only; setting it swaps the spinner and the info image.
		/// </summary>
		public bool Animate
		{
			set => _animate(value);
		}
		public void Focus()
		{
			if (Entry != null)
			{
				Entry.Focus();
			}
		}


		private DateTime _startDate;
		private int startTimer = 0;
		private int finishTimer = 0;
		private void _entry_Focused(object sender, FocusEventArgs e)
		{
		}

		private void _entry_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
		{
			// The Text setter writes the same value back into the entry as it stores the backing
			// field.
			Entry.Text = Text = e.NewTextValue;

			// Blank text is reported at once, without the 500 ms delay, and hides the spinner.
			if (string.IsNullOrWhiteSpace(Entry.Text))
			{
				Animate = false;
				// The sender passed is the text string, not the control.
				TextChanged?.Invoke(Entry.Text, e);
				return;
			}
			// Counts trimmed characters; below the minimum, nothing is reported and the spinner is
			// hidden.
			if (Text == null || Text.Trim().Length < CountCharsStartAutocomplite)
			{
				Animate = false;
				return;
			}

			Animate = true;
			_startDate = DateTime.Now;
			startTimer++;
			Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
			{
				finishTimer++;
				// Debounce: each keystroke bumps startTimer and each 500 ms tick bumps
				// finishTimer, so only the tick of the latest keystroke finds them equal. Three
				// keystrokes inside 500 ms give startTimer 3; ticks reach 1, 2, 3, and only the
				// third raises TextChanged. Text cleared or cut below the minimum since then was
				// handled above, so it is not reported again.
				if (finishTimer == startTimer && !string.IsNullOrWhiteSpace(Text) && Text.Trim().Length >= CountCharsStartAutocomplite)
				{
					TextChanged?.Invoke(Entry.Text, e);
				}
				// Returning false makes this timer fire only once.
				return false;
			});
		}

		public event EventHandler<bool> OnFocus;
		private void _animate(bool animate)
		{
			try
			{
				// A rotation timer is started only while the spinner is hidden, so a visible
				// spinner never gets a second one. Each 50 ms tick turns it 18 degrees, one full
				// turn per second. The timer stops itself on the first tick after the spinner is
				// hidden.
				if (!_spinner.IsVisible)
				{
					Device.StartTimer(TimeSpan.FromMilliseconds(50), () =>
					{
						_spinner.Rotation += 18;
						return _spinner.IsVisible;
					});
				}

				_spinner.IsVisible = animate;
				InfoImage.IsVisible = !animate;
			}
			catch (Exception e)
			{
				Logger.LogException("SetupContent", e);
				Events.RaisOnDialog(e.ToString(), DialogType.Exception);
				// After logging and raising the dialog, the exception still reaches the caller.
				throw;
			}
		}

		/// <summary>
		/// Both focus handlers pass e.IsFocused, so OnFocus listeners tell gain from loss by the
		/// bool.
		/// </summary>
		private void UnFocus(object sender, FocusEventArgs e)
		{
			if (OnFocus != null)
				OnFocus(sender, e.IsFocused);
		}

		private void Focus(object sender, FocusEventArgs e)
		{
			if (OnFocus != null)
				OnFocus(sender, e.IsFocused);
		}

		private void SizeChange(object sender, EventArgs e)
		{
			// For a grid 300 wide, the icon sits at x 274 and y (40-20)/2 = 10. The spinner sits
			// at x 266, is 34 wide, and so reaches the right edge; its y is 40/2 - 10 = 10.
			InfoImage.WidthRequest = 20;
			InfoImage.TranslationX = grid.Width - 26;
			InfoImage.TranslationY = (grid.HeightRequest - InfoImage.WidthRequest) / 2;

			_spinner.TranslationX = grid.Width - 34;
			_spinner.TranslationY = (grid.HeightRequest / 2) - 10;


			// The entry spans the full width, so both images overlap its right end.
			Entry.WidthRequest = grid.Width;
			Entry.HeightRequest = 40;
			Entry.TranslationX = padding;
			Entry.TranslationY = (grid.HeightRequest - Entry.HeightRequest) / 2;
			Entry.HorizontalTextAlignment = TextAlignment.Start;
		}

		/// <summary>
		/// Detaches the handlers attached in the constructor.
		/// </summary>
		public void Dispose()
		{
			Entry.Unfocused -= this.UnFocus;
			Entry.Focused -= this.Focus;

			grid.SizeChanged -= SizeChange;

			Entry.TextChanged -= _entry_TextChanged;
		}
	}
}
