/*
 * Takes a sum from the user, sends it as a service introduction check through _EnvrService, and
 * stores the fiscal response on the outgoing check. Typing in the field toggles the header button.
 * Pressing that button claims POSTerminalService's return-to-online stop flag, validates the sum,
 * locks the page under a mask, and sends the check with the stored next check number. The response
 * callback runs on the main thread: it advances the check counter, copies fiscal data from the
 * returned TICKET into the request CHECK, saves the check and navigates back. A second callback
 * hands the offline confirmation to the main menu form.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Xamarin.Forms;

using JalvoRio.Views;

using Core;
using Core.Events;

using Logic.POSTerminal;
using System.Globalization;


namespace JalvoRio.Forms.POSTerminal
{
    public class ServiceIntroductionForm : BaseContentPage
    {
        /// <summary>
        /// Sum input; it is read when the header button is pressed and its handler is detached in
        /// Dispose.
        /// </summary>
        Entry sumField;

        /// <summary>
        /// Main menu page, used for the empty-sum warning and for the offline confirmation dialog.
        /// </summary>
        MainMenuForm _mainForm;
        public ServiceIntroductionForm(MainMenuForm mainForm)
        {
            _mainForm = mainForm;
            SetView();
        }

        public void SetView()
        {
            SetHeaderBackButtonVisible(true);

            var lblSum = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Сума",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            sumField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 100,
                Keyboard = Keyboard.Create(KeyboardFlags.None)
            };
            // The entry accepts any text; the value is only validated when the header button is
            // pressed.
            sumField.TextChanged += sumFieldTextChanged;

            StackLayout OrderSumStackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(15),
                Children = { lblSum, sumField }
            };

            PageTitle = "Службове внесення";

            PageContent = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Children = { OrderSumStackLayout } };
            IsDisabledForm = false;
            // The header button starts hidden and is shown by sumFieldTextChanged once the field
            // holds non-blank text.
            SetHeaderButtonVisible(false);
        }


        protected override void HeaderButtonClick()
        {
            // The page stays locked from the send until a failure or the offline callback unlocks
            // it, so repeated presses are ignored in the meantime.
            if (IsDisabledForm) return;

            // The stop flag is set before checking whether a return to online is already running;
            // if one is running, the flag is released and nothing is sent.
            POSTerminalService.StopReturnToOnline = true;
            if (POSTerminalService.RunningReturnToOnline)
            {
                POSTerminalService.StopReturnToOnline = false;
                return;
            }

            decimal amount;
            // Parsing tries uk-UA first and falls back to en-US. If both attempts fail, TryParse
            // leaves amount at 0, so text such as "abc" ends in the warning below.
            if(!decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out amount)) decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("en-US"), out amount);

            // Zero and negative sums are rejected, and the stop flag is released before returning.
            if (amount <= 0)
            {
                POSTerminalService.StopReturnToOnline = false;
                _mainForm.ShowMessage("Увага!", "Вкажіть cуму");
                return;
            }

            // The page is locked and masked before sending; the response and offline callbacks
            // undo both.
            IsDisabledForm = true;
            base.HeaderButtonClick();
            this.ShowMask();

            // The sum is sent as a single CHECKBODY whose COST uses invariant formatting: "12,50"
            // parsed under uk-UA becomes "12.50". The check number passed is the one currently
            // stored.
            _EnvrService.SendServiceIntroductionCheck(
                resFiscalCheck =>
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (resFiscalCheck.StatusCode == HttpStatusCode.OK)
                        {
                            this.HideMask();
                            // The OK response is read as a TICKET, and its ORDERNUM drives the
                            // local counter; for example, "41" sets the next check number to 42.
                            var result = resFiscalCheck.Response as TICKET;
                            POSTerminalService.SetNextCheckNum(Convert.ToInt64(result.ORDERNUM) + 1);
                            if (!_EnvrService.OfflineMode)
                            {
                                // When online, the confirmation message comes first, and the check
                                // is updated and saved only from its callback, so navigation waits
                                // for the user.
                                this.ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (e, k) =>
                                {
                                    if (resFiscalCheck.RequestDocument is CHECK check)
                                    {
                                        // The tax number, order number and XML from the ticket are
                                        // written onto the check that was sent, and then it is
                                        // saved.
                                        check.CHECKHEAD.ORDERTAXNUM = result.ORDERTAXNUM;
                                        check.CHECKHEAD.ORDERNUM = long.Parse(result.ORDERNUM);
                                        check.XML = result.XML;

                                        _EnvrService.SaveCheck(check, (s, x) =>
                                        {
                                            this.HideMask();
                                            // Back navigation and release of the stop flag happen
                                            // only after SaveCheck reports back.
                                            OnBackButtonPressed();
                                            POSTerminalService.StopReturnToOnline = false;
                                        });
                                    }
                                    else
                                    {
                                        this.HideMask();
                                        OnBackButtonPressed();
                                        POSTerminalService.StopReturnToOnline = false;
                                    }
                                });
                                return;
                            }
                            else
                            {
                                // In offline mode the tax number and XML are copied, but the order
                                // number stays as it was sent.
                                if (resFiscalCheck.RequestDocument is CHECK check)
                                {
                                    check.CHECKHEAD.ORDERTAXNUM = result.ORDERTAXNUM;
                                    check.XML = result.XML;

                                    _EnvrService.SaveCheck(check, (e, k) =>
                                    {
                                        this.HideMask();
                                        OnBackButtonPressed();
                                        POSTerminalService.StopReturnToOnline = false;
                                    });
                                    return;
                                }
                                else
                                {
                                    this.HideMask();
                                    OnBackButtonPressed();
                                    POSTerminalService.StopReturnToOnline = false;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            this.HideMask();
                            // On a non-OK status the form is unlocked and return-to-online
                            // released, so the sum can be sent again.
                            IsDisabledForm = false;
                            POSTerminalService.StopReturnToOnline = false;
                            ShowMessage("Помилка!", resFiscalCheck.Message);
                        }
                    }), (res, answerDelegate)  =>
                    {
                        // Offline callback: it removes the mask, unlocks the page, and passes the
                        // message and answerDelegate to the main form's OfflineConfirmation.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.HideMask();
                            IsDisabledForm = false;
                            _mainForm.OfflineConfirmation(res.Message, answerDelegate);
                        });
                    }, POSTerminalService.GetNextCheckNum(), 
                    new List<CHECKBODY> { new CHECKBODY { COST = amount.ToString(CultureInfo.InvariantCulture) } });
        }

        protected override void OnAppearing()
        {
            // The page is unlocked each time it appears.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // Dispose detaches the text handler before the base back handling runs.
            Dispose();
            return base.OnBackButtonPressed();
        }

        public void sumFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // The header button is visible only while the field holds non-whitespace text.
            SetHeaderButtonVisible(!string.IsNullOrWhiteSpace(sumField.Text));
        }

        public void Dispose()
        {
            // This undoes the single subscription made in SetView, which runs only from the
            // constructor.
            sumField.TextChanged -= sumFieldTextChanged;
        }
    }
}
