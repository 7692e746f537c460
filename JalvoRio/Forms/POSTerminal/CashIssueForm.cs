/*
 * Builds the page for a cash issuance receipt with fields for sum, commission, recipient name,
 * payer code and comment, and sends the entered data for fiscalization. With no CHECK passed the
 * fields are editable. With a CHECK they are filled from it and locked, and the send button stays
 * hidden. HeaderButtonClick validates the sum and payer code, then builds one body line and one
 * cash payment. It passes them with the next check number to _EnvrService.SendCashIssuanceCheck,
 * and on success it stores the returned numbers and XML, saves the check and closes the page.
 * POSTerminalService.StopReturnToOnline is raised during the send, and IsDisabledForm blocks a
 * second send while one is running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Core.Events;
using JalvoRio.Helpers;
using JalvoRio.Views;
using Language.POSTerminal;
using Menu = Language.POSTerminal.Menu;
using Logic;
using Logic.POSTerminal;
using Xamarin.Forms;

namespace JalvoRio.Forms.POSTerminal
{
    public class CashIssueForm : BaseContentPage
    {
        /// <summary>
        /// Used to show validation messages and the offline confirmation dialog, both of which go
        /// through the main menu form rather than this page.
        /// </summary>
        private readonly MainMenuForm _mainForm;
        private Entry commissionField;
        private Entry recipientIPNField;
        private Entry recipientNMField;
        private Entry sumField;
        private Entry commentField;

        /// <summary>
        /// A null check opens a blank form for a new issuance; a non-null check opens a read-only
        /// view of an existing receipt.
        /// </summary>
        public CashIssueForm(MainMenuForm mainForm, CHECK check = null)
        {
            _mainForm = mainForm;
            SetView(check);
        }

        public void SetView(CHECK check)
        {
            var sumLabel = new Label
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
            // The sum is prefilled only when the stored numeric _SUM is positive, and the string
            // SUM is what gets shown.
            if (check != null && check.CHECKTOTAL._SUM > 0)
                sumField.Text = check.CHECKTOTAL.SUM;

            var commissionLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Комісія",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            commissionField = new Entry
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
            // Unlike the sum, the commission is copied whenever CHECKTOTAL exists, so a zero
            // commission is still shown.
            if (check?.CHECKTOTAL != null)
                commissionField.Text = check.CHECKTOTAL.COMMISSION;

            var recipientLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Отримувач",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            var lblName = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "П.І.Б.",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            recipientNMField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                WidthRequest = 100,
                Keyboard = Keyboard.Create(KeyboardFlags.None)
            };
            // Only the first body line is read, which matches the single line that
            // HeaderButtonClick builds for a cash issuance.
            if (check?.CHECKBODY?.Length > 0)
                recipientNMField.Text = check.CHECKBODY[0].RECIPIENTNM;

            var payerCodeLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Код платника",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            recipientIPNField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                WidthRequest = 100,
                Keyboard = Keyboard.Create(KeyboardFlags.None)
            };

            var commentLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 18,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Коментар",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };


            // Taller than the other entries, with the default keyboard and an EntryLengthBehavior
            // that limits input to 256 characters.
            commentField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 80,
                HorizontalTextAlignment = TextAlignment.End,
                WidthRequest = 100,
                Keyboard = Keyboard.Default,
            };
            commentField.Behaviors.Add(new EntryLengthBehavior()
            {
                MaxLength = 256
            });

            // The payer code also comes from the first body line.
            if (check?.CHECKBODY?.Length > 0)
                recipientIPNField.Text = check.CHECKBODY[0].RECIPIENTIPN;

            // This subscription is removed in Dispose, which OnBackButtonPressed calls before
            // leaving the page.
            sumField.TextChanged += sumFieldTextChanged;

            // The order of the children sets the top-to-bottom order of the form: each label is
            // followed by its entry.
            var stackMain = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(15),
                Children = { sumLabel, sumField, commissionLabel, commissionField, recipientLabel, lblName, recipientNMField, payerCodeLabel, recipientIPNField, commentLabel, commentField }
            };

            #region Базовые настройки формы

            //доступность чек ордер
            SetEditable(check == null);
            //Скрыть кнопку назад
            SetHeaderBackButtonVisible(check == null);
            //Показать кнопку назад
            SetHeaderBackButtonVisible(true);
            //Заголовок окна
            PageTitle = "Видача готівки";

            #endregion

            PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { stackMain }
            };

            //Доступность редактирования формы
            IsDisabledForm = false;
            //Доступность вызова обработчика нажатия кнопки скрепки
            SetHeaderButtonVisible(check == null && !string.IsNullOrWhiteSpace(sumField.Text));
        }


        ///  Управление доступностью расчетного чека
        private void SetEditable(bool enabled)
        {
            // All five inputs share one flag, so a view opened on an existing check cannot be
            // partly edited.
            sumField.IsEnabled = enabled;
            commissionField.IsEnabled = enabled;
            recipientNMField.IsEnabled = enabled;
            recipientIPNField.IsEnabled = enabled;
            commentField.IsEnabled = enabled;
        }

        /// <summary>
        /// Обработчик кнопки формирования и выгрузки в ОФД
        /// </summary>
        protected override void HeaderButtonClick()
        {
            // IsDisabledForm is set to true just before sending, so a second tap during a send
            // returns here without effect.
            if (IsDisabledForm)
                return;
            // The flag is raised first and the running check comes after it. If a return-to-online
            // run is already active, the flag is lowered again and nothing is sent.
            POSTerminalService.StopReturnToOnline = true;
            if (POSTerminalService.RunningReturnToOnline)
            {
                POSTerminalService.StopReturnToOnline = false;
                return;
            }

            // Ukrainian culture is tried first, so "12,50" reads as 12.50. Under en-US with
            // NumberStyles.Any the comma would count as a group separator and give 1250. If both
            // parses fail, sum stays 0.
            if (!decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out var sum))
                decimal.TryParse(sumField.Text, NumberStyles.Any, new CultureInfo("en-US"), out sum);
            // This catches an empty, unparsable, zero or negative sum.
            if (sum <= 0)
            {
                POSTerminalService.StopReturnToOnline = false;
                _mainForm.ShowMessage("Увага!", "Вкажіть cуму");
                return;
            }
            // A blank payer code is allowed. Otherwise it must be "0", 6 to 12 digits, or two
            // uppercase Ukrainian letters plus six digits: "АБ123456" passes, while "12345" fails.
            if (!string.IsNullOrWhiteSpace(recipientIPNField.Text) && !Regex.IsMatch(recipientIPNField.Text,
                @"^((0)|([0-9]{6,12})|([АБВГДЕЄЖЗИІКЛМНОПРСТУФХЦЧШЩЮЯ]{2}[0-9]{6}))$"))
            {
                POSTerminalService.StopReturnToOnline = false;
                _mainForm.ShowMessage("Увага!", "Некоректний формат кода 'ПН'");
                return;
            }
            // A single cash payment form carries the whole sum, keyed by its own PAYFORMNM.
            var totalPay = new Dictionary<string, CHECKPAY>
            {
                {
                    "ГОТІВКА",
                    new CHECKPAY {PAYFORMNM = "ГОТІВКА", _SUM = sum}
                }
            };

            // Exactly one line is sent. Its cost equals the sum, AMOUNT and PRICE are the string
            // "0", and recipient and comment are taken as typed.
            var body = new List<CHECKBODY>
            {
                new CHECKBODY
                {
                    _COST = sum,
                    CODE = "1",
                    NAME = "Видача готівки",
                    AMOUNT = "0",
                    PRICE = "0",
                    RECIPIENTNM = recipientNMField.Text,
                    RECIPIENTIPN = recipientIPNField.Text,
                    COMMENT = commentField.Text
                }
            };
            // The form stays locked from here on, and only the error branch and the offline prompt
            // unlock it again.
            IsDisabledForm = true;
            base.HeaderButtonClick();
            ShowMask();
            // Arguments are the success callback, the offline callback, the next check number, the
            // body line, the payment and the raw commission text, which is not parsed or validated
            // here.
            _EnvrService.SendCashIssuanceCheck(resFiscalCheck =>
            {
                // The result is marshalled to the main thread because the mask, messages and
                // navigation all touch the UI.
                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        if (resFiscalCheck.StatusCode == HttpStatusCode.OK)
                        {
                            HideMask();
                            var result = resFiscalCheck.Response as TICKET;
                            // The next receipt number is derived from the server's order number,
                            // so an ORDERNUM of "41" makes the next one 42.
                            POSTerminalService.SetNextCheckNum(Convert.ToInt64(result.ORDERNUM) + 1);
                            // When online, the fiscalization confirmation message is shown and
                            // saving starts only after it is dismissed. When offline, saving
                            // starts at once.
                            if (!_EnvrService.OfflineMode)
                                ShowMessage(null, Menu.FiscalizationconfirmedGFSU, (e, k) =>
                                {
                                    // If the request document is a CHECK, it gets the tax number,
                                    // order number and XML from the returned TICKET before being
                                    // saved. The page closes only in the save callback, so it
                                    // stays open until the save reports back.
                                    if (resFiscalCheck.RequestDocument is CHECK reqCheck)
                                    {
                                        reqCheck.CHECKHEAD.ORDERTAXNUM = result.ORDERTAXNUM;
                                        reqCheck.CHECKHEAD.ORDERNUM = long.Parse(result.ORDERNUM);
                                        reqCheck.XML = result.XML;
                                        _EnvrService.SaveCheck(reqCheck, (s, x) =>
                                        {
                                            POSTerminalService.StopReturnToOnline = false;
                                            HideMask();
                                            OnBackButtonPressed();
                                        });
                                    }
                                    else
                                    {
                                        POSTerminalService.StopReturnToOnline = false;
                                        HideMask();
                                        OnBackButtonPressed();
                                    }
                                });
                            else
                            {
                                if (resFiscalCheck.RequestDocument is CHECK reqCheck)
                                {
                                    reqCheck.CHECKHEAD.ORDERTAXNUM = result.ORDERTAXNUM;
                                    reqCheck.CHECKHEAD.ORDERNUM = long.Parse(result.ORDERNUM);
                                    reqCheck.XML = result.XML;
                                    _EnvrService.SaveCheck(reqCheck, (e, k) =>
                                    {
                                        POSTerminalService.StopReturnToOnline = false;
                                        HideMask();
                                        OnBackButtonPressed();
                                    });
                                }
                                else
                                {
                                    POSTerminalService.StopReturnToOnline = false;
                                    HideMask();
                                    OnBackButtonPressed();
                                }
                            }
                        }
                        else
                        {
                            // On a non-OK status the form is unlocked so the user can retry, and
                            // the service message is shown.
                            POSTerminalService.StopReturnToOnline = false;
                            IsDisabledForm = false;
                            HideMask();
                            ShowMessage("Помилка!", resFiscalCheck.Message);
                        }
                    });
            }, (res, answerDelegate) =>
            {
                // The offline path unlocks the form and passes answerDelegate to the main form,
                // which asks the user how to proceed.
                Device.BeginInvokeOnMainThread(
                    () =>
                    {
                        HideMask();
                        IsDisabledForm = false;
                        _mainForm.OfflineConfirmation(res.Message, answerDelegate);
                    });
            }, POSTerminalService.GetNextCheckNum(), body, totalPay, commissionField.Text);
        }

        protected override void OnAppearing()
        {
            // Reopening the page clears the lock, so a form that was left during a send can be
            // used again.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // The TextChanged handler is unhooked before the default back navigation runs.
            Dispose();
            return base.OnBackButtonPressed();
        }

        public void sumFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // The send button is shown whenever the sum text is not blank; the value is not parsed
            // here.
            SetHeaderButtonVisible(!string.IsNullOrWhiteSpace(sumField.Text));
        }

        public void Dispose()
        {
            // This only unsubscribes the sum handler and touches no other state.
            sumField.TextChanged -= sumFieldTextChanged;
        }
    }
}
