/*
 * Shows a payment screen for a check that splits the amount due between cash and card, and keeps a
 * two-entry payment dictionary in step with what the user types. SetView must run first: it totals
 * the page's ware lines, can round the total to one decimal, creates the dictionary and builds the
 * entries. The entries' text-change handlers then update the sums, the change and the card's
 * payment-system details. Each amount edit ends in SetHeaderVisible, which compares card plus
 * provided cash minus change against the current total and toggles the page's header button and a
 * warning label.
 */
using JalvoRio.Forms;
using JalvoRio.Helpers;
using Logic.POSTerminal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalvoRio.Views.POSTerminal
{
    public class PayTypeView : ContentView
    {
        /// <summary>
        /// Owning form. It supplies the ware lines that SetView totals and receives the
        /// header-button visibility that SetHeaderVisible decides.
        /// </summary>
        private readonly NewCheckForm PageForm;

        private Entry totalField;
        private Entry cashField;
        private Entry cardField;
        /// <summary>
        /// The three payment-system entries start disabled. The card handler enables them only
        /// while the card amount is positive, and all three share paySysTextChanged.
        /// </summary>
        private Entry paymentSysNm;
        private Entry authCD;
        private Entry acqTrnsId;
        /// <summary>
        /// Display-only change amount, written by the cash and card handlers as either the positive
        /// change or "0.00".
        /// </summary>
        private Entry remainderField;
        /// <summary>
        /// Shown by SetHeaderVisible only when the payment amounts do not add up to the total.
        /// </summary>
        private Label warningLabel;

        /// <summary>
        /// Null until SetView fills it with exactly two entries, so any handler or SetHeaderVisible
        /// call before SetView throws. The cash entry uses _SUM for cash kept, _SUMPROVIDED for
        /// cash handed over and _REMAINDER for change. The card entry uses _SUM and PAYSYS[0].
        /// </summary>
        public Dictionary<string, CHECKPAY> CheckPayDict;

        /// <summary>
        /// Amount due that is currently in force. It equals TotalSumRnd while the rounding checkbox
        /// is checked and OriginalTotalSum otherwise. Every remainder and balance calculation reads
        /// it.
        /// </summary>
        public decimal totalSum;

        /// <summary>
        /// OriginalTotalSum rounded to one decimal by RoundSum.
        /// </summary>
        public decimal TotalSumRnd;

        /// <summary>
        /// Sum of the line costs, each already rounded to two decimals.
        /// </summary>
        public decimal OriginalTotalSum;

        public CheckBox chkBoxRoundSum;
        /// <summary>
        /// Only stores the page. No controls or dictionary exist until SetView runs.
        /// </summary>
        public PayTypeView(NewCheckForm page)
        {
            this.PageForm = page;
            HorizontalOptions = LayoutOptions.FillAndExpand;
        }

        public void SetView()
        {
            // Reset before summing so that calling SetView again does not add onto the previous
            // total.
            totalSum = 0;
            if (PageForm.WaresList != null)
            {
                foreach (CHECKBODY item in PageForm.WaresList)
                {
                    // The check price is used when it is positive, otherwise the list price, and
                    // the result is written back into the line. Example: amount 3 at price 12.345
                    // gives 37.035, which rounds away from zero to 37.04.
                    item._COST = Math.Round(item._AMOUNT * (item._PRICECHECK > 0 ? item._PRICECHECK : item._PRICE), 2, MidpointRounding.AwayFromZero);
                    totalSum += item._COST;
                }

            }

            OriginalTotalSum = totalSum;

            // Both the working total and the rounded copy start rounded. Example: 123.44 becomes
            // 123.4 and 123.45 becomes 123.5.
            totalSum = TotalSumRnd = RoundSum(totalSum);

            // Default state is all-cash: cash kept and cash handed over both equal the total, and
            // the card amount is zero.
            CheckPayDict = new Dictionary<string, CHECKPAY>
            {
                { "ГОТІВКА", new CHECKPAY { _SUM = totalSum, _SUMPROVIDED = totalSum } },
                { "КАРТКА", new CHECKPAY { _SUM = 0, PAYSYS = new PAYSYS[1] } }
            };
            // The single PAYSYS slot is created here because paySysTextChanged writes into element
            // 0 without checking it.
            CheckPayDict["КАРТКА"].PAYSYS[0] = new PAYSYS();

            Label label3 = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Всього до сплати",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Disabled display of the total. Only the checkbox handler changes it later.
            totalField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 150,
                Text = totalSum.ToString("F2", CultureInfo.InvariantCulture),
                Keyboard = Keyboard.Numeric,
                IsEnabled = false,
            };


            var stackLayout1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label3,
                    totalField
                }
            };

            Label label = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Готівка",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Prefilled with the total to match the all-cash default in the dictionary.
            cashField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 150,
                Text = totalSum.ToString("F2", CultureInfo.InvariantCulture),
                Keyboard = Keyboard.Numeric
            };

            // Subscribed after the initializer has set Text, so the prefilled value does not run
            // the handler.
            cashField.TextChanged += cashFieldTextChanged;

            var stackLayout2 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label,
                    cashField
                }
            };

            Label label1 = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Картка",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Starts empty, and empty text parses to a zero card amount.
            cardField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 150,
                Text = "",
                Keyboard = Keyboard.Numeric
            };

            cardField.TextChanged += cardFieldTextChanged;


            var stackLayout3 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label1,
                    cardField
                }
            };

            Label label2 = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Решта",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            remainderField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 150,
                Text = "",
                IsEnabled = false
            };

            var label4 = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Використовувати заокруглення",
                WidthRequest = 220,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Its checked state and enabled state are decided at the end of SetView, once the
            // rounded and unrounded totals are known.
            this.chkBoxRoundSum = new CheckBox()
            {
                VerticalOptions = LayoutOptions.Center,
            };
            this.chkBoxRoundSum.CheckedChanged += OnCheckBoxCheckedChanged;

            var stckRemainderField = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label2,
                    remainderField
                }
            };

            var stckCheckBoxRoundSum = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label4,
                    this.chkBoxRoundSum
                }
            };

            var icon1 = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.EndAndExpand,
            };

            icon1.Source = ImageSource.FromResource("JalvoRio.Images.updown.png");
            // Tapping the icon swaps the cash and card amounts.
            icon1.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(o =>
                {
                    // A failed parse leaves zero. So when the uk-UA parse gives zero, either
                    // because it failed or because the text is zero, the text is parsed again with
                    // en-US.
                    decimal.TryParse(cardField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal cardValue);
                    if (cardValue == decimal.Zero)
                    {
                        decimal.TryParse(cardField.Text, NumberStyles.Any, new CultureInfo("en-US"), out cardValue);
                    }

                    decimal.TryParse(cashField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal cashValue);
                    if (cashValue == decimal.Zero)
                    {
                        decimal.TryParse(cashField.Text, NumberStyles.Any, new CultureInfo("en-US"), out cashValue);
                    }

                    // The swapped values are stored before the texts change. The text assignments
                    // below then raise the change handlers, which recompute the cash kept and the
                    // change from these values. The card text is set first, so the card handler
                    // already sees the new provided cash.
                    CheckPayDict["ГОТІВКА"]._SUMPROVIDED = cardValue;
                    CheckPayDict["КАРТКА"]._SUM = cashValue;

                    string cardText = cardValue.ToString("F2", CultureInfo.InvariantCulture);
                    string cashText = cashValue.ToString("F2", CultureInfo.InvariantCulture);

                    // Example: cash "100.00" and empty card become card "100.00" and cash "0.00".
                    cardField.Text = cashText;
                    cashField.Text = cardText;
                })
            });

            ContentView swapContentView1 = new ContentView
            {
                Padding = new Thickness(70, 0),
                Content = icon1
            };

            Label label5 = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Найменування платіжної системи",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            paymentSysNm = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "",
                Text = "",
                IsEnabled = false
            };

            paymentSysNm.TextChanged += paySysTextChanged;

            var stckPaymentSysNmLabel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label5,
                    paymentSysNm
                }
            };

            Label label6 = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Код авторизації",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            authCD = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder ="",
                Text = "",
                IsEnabled = false
            };

            authCD.TextChanged += paySysTextChanged ;

            var stckAuthCDLabel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label6,
                    authCD
                }
            };

            Label label7 = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap,
                Text = "Ідентифікатор транзакції",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            acqTrnsId = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "",
                Text = "",
                IsEnabled = false
            };

            acqTrnsId.TextChanged += paySysTextChanged;

            var stckAcqTrnsIdLabel = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    label7,
                    acqTrnsId
                }
            };

            warningLabel = new Label
            {
                Text = "Увага! Сума за типами оплат не збігається з сумою до сплати.",
                TextColor = Color.Red,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 12
            };


            // Row order from top: total, rounding option, separator line, cash, swap icon, card,
            // change, the three payment-system rows, warning.
            StackLayout stackLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10),
                Children = {
                        stackLayout1,
                        stckCheckBoxRoundSum,
                        MyHelpers.GetLine(),
                        stackLayout2,
                        swapContentView1,
                        stackLayout3,
                        stckRemainderField,
                        stckPaymentSysNmLabel,
                        stckAuthCDLabel,
                        stckAcqTrnsIdLabel,
                        warningLabel
                    }
            };

            Content = stackLayout;

            // The checkbox is only offered when rounding actually changes the total. Example:
            // 123.40 rounds to itself, so the box stays unchecked and disabled. Setting it to true
            // here can raise CheckedChanged, which reapplies the rounded total that is already in
            // place.
            if (TotalSumRnd != OriginalTotalSum)
            {
                chkBoxRoundSum.IsChecked = true;
                this.chkBoxRoundSum.IsEnabled = true;
            }
            else
            {
                chkBoxRoundSum.IsChecked = false;
                this.chkBoxRoundSum.IsEnabled = false;

            }

            // Initial balance is card 0 plus provided cash equal to the total minus change 0,
            // which is zero. So the warning starts hidden and the header button visible.
            SetHeaderVisible();
        }


        /// <summary>
        /// Runs on every card edit. It parses the text, rejects more than two decimals, recomputes
        /// the cash kept and the change, and enables or clears the payment-system details.
        /// </summary>
        private void cardFieldTextChanged(object sender, TextChangedEventArgs e)
        {


            decimal.TryParse(e.NewTextValue, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal newValue);

            if (newValue == decimal.Zero)
            {
                decimal.TryParse(e.NewTextValue, NumberStyles.Any, new CultureInfo("en-US"), out newValue);
            }

            // Decimal parsing keeps trailing zeros, so "1.500" has three fractional digits and is
            // rejected just like "1.505". Invariant formatting always uses '.', and the ',' split
            // is only a guard.
            string[] parts = newValue.ToString(CultureInfo.InvariantCulture).Split('.', ',');
            if (parts.Length > 1 && parts[1].Length > 2)
            {

                decimal.TryParse(e.OldTextValue, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal oldValue);

                if (oldValue == decimal.Zero)
                {
                    decimal.TryParse(e.OldTextValue, NumberStyles.Any, new CultureInfo("en-US"), out oldValue);
                }

                // Restores the previous text. This assignment raises this handler again with the
                // old text, which then passes through the normal branch.
                this.cardField.Text = e.OldTextValue;
                CheckPayDict["КАРТКА"]._SUM = oldValue;
            }
            else
            {
                CheckPayDict["КАРТКА"]._SUM = newValue;
                // Change equals extra cash handed over plus card amount. Example: total 100, cash
                // provided 100, card 30 gives change 30 and cash kept 70. With cash provided 50
                // instead, change is -20 and cash kept is 70.
                decimal remainder = (CheckPayDict["ГОТІВКА"]._SUMPROVIDED - totalSum) + CheckPayDict["КАРТКА"]._SUM;
                CheckPayDict["ГОТІВКА"]._SUM = CheckPayDict["ГОТІВКА"]._SUMPROVIDED - remainder;
                // Change is reported only when it is positive and no larger than the cash handed
                // over. Otherwise it is stored as zero, so SetHeaderVisible sees the shortfall.
                if (remainder > 0 && CheckPayDict["ГОТІВКА"]._SUMPROVIDED >= remainder)
                {
                    CheckPayDict["ГОТІВКА"]._REMAINDER = remainder;
                    remainderField.Text = remainder.ToString();
                }
                else
                {
                    CheckPayDict["ГОТІВКА"]._REMAINDER = 0;
                    remainderField.Text = "0.00";
                }
            }

            // Card details only make sense while part of the payment is on card. Clearing the
            // entries also clears the stored PAYSYS values through paySysTextChanged whenever
            // their text actually changes.
            if (CheckPayDict["КАРТКА"]._SUM > 0)
            {
                paymentSysNm.IsEnabled = true;
                authCD.IsEnabled = true;
                acqTrnsId.IsEnabled = true;
            }
            else
            {
                paymentSysNm.IsEnabled = false;
                paymentSysNm.Text = "";
                authCD.IsEnabled = false;
                authCD.Text = "";
                acqTrnsId.IsEnabled = false;
                acqTrnsId.Text = "";
            }

            SetHeaderVisible();
        }

        /// <summary>
        /// Same parsing and more-than-two-decimals rejection as the card handler. The value is
        /// stored as cash handed over, and the payment-system entries are left unchanged.
        /// </summary>
        private void cashFieldTextChanged(object sender, TextChangedEventArgs e)
        {

            decimal.TryParse(e.NewTextValue, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal newValue);

            if (newValue == decimal.Zero)
            {
                decimal.TryParse(e.NewTextValue, NumberStyles.Any, new CultureInfo("en-US"), out newValue);
            }

            string[] parts = newValue.ToString(CultureInfo.InvariantCulture).Split('.', ',');
            if (parts.Length > 1 && parts[1].Length > 2)
            {
                decimal.TryParse(e.OldTextValue, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal oldValue);

                if (oldValue == decimal.Zero)
                {
                    decimal.TryParse(e.OldTextValue, NumberStyles.Any, new CultureInfo("en-US"), out oldValue);
                }

                cashField.Text = e.OldTextValue;
                CheckPayDict["ГОТІВКА"]._SUMPROVIDED = oldValue;
            }
            else
            {
                CheckPayDict["ГОТІВКА"]._SUMPROVIDED = newValue;

                decimal remainder = (CheckPayDict["ГОТІВКА"]._SUMPROVIDED - totalSum) + CheckPayDict["КАРТКА"]._SUM;
                // Example: total 100, card 0, cash typed 150 gives change 50 and cash kept 100.
                // With card 30 and cash 70, change is 0 and cash kept is 70.
                CheckPayDict["ГОТІВКА"]._SUM = newValue - remainder;

                if (remainder > 0 && CheckPayDict["ГОТІВКА"]._SUMPROVIDED >= remainder)
                {
                    CheckPayDict["ГОТІВКА"]._REMAINDER = remainder;
                    remainderField.Text = remainder.ToString();
                }
                else
                {
                    CheckPayDict["ГОТІВКА"]._REMAINDER = 0;
                    remainderField.Text = "0.00";
                }
            }

            SetHeaderVisible();
        }

        /// <summary>
        /// Balance is card amount plus provided cash minus change minus total. Example: card 30,
        /// cash 50, change 0, total 100 gives -20, so the warning shows and the header button
        /// hides.
        /// </summary>
        public void SetHeaderVisible()
        {
            bool visible = true;

            // Any difference beyond a tenth of a cent either way counts as a mismatch.
            if (CheckPayDict["КАРТКА"]._SUM + CheckPayDict["ГОТІВКА"]._SUMPROVIDED - CheckPayDict["ГОТІВКА"]._REMAINDER - totalSum < -0.001M
                || CheckPayDict["КАРТКА"]._SUM + CheckPayDict["ГОТІВКА"]._SUMPROVIDED - CheckPayDict["ГОТІВКА"]._REMAINDER - totalSum > 0.001M)
            {
                visible = false;
            }

            warningLabel.IsVisible = !visible;

            PageForm.SetHeaderButtonVisible(visible);
        }

        /// <summary>
        /// Detaches the card, cash and checkbox handlers and drops the content tree. After this,
        /// SetView must run again before the view is used.
        /// </summary>
        public void Dispose()
        {
            totalSum = 0;
            if (this.cardField != null)
            {
                this.cardField.TextChanged -= cardFieldTextChanged;
            }
            if (this.cashField != null)
            {
                this.cashField.TextChanged -= cashFieldTextChanged;
            }
            if (this.chkBoxRoundSum != null)
            {
                this.chkBoxRoundSum.CheckedChanged -= OnCheckBoxCheckedChanged;
            }
            this.Content = null;
        }

        public decimal RoundSum(decimal sum)
        {
            // Rounds to one decimal with halves away from zero. Example: 57.25 becomes 57.3 and
            // 57.24 becomes 57.2, so the total can move down as well as up.
            return Math.Round(sum, 1, MidpointRounding.AwayFromZero);
        }


        /// <summary>
        /// Switches between the rounded and unrounded totals and resets the payment to all-cash for
        /// the chosen total.
        /// </summary>
        void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (chkBoxRoundSum.IsChecked == true)
            {
                // The total is assigned before the texts change, so the cash handler fired by the
                // new text computes change against the new total.
                totalSum = TotalSumRnd;
                cashField.Text = totalSum.ToString("F2", CultureInfo.InvariantCulture);
                totalField.Text = cashField.Text;
                // Clearing the card text raises the card handler, which sets the card amount to
                // zero and disables and clears the payment-system entries.
                cardField.Text = "";
            }
            else
            {
                totalSum = OriginalTotalSum;
                cashField.Text = totalSum.ToString("F2", CultureInfo.InvariantCulture);
                totalField.Text = cashField.Text;
                CheckPayDict["КАРТКА"]._SUM = 0;
                CheckPayDict["КАРТКА"]._SUMPROVIDED = 0;
                cardField.Text = "";
            }
            // Overwrites whatever the text handlers stored, leaving cash kept and cash handed over
            // equal to the chosen total.
            CheckPayDict["ГОТІВКА"]._SUM = totalSum;
            CheckPayDict["ГОТІВКА"]._SUMPROVIDED = totalSum;
        }

        private void paySysTextChanged(object sender, TextChangedEventArgs e)
        {
            // All three trimmed texts are copied on every call, whichever entry changed, so
            // PAYSYS[0] always mirrors the current entries.
            CheckPayDict["КАРТКА"].PAYSYS[0].NAME = paymentSysNm.Text.Trim();
            CheckPayDict["КАРТКА"].PAYSYS[0].AUTHCD = authCD.Text.Trim();
            CheckPayDict["КАРТКА"].PAYSYS[0].ACQUIRETRANSID = acqTrnsId.Text.Trim();
        }

        /// <summary>
        /// Same swap logic as the icon's tap command. Its object parameter matches the
        /// Action&lt;object&gt; that a Command accepts.
        /// </summary>
        private void SwapPaySums(object o)
        {
            decimal.TryParse(cardField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal cardValue);
            if (cardValue == decimal.Zero)
            {
                decimal.TryParse(cardField.Text, NumberStyles.Any, new CultureInfo("en-US"), out cardValue);
            }

            decimal.TryParse(cashField.Text, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal cashValue);
            if (cashValue == decimal.Zero)
            {
                decimal.TryParse(cashField.Text, NumberStyles.Any, new CultureInfo("en-US"), out cashValue);
            }

            CheckPayDict["ГОТІВКА"]._SUMPROVIDED = cardValue;
            CheckPayDict["КАРТКА"]._SUM = cashValue;

            string cardText = cardValue.ToString("F2", CultureInfo.InvariantCulture);
            string cashText = cashValue.ToString("F2", CultureInfo.InvariantCulture);

            cardField.Text = cashText;
            cashField.Text = cardText;
        }
    }
   
}
