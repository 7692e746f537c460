/*
 * Builds a page where a sum is typed and sent to the POS terminal service as a return check. The
 * header button shows only while the entry holds non-blank text. Pressing it locks the form, shows
 * a mask, parses the sum and passes two callbacks to _EnvrService.SendExpenseCheck. On an OK
 * response, the next check number moves past the ticket's order number, the ticket's tax number
 * and XML are copied into the sent check, the check is saved and the page closes. An error unlocks
 * the form, and an offline answer unlocks it and hands the choice to the main menu form.
 */
using System;
using System.Globalization;
using System.Net;
using JalvoRio.Views;
using Xamarin.Forms;
using Logic;
using Logic.POSTerminal;
using Core.Events;

namespace JalvoRio.Forms.POSTerminal
{
	public class ExpenseCheck : BaseContentPage
	{
		private Entry sumField;
		/// <summary>
		/// Main menu form that shows the offline confirmation prompt.
		/// </summary>
		private MainMenuForm _mainForm;

        public ExpenseCheck(MainMenuForm mainForm)
        {
			_mainForm = mainForm;
			SetView();
        }

		public void SetView()
		{
			SetHeaderBackButtonVisible(true);

            StackLayout InnerStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = 15,
                Children =
                {
                    new Label()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgb(0,0,0),
                        FontSize = 18,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        Text = "Сума",
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    },
                    (sumField = new Entry()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgb(0, 122, 255),
                        HeightRequest = 40,
                        HorizontalTextAlignment = TextAlignment.End,
                        Placeholder = "0.00",
                        WidthRequest = 100,
                        Keyboard = Keyboard.Numeric
                    })
                }
            };

            // Subscribed here and removed in Dispose, which runs when the page goes back.
            sumField.TextChanged += sumFieldTextChanged;
            PageTitle = "Повернення товару";
			PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    InnerStack
                }
            };

			IsDisabledForm = false;
			// The header button starts hidden; sumFieldTextChanged shows it once text is typed.
			SetHeaderButtonVisible(false);
		}

		protected override void HeaderButtonClick()
		{
            // Blocks a second submission while a request is pending. The flag is cleared on an
            // error, on an offline answer or when the page reappears, but not on success, since
            // the page then closes.
            if (IsDisabledForm) return;
            IsDisabledForm = true;

            base.HeaderButtonClick();
			ShowMask();

			LoadDataDelegate onResponse = delegate (POSTerminalResponseObjects resFiscalCheck)
			{
				if (resFiscalCheck.StatusCode == HttpStatusCode.OK)
				{
					TICKET ticket = resFiscalCheck.Response as TICKET;
					// The terminal's order number sets the next check number; for example,
					// ORDERNUM 41 makes the next check 42.
					POSTerminalService.SetNextCheckNum(Convert.ToInt64(ticket.ORDERNUM)+1);

                    CHECK check = resFiscalCheck.RequestDocument as CHECK;
					// When the request document is not a CHECK, nothing is saved, but the page
					// still closes.
					if (check != null)
					{
						check.CHECKHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
						check.XML = ticket.XML;

						_EnvrService.SaveCheck(check, delegate (Boolean e, Object k)
						{
							// UI calls are posted to the main thread, as Xamarin.Forms requires,
							// because the thread the callback runs on is not known here.
							Device.BeginInvokeOnMainThread(() =>
							{
								HideMask();
								OnBackButtonPressed();
							});
						});
					}
					else
					{
						Device.BeginInvokeOnMainThread(() =>
						{
                            HideMask();
                            OnBackButtonPressed();
						});
					}
				}
				else
				{
					Device.BeginInvokeOnMainThread(() =>
                    {
                        HideMask();

                        IsDisabledForm = false;
                        ShowMessage("Помилка!", resFiscalCheck.Message);
					});
				}
			};

			OfflineRequestDelegate onOffline = delegate (POSTerminalResponseObjects res, OfflineAnswerDelegate answerDelegate)
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					HideMask();

					IsDisabledForm = false;
					// The mask is hidden first so it does not cover the prompt; the main form
					// reports the user's answer through answerDelegate.
					_mainForm.OfflineConfirmation(res.Message, answerDelegate);
				});
			};
            
            // The typed sum is the return's total, read as the other sum forms read it.
            if (!decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal sum))
                decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("en-US"), out sum);
            // If both parses fail, TryParse leaves sum at 0; for example, "12,50" reads as 12.50
            // under uk-UA. The request carries the check number currently stored as next.
            _EnvrService.SendExpenseCheck(onResponse, onOffline, POSTerminalService.GetNextCheckNum(), sum: sum);
		}

		protected override void OnAppearing()
		{
			// Unlocks the form each time the page is shown again.
			IsDisabledForm = false;
			base.OnAppearing();
		}

        protected override bool OnBackButtonPressed()
		{
			Dispose();
			return base.OnBackButtonPressed();
		}

        public void sumFieldTextChanged(System.Object sender, TextChangedEventArgs e)
        {
            // Whitespace-only text counts as empty, so the button stays hidden.
            SetHeaderButtonVisible(!string.IsNullOrWhiteSpace(sumField.Text));
        }

		public void Dispose()
		{
			sumField.TextChanged -= sumFieldTextChanged;
		}
	}
}
