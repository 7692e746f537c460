/*
 * Shows a page with one amount field, prefilled from Store.GetCashSum(), and sends that amount as
 * a service issuance check through _EnvrService. The header button is visible only while the field
 * holds non-blank text. Pressing it parses the amount, locks the form, shows a mask and sends one
 * CHECKBODY line with the next check number. On an OK result, the ticket's order numbers and XML
 * are copied onto the request CHECK. That CHECK is saved before the page goes back.
 * POSTerminalService.StopReturnToOnline is raised before sending and lowered again by the result
 * callback.
 */
using System;
using JalvoRio.Views;
using Core.Events;
using Xamarin.Forms;
using Language.POSTerminal;
using Logic.POSTerminal;
using System.Globalization;
using System.Collections.Generic;

namespace JalvoRio.Forms.POSTerminal
{
    public class ServiceIssueForm : BaseContentPage
    {
        /// <summary>
        /// Holds the amount text read by HeaderButtonClick; its TextChanged handler is detached in
        /// Dispose.
        /// </summary>
        Entry sumField;
        /// <summary>
        /// Used to show the empty-amount warning and the offline confirmation dialog.
        /// </summary>
        MainMenuForm _mainForm;
        
        public ServiceIssueForm(MainMenuForm mainForm)
        {
            _mainForm = mainForm;
            
            SetView();
        }

        public void SetView()
        {
            SetHeaderBackButtonVisible(true);
            
            PageTitle = "Службова видача";
            
            var sumLabel =  new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Сума",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            
            sumField = new Entry
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Color.FromRgb(0, 122, 255),
                    HeightRequest = 40,
                    HorizontalTextAlignment = TextAlignment.End,
                    Placeholder = "0.00",
                    WidthRequest = 100,
                    Keyboard = Keyboard.Create(KeyboardFlags.None)
            };
            // Attached before Text is assigned below, so the prefill already fires the handler and
            // updates the header button.
            sumField.TextChanged += sumFieldTextChanged;
            
            var sumLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(15),
                Children = {
                    sumLabel,
                    sumField
                }
            };

            // Written with a dot separator; the parser in HeaderButtonClick falls back to en-US to
            // accept this form.
            sumField.Text = Store.GetCashSum().ToString (CultureInfo.InvariantCulture);
            
            PageContent = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    sumLayout
                }
            };

            IsDisabledForm = false;
            
            SetHeaderButtonVisible(!String.IsNullOrWhiteSpace(sumField.Text));
        }
        protected override void HeaderButtonClick()
        {
            if (this.IsDisabledForm) return;
            
            // The flag is raised first; if a return-to-online run is already in progress, it is
            // lowered again and the click is ignored, so the send does not overlap that run.
            POSTerminalService.StopReturnToOnline = true;
            if (POSTerminalService.RunningReturnToOnline)
            {
                POSTerminalService.StopReturnToOnline = false;
                return;
            }
            
            // Tries uk-UA first, where the comma is the decimal separator: "150,50" parses here as
            // 150.50. "150.50" fails here and is read by the en-US fallback.
            if (!Decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out Decimal amount))
            {
                // If both parses fail, amount is left at zero, which the next check rejects.
                Decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("en-US"), out amount);
            }

            if (amount <= Decimal.Zero)
            {
                POSTerminalService.StopReturnToOnline = false;
                _mainForm.ShowMessage("Увага!", "Вкажіть cуму", null);
                return;
            }

            // Blocks repeated clicks until a result callback re-enables the form or the page
            // closes.
            IsDisabledForm = true;

            base.HeaderButtonClick();
            ShowMask();
            // The first callback receives the send result and the second is used for offline
            // confirmation. Both are marshalled to the main thread because they touch the UI.
            _EnvrService.SendServiceIssuanceCheck((resFiscalCheck) => Device.BeginInvokeOnMainThread(() =>
            {
                if (resFiscalCheck.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    this.HideMask();

                    TICKET ticket = resFiscalCheck.Response as TICKET;

                    // The next check number follows the ticket's order number, for example
                    // ORDERNUM "41" gives 42.
                    POSTerminalService.SetNextCheckNum(Convert.ToInt64(ticket.ORDERNUM) + 1);
                    
                    if (!_EnvrService.OfflineMode)
                    {
                        // Online, the save waits until the user dismisses the fiscalization
                        // message; offline it happens at once.
                        ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (e, k) =>
                        {
                            if (resFiscalCheck.RequestDocument is CHECK)
                            {
                                var check = (CHECK) resFiscalCheck.RequestDocument;

                                // Copies the fiscal numbers and XML returned in the ticket onto
                                // the request check so the saved copy carries them.
                                check.CHECKHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
                                check.CHECKHEAD.ORDERNUM = long.Parse(ticket.ORDERNUM);
                                check.XML = ticket.XML;
                                    
                                _EnvrService.SaveCheck(check, (s, x) =>
                                {
                                    POSTerminalService.StopReturnToOnline = false;
                                    this.HideMask();
                                    // Going back also runs Dispose, which detaches the text
                                    // handler.
                                    this.OnBackButtonPressed();
                                });
                            }
                            else
                            {
                                POSTerminalService.StopReturnToOnline = false;
                                this.HideMask();
                                this.OnBackButtonPressed();
                            }
                        });
                    }
                    else
                    {
                        if (resFiscalCheck.RequestDocument is CHECK)
                        {
                            var check = (CHECK)resFiscalCheck.RequestDocument;

                            check.CHECKHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
                            check.CHECKHEAD.ORDERNUM = long.Parse(ticket.ORDERNUM);
                            check.XML = ticket.XML;

                            _EnvrService.SaveCheck(check, (e, k) =>
                            {
                                POSTerminalService.StopReturnToOnline = false;
                                this.HideMask();
                                this.OnBackButtonPressed();
                            });
                        }
                        else
                        {
                            POSTerminalService.StopReturnToOnline = false;
                            this.HideMask();
                            this.OnBackButtonPressed();
                        }
                    }
                }
                else
                {
                    // Re-enables the form so the user can correct the amount or retry after the
                    // error message.
                    POSTerminalService.StopReturnToOnline = false;
                    this.IsDisabledForm = false;
                    this.HideMask();
                    ShowMessage("Помилка!", resFiscalCheck.Message, null);
                }
            }), (res, answerDelegate) => Device.BeginInvokeOnMainThread(() =>
            {
                // Unlocks the form and hands answerDelegate to the main form's dialog, so the
                // user's answer goes back to the service.
                this.HideMask();
                this.IsDisabledForm = false;
                _mainForm.OfflineConfirmation(res.Message, answerDelegate);
            }), POSTerminalService.GetNextCheckNum(), new List<CHECKBODY>
            {
                new CHECKBODY
                {
                    // Formatted with a dot whatever the device's culture, as COST reads it back.
                    COST = amount.ToString(CultureInfo.InvariantCulture)
                }
            });
        }

        protected override void OnAppearing()
        {
            // Unlocks the form whenever the page is shown again.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // Detaches the field handler before base navigation handles the back press.
            Dispose();
            
            return base.OnBackButtonPressed();
        }

        public void sumFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // Hides the header button while the field is empty or whitespace, so no send can start
            // without text.
            SetHeaderButtonVisible(!String.IsNullOrWhiteSpace(sumField.Text));
        }

        public void Dispose()
        {
            sumField.TextChanged -= sumFieldTextChanged;
        }
    }
}
