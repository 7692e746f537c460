/*
 * A Xamarin.Forms view that shows one line of the check being built on a NewCheckForm page (the
 * form's CurentWare) and lets the user change its quantity and price or delete it. The constructor
 * builds the layout once and fills it from CurentWare. SetDataView refills it whenever another
 * line is shown and decides whether the delete button appears and whether the quantity may change.
 * Edits flow back through two handlers: the counter updates NewValue and the total, while the
 * price entry parses its text, writes _PRICECHECK on the shared line object and updates the total.
 * Dispose detaches both handlers.
 */
using JalvoRio.Components;
using JalvoRio.Forms;
using JalvoRio.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;
using Core;
using System.Windows.Input;
using Core.Events;
using Xamarin.Essentials;
using System.Linq;

namespace JalvoRio.Views.POSTerminal
{
    public class EditWaresView : ContentView
    {
        /// <summary>
        /// The owning page. Its CurentWare is the line every field reads and writes, and its
        /// WaresList and viewMode are changed when that line is deleted.
        /// </summary>
        readonly NewCheckForm PageForm;

        readonly UpDown amountCounter;
        readonly StackLayout stackButton;

        readonly Entry nameField;
        readonly Entry codeField;
        readonly Entry costField;
        /// <summary>
        /// Shows quantity times price with two decimals. It is written by the constructor
        /// (rounded), by both handlers (raw product) and by SetDataView (from the line's COST
        /// string).
        /// </summary>
        readonly Label summaTotalLabel;
        readonly Label exciseMarkLabel;

        /// <summary>
        /// SetDataView only copies this into stackButton.IsVisible; nothing else in this view reads
        /// it.
        /// </summary>
        bool IsEdit = false;

        /// <summary>
        /// Holds the last quantity received from the counter, and is written only while a line is
        /// selected. It is not copied onto CurentWare here.
        /// </summary>
        public decimal NewValue;


        public EditWaresView(NewCheckForm page)
        {
            PageForm = page;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;

            var img_EditCheck = new Image
            {
                Source = ImageSource.FromResource("JalvoRio.Images.POSTerminal.new_ecp.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 35,
                Opacity = 0.9,
                Aspect = Aspect.AspectFit
            };

            var lbl_nameEdit = new Label
            {
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Найменування"
            };


            // Name and barcode are read-only (IsEnabled false), so only quantity and price can be
            // edited in this view.
            nameField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Start,
                Placeholder = "Введіть найменування",
                Text = PageForm.CurentWare != null ? PageForm.CurentWare.NAME : "",
                IsEnabled = false
            };

            var stackName = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lbl_nameEdit, nameField
                }
            };

            var stackHead1 = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Children =
                {
                    img_EditCheck, stackName
                }
            };

            var img_EditCheckCode = new Image
            {
                Source = ImageSource.FromResource("JalvoRio.Images.POSTerminal.barcode.png"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 35,
                Opacity = 0.9,
                Aspect = Aspect.AspectFit
            };

            var lbl_nameEditCode = new Label
            {
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Штрих-код"
            };


            codeField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Start,
                Placeholder = "Введіть штрих-код",
                Text = PageForm.CurentWare != null ? PageForm.CurentWare.BARCODE : "",
                IsEnabled = false
            };

            // Starts with the raw excise mark. SetDataView later adds a prefix and hides the label
            // when there is no mark.
            exciseMarkLabel = new Label
            {
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = PageForm.CurentWare != null ? PageForm.CurentWare.ExciseLabel : "",
                HorizontalOptions = LayoutOptions.Start
            };

            var stackNameCode = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lbl_nameEditCode, codeField, exciseMarkLabel
                }
            };

            var stackHeadCode = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Children =
                {
                    img_EditCheckCode, stackNameCode
                }
            };

            var amountText = new Label
            {
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Кількість",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // Convert.ToInt32 rounds a fractional amount to the nearest whole number with ties to
            // even, so 1.5 starts the counter at 2 and 2.5 also at 2. SetDataView replaces this
            // 1..2000 range with a maximum of 1 or 20000.
            amountCounter = new UpDown
            {
                Value = PageForm.CurentWare != null ? Convert.ToInt32(PageForm.CurentWare._AMOUNT) : 1,
                MinValue = 1,
                MaxValue = 2000,
                HorizontalOptions = LayoutOptions.End,
            };
            amountCounter.ValueChanged += AmountChange;


            var stackAmount = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    amountText, amountCounter
                }
            };

            var priceText = new Label
            {
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Ціна",
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // The price is shown with two decimals in invariant form, such as 12.50. The entry
            // stays editable, and typing into it changes the line's price directly.
            costField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "0.00",
                WidthRequest = 100,
                Text = PageForm.CurentWare != null ? PageForm.CurentWare._PRICECHECK.ToString("F2", CultureInfo.InvariantCulture) : "",
                IsEnabled = true,
                Keyboard = Keyboard.Create(KeyboardFlags.None)
            };
            // Both subscriptions made here are removed again in Dispose.
            costField.TextChanged += costFieldTextChanged;

            var stackPrice = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    priceText, costField
                }
            };

            var summaText = new Label
            {
                TextColor = Color.FromRgb(0, 0, 0),
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = "Сума".ToUpper(),
                HorizontalOptions = LayoutOptions.StartAndExpand
            };

            // The product is rounded to cents with midpoint away from zero before formatting. For
            // example, 3 × 1.335 = 4.005 gives 4.01. With no line selected the label shows 0.00.
            summaTotalLabel = new Label
            {
                TextColor = Color.FromRgba(0, 122, 255, 255),
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                Text = PageForm.CurentWare != null ? (Math.Round(PageForm.CurentWare._AMOUNT * PageForm.CurentWare._PRICECHECK, 2, MidpointRounding.AwayFromZero)).ToString("F2", CultureInfo.InvariantCulture) : 0.ToString("F2", CultureInfo.InvariantCulture),
                HorizontalOptions = LayoutOptions.EndAndExpand
            };

            var stackSumma = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5),
                Children =
                {
                    summaText, summaTotalLabel
                }
            };

            var img_Trash = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Source = ImageSource.FromResource("JalvoRio.Images.totrash.png"),
            };

            img_Trash.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(o =>
                {
                    // Deletion only happens after the user confirms in the page's yes/no dialog;
                    // the dialog's second callback argument is not used.
                    PageForm.ShowMessageYesNo("Увага!", "Ви дійсно бажаєте видалити товар?", (resultDialog, value) =>
                    {
                        if (resultDialog == DialogResultType.Yes)
                        {
                            // The line is removed from the page's list. The view then switches to
                            // the list when other lines remain, or back to the scan start screen
                            // when the check is now empty.
                            PageForm.WaresList.Remove(PageForm.CurentWare);

                            if (PageForm.WaresList.Count > 0)
                            {
                                PageForm.viewMode = NewCheckForm.TypeView.List;
                            }
                            else
                            {
                                PageForm.viewMode = NewCheckForm.TypeView.ScanStart;
                            }
                        }
                    });
                }),
            });


            // Holds only the delete image and stays hidden until SetDataView is called with isEdit
            // true.
            stackButton = new StackLayout
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(25, 10, 0, 25),
                IsVisible = false,
                Children =
                {
                    img_Trash
                }
            };

            // Rows stack top to bottom: name, barcode with excise mark, a divider, quantity,
            // price, a divider, total, and the delete row pushed to the bottom by EndAndExpand.
            var stackData = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(10),
                Spacing = 20,
                Children =
                {
                    stackHead1, stackHeadCode, MyHelpers.GetLine(1), stackAmount, stackPrice, MyHelpers.GetLine(1), stackSumma, stackButton
                }
            };

            Content = stackData;
        }

        /// <summary>
        /// Handles the counter's ValueChanged event, where e is the new counter value. Nothing
        /// changes when no line is selected.
        /// </summary>
        private void AmountChange(object sender, decimal e)
        {
            if (PageForm.CurentWare != null)
            {
                NewValue = e;
                // The raw product is formatted without a Math.Round call. For quantity 2 and price
                // 1.25 the label reads 2.50.
                summaTotalLabel.Text = (NewValue * PageForm.CurentWare._PRICECHECK).ToString("F2", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// This must be called whenever CurentWare changes, because the constructor fills the
        /// fields only once. Passing true shows the delete button.
        /// </summary>
        public void SetDataView(bool isEdit = false)
        {
            IsEdit = isEdit;

            stackButton.IsVisible = IsEdit;

            nameField.Text = PageForm.CurentWare != null ? PageForm.CurentWare.NAME : "";
            codeField.Text = PageForm.CurentWare != null ? PageForm.CurentWare.BARCODE : "";
            // A line with an excise mark is fixed at one unit: the counter is capped at 1 and
            // disabled. Every other line gets a maximum of 20000 and an enabled counter.
            if (PageForm.CurentWare != null && PageForm.CurentWare.ExciseLabelNotEmpty)
            {
                amountCounter.MaxValue = 1;
                amountCounter.IsEnabled = false;
            }
            else
            {
                amountCounter.MaxValue = 20000;
                amountCounter.IsEnabled = true;
            }

            amountCounter.Value = PageForm.CurentWare != null ? PageForm.CurentWare._AMOUNT : 1;
            // The counter's entry text is set directly after its Value, so the visible number is
            // the line's own quantity, a fractional one below the counter's minimum included.
            amountCounter.entryValue.Text = PageForm.CurentWare != null ? PageForm.CurentWare.AMOUNT : "1";

            // Setting this text fires costFieldTextChanged when it differs from the current text.
            // That handler parses it back into _PRICECHECK and writes a total from the counter
            // value, which the total assignment below then overwrites.
            costField.Text = PageForm.CurentWare != null ? PageForm.CurentWare._PRICECHECK.ToString("F2", CultureInfo.InvariantCulture) : "";
            // _COST is recomputed from the line's price, so the total shown below comes from COST.
            if (PageForm.CurentWare != null)
                PageForm.CurentWare._COST = PageForm.CurentWare._AMOUNT * PageForm.CurentWare._PRICECHECK;
            summaTotalLabel.Text = PageForm.CurentWare != null ? PageForm.CurentWare.COST : 0.ToString("F2", CultureInfo.InvariantCulture);

            // The excise mark is shown with an "АМ: " prefix only when present; otherwise the
            // label is hidden under the barcode.
            exciseMarkLabel.Text = "";
            if (PageForm.CurentWare != null && !string.IsNullOrEmpty(PageForm.CurentWare.ExciseLabel))
            {
                exciseMarkLabel.Text = "АМ: " + PageForm.CurentWare.ExciseLabel;
                exciseMarkLabel.IsVisible = true;
            }
            else
                exciseMarkLabel.IsVisible = false;
        }

        /// <summary>
        /// Detaches the two handlers attached in the constructor. After this, counter and price
        /// edits no longer update NewValue, the line's price or the total.
        /// </summary>
        public void Dispose()
        {
            amountCounter.ValueChanged -= AmountChange;
            costField.TextChanged -= costFieldTextChanged;
        }

        /// <summary>
        /// Handles every change of the price text. It runs only while a line is selected and writes
        /// the parsed price onto that line.
        /// </summary>
        private void costFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            if (PageForm.CurentWare != null)
            {
                // The Ukrainian format is tried first, so "12,5" reads as 12.5. Text it rejects is
                // retried with the US format, and if both fail TryParse leaves priceCheck at 0.
                if (!decimal.TryParse(e.NewTextValue, NumberStyles.Any, new CultureInfo("uk-UA"), out decimal priceCheck))
                    decimal.TryParse(e.NewTextValue, NumberStyles.Any, new CultureInfo("en-US"), out priceCheck);


                // The parsed value is printed in invariant form and split on the separator, so
                // priceParts[1] holds its fractional digits. For example, 12.5 gives ["12","5"], and a
                // whole number gives a single element.
                var priceParts = priceCheck.ToString(CultureInfo.InvariantCulture).Split('.', ',');

                // Decimal keeps trailing zeros, so "12.50" yields two fractional digits and
                // passes. "1.2345" yields four and puts the previous text back.
                if (priceParts.Length > 1)
                {
                    // Restoring the old text fires this handler again for that text, and the
                    // current call then carries on with the value it parsed.
                    if (priceParts[1].Length > 3)
                        costField.Text = e.OldTextValue;
                }

                // The parsed value is written onto the shared line object. It is 0 when neither
                // culture accepted the text, and an empty field counts as such.
                PageForm.CurentWare._PRICECHECK = priceCheck;
                // The total uses the counter's current Value rather than NewValue. For 3 units at
                // 0.5 it shows 1.50.
                summaTotalLabel.Text = (amountCounter.Value * PageForm.CurentWare._PRICECHECK).ToString("F2", CultureInfo.InvariantCulture);
            }
        }
    }
}
