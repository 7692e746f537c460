/*
 * Edits one product record (CHECKBODY) on a POS terminal form. The constructor takes an existing
 * record or builds a blank one, copies its fields into a snapshot and then builds the view. Each
 * of the twelve text handlers writes its parsed entry value straight into Wares and re-runs
 * SetHeaderVisible, which shows the header save button only while code, name, price and the
 * letter/rate pairs agree. HeaderButtonClick checks codes, tax letters and rates against Store and
 * then hands the record to _EnvrService for add or update. OnBackButtonPressed detaches every
 * handler and, for an existing record, copies the snapshot back so unsaved edits on the shared
 * object are undone.
 */
using System;
using JalvoRio;
using JalvoRio.Helpers;
using JalvoRio.Views;
using Logic.POSTerminal;
using ErrorEventArgs = Core.Events.ErrorEventArgs;
using Language;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace JalvoRio.Forms.POSTerminal
{
    public class NomenclatureEditForm : BaseContentPage
    {
        /// <summary>
        /// True when the constructor got no record. It picks add or update in HeaderButtonClick,
        /// the page title, whether the delete icon shows and whether leaving restores the snapshot.
        /// The constructor always overwrites this initializer value, which a readonly field allows.
        /// </summary>
        private readonly bool IsNewWares = false;
        /// <summary>
        /// Public, like codeField, while every other entry is private; the scan icon passes this
        /// page to NomenclatureScanForm.
        /// </summary>
        public Entry barCodeField;
        private Entry codeDKPPField;
        public Entry codeField;
        private Entry codeUKTZField;
        private Entry codeUnitField;
        private Entry costField;
        private CheckBox exciseLabelCheckBox;
        private Entry letterCollectionField;
        private Entry letterPdvField;
        private Entry nameField;
        private Entry nameUnitField;
        private Entry rateCollectionField;
        private Entry ratePdvField;
        /// <summary>
        /// The record being edited. For an existing product this is the caller's own object, so
        /// each keystroke changes what the caller sees at once, before any save, until
        /// OnBackButtonPressed restores the snapshot.
        /// </summary>
        public CHECKBODY Wares;

        /// <summary>
        ///     Первоначальное значение
        /// </summary>
        public CHECKBODY WaresOldValue;

        /// <summary>
        /// A null argument means a new product; any other value is edited in place, and SetView
        /// runs last so the entries read the prepared record.
        /// </summary>
        public NomenclatureEditForm(CHECKBODY wares = null)
        {
            Wares = wares;
            IsNewWares = Wares == null;
            if (Wares == null)
            {
                Wares = new CHECKBODY();
                // -1 marks "no rate entered" for both VAT and excise. The rate entries show empty
                // text for any negative value, and SetHeaderVisible and HeaderButtonClick treat a
                // negative rate as unset.
                Wares.LETTER_PRC = -1;
                Wares.LETTEREXCISE_PRC = -1;

                // Pre-fills the code with the Store result only when it is positive: a result of
                // 57 puts "57" in the code field, while 0 leaves CODE unset so the save button
                // stays hidden until a code is typed.
                var maxCode = Store.GetMaxCode();
                if (maxCode > 0) Wares.CODE = maxCode.ToString();
            }

            // Field-by-field copy taken before any handler can write into Wares. It backs the
            // restore in OnBackButtonPressed, so a CHECKBODY field newly edited on this page must
            // be added both here and to that restore list, or its edits survive a cancel.
            WaresOldValue = new CHECKBODY
            {
                CODE = Wares.CODE,
                UKTZED = Wares.UKTZED,
                DKPP = Wares.DKPP,
                BARCODE = Wares.BARCODE,
                NAME = Wares.NAME,
                UNITCD = Wares.UNITCD,
                UNITNM = Wares.UNITNM,
                _PRICE = Wares._PRICE,
                LETTER = Wares.LETTER,
                LETTER_PRC = Wares.LETTER_PRC,
                LETTEREXCISE = Wares.LETTEREXCISE,
                LETTEREXCISE_PRC = Wares.LETTEREXCISE_PRC,
                ExciseLabel = Wares.ExciseLabel,
                ExciseLabelNotEmpty = Wares.ExciseLabelNotEmpty
            };

            // Must follow both the blank-record setup and the snapshot, because SetView reads
            // Wares to fill the entries and ends with SetHeaderVisible.
            SetView();
        }

        public void SetView()
        {
            // Turns on the header back button, so the user can leave through the header as well as
            // through the hardware back path.
            SetHeaderBackButtonVisible(true);

            #region Compose cntent

            // Every row pairs a label 120 wide with an entry in a horizontal StackLayout. Each
            // entry's Text is set in its initializer before its TextChanged handler is attached,
            // so loading the stored values runs no handler and does not rewrite Wares.
            var code = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Код",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // The code entry shows Wares.CODE as is; its handler later turns text that does not
            // parse to a positive long into a null code.
            codeField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "0",
                WidthRequest = 150,
                Text = Wares.CODE,
                Keyboard = Keyboard.Numeric
            };
            codeField.TextChanged += codeFieldTextChanged;
            var codeLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15
            };
            codeLayout.Padding = new Thickness(0, 5);
            codeLayout.Children.Add(code);
            codeLayout.Children.Add(codeField);

            var barCode = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Штрих-код",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // The barcode entry uses a numeric keyboard; its handler keeps only text that parses
            // to a positive long, so typing alone cannot leave letters in BARCODE.
            barCodeField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = Language.POSTerminal.Menu.Zero,
                WidthRequest = 150,
                Text = Wares.BARCODE,
                Keyboard = Keyboard.Numeric
            };
            barCodeField.TextChanged += barCodeFieldTextChanged;
            var barCodeLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            barCodeLayout.Children.Add(barCode);
            barCodeLayout.Children.Add(barCodeField);

            // The numeric keyboard only helps typing; the digit rule (1 to 10 digits) is enforced
            // by a regex in HeaderButtonClick.
            var codeUKTZ = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Код за УКТЗЕД",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            codeUKTZField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "код за УКТЗЕД",
                WidthRequest = 150,
                Text = Wares != null ? Wares.UKTZED : "",
                Keyboard = Keyboard.Numeric
            };
            codeUKTZField.TextChanged += codeUKTZFieldTextChanged;
            var codeUKTZLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            codeUKTZLayout.Children.Add(codeUKTZ);
            codeUKTZLayout.Children.Add(codeUKTZField);


            var codeDKPP = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Код за ДКПП",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // No numeric keyboard here, since the accepted formats contain dots and a dash.
            codeDKPPField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "код за ДКПП",
                WidthRequest = 150,
                Text = Wares != null ? Wares.DKPP : ""
            };
            codeDKPPField.TextChanged += codeDKPPFieldTextChanged;
            var codeDKPPLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            codeDKPPLayout.Children.Add(codeDKPP);
            codeDKPPLayout.Children.Add(codeDKPPField);

            var exciseLabel = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Акцизна марка",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // Starts from ExciseLabelNotEmpty. Its handler does not call SetHeaderVisible, so
            // toggling it never changes the save button; it only matters in HeaderButtonClick,
            // where a checked box requires a UKTZED code.
            exciseLabelCheckBox = new CheckBox
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 40,
                IsChecked = Wares.ExciseLabelNotEmpty
            };
            exciseLabelCheckBox.CheckedChanged += OnCheckBoxCheckedChanged;
            var exciseLabelLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            exciseLabelLayout.Children.Add(exciseLabel);
            exciseLabelLayout.Children.Add(exciseLabelCheckBox);

            var name = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Найменування",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            nameField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "найменування",
                WidthRequest = 150,
                Text = Wares != null ? Wares.NAME : ""
            };
            nameField.TextChanged += nameFieldTextChanged;
            var nameLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            nameLayout.Children.Add(name);
            nameLayout.Children.Add(nameField);

            var codeUnit = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Код",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // MaxLength 5 matches the 1 to 5 digit regex checked at save, so a typed unit code
            // cannot exceed that length.
            codeUnitField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = Language.POSTerminal.Menu.Code,
                WidthRequest = 150,
                Text = Wares.UNITCD,
                Keyboard = Keyboard.Numeric,
                MaxLength = 5
            };
            codeUnitField.TextChanged += codeUnitFieldTextChanged;
            var codeUnitLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            codeUnitLayout.Children.Add(codeUnit);
            codeUnitLayout.Children.Add(codeUnitField);

            var nameUnit = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Найменування",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            nameUnitField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "найменування",
                WidthRequest = 150,
                Text = Wares != null ? Wares.UNITNM : ""
            };
            nameUnitField.TextChanged += nameUnitFieldTextChanged;
            var nameUnitLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            nameUnitLayout.Children.Add(nameUnit);
            nameUnitLayout.Children.Add(nameUnitField);

            var cost = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Ціна (грн.)",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // A price of 0 or less shows empty text and the "0.00" placeholder. A stored price of
            // 12.5 shows "12.5" through decimal.ToString.
            costField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "0.00",
                WidthRequest = 150,
                Text = Wares != null && Wares._PRICE > 0 ? Wares._PRICE.ToString() : "",
                Keyboard = Keyboard.Numeric
            };
            costField.TextChanged += costFieldTextChanged;
            var costLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            costLayout.Children.Add(cost);
            costLayout.Children.Add(costField);

            var letterPdv = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Літера",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            letterPdvField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "літера",
                WidthRequest = 150,
                Text = Wares != null ? Wares.LETTER : ""
            };
            // The letter entries get an EntryLengthBehavior with MaxLength 1; their handlers
            // upper-case the text, so "a" is stored as "A".
            letterPdvField.Behaviors.Add(new EntryLengthBehavior {MaxLength = 1});
            letterPdvField.TextChanged += letterPdvFieldTextChanged;
            var letterPdvLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            letterPdvLayout.Children.Add(letterPdv);
            letterPdvLayout.Children.Add(letterPdvField);

            var ratePdv = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Ставка (%)",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // A rate of -1 shows empty text, while a stored 0 shows "0", because 0 is one of the
            // accepted VAT rates and must stay visible.
            ratePdvField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "0",
                WidthRequest = 150,
                Text = Wares != null && Wares.LETTER_PRC >= 0 ? Wares.LETTER_PRC.ToString() : "",
                Keyboard = Keyboard.Numeric
            };
            ratePdvField.TextChanged += ratePdvFieldTextChanged;
            var ratePdvLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            ratePdvLayout.Children.Add(ratePdv);
            ratePdvLayout.Children.Add(ratePdvField);

            var letterCollection = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Літера",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            letterCollectionField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "літера",
                WidthRequest = 150,
                Text = Wares != null ? Wares.LETTEREXCISE : ""
            };
            letterCollectionField.Behaviors.Add(new EntryLengthBehavior {MaxLength = 1});
            letterCollectionField.TextChanged += letterCollectionFieldTextChanged;
            var letterCollectionLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            letterCollectionLayout.Children.Add(letterCollection);
            letterCollectionLayout.Children.Add(letterCollectionField);

            var rateCollection = new Label()
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 0, 0, 255),
                FontSize = 14,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Text = "Ставка (%)",
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.StartAndExpand
            };
            // The excise rate uses the same -1 convention as the VAT rate, but HeaderButtonClick
            // checks it only against Store, not against a fixed set of rates.
            rateCollectionField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "0",
                WidthRequest = 150,
                Text = Wares != null && Wares.LETTEREXCISE_PRC >= 0 ? Wares.LETTEREXCISE_PRC.ToString() : "",
                Keyboard = Keyboard.Numeric
            };
            rateCollectionField.TextChanged += rateCollectionFieldTextChanged;
            var rateCollectionLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(0, 5)
            };
            rateCollectionLayout.Children.Add(rateCollection);
            rateCollectionLayout.Children.Add(rateCollectionField);

            // The tap pushes NomenclatureScanForm with this page without awaiting the push; the
            // page stays on the navigation stack, and OnAppearing runs again when it comes back to
            // the top.
            var iconScan = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromResource("JalvoRio.Images.scan.png")
            };
            iconScan.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(o => { Navigation.PushAsync(new NomenclatureScanForm(this)); })
            });
            // Hidden for a new product, since there is no stored record to delete yet.
            var iconDelete = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromResource("JalvoRio.Images.totrash.png"),
                IsVisible = !IsNewWares
            };
            iconDelete.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(o =>
                {
                    // Nothing happens unless the user answers Yes; any other dialog result leaves
                    // the page and Wares untouched.
                    ShowMessageYesNo("Увага!",
                        "Ви дійсно бажаєте видалити товар?",
                        delegate(Core.DialogResultType resultDialog, object value)
                        {
                            if (resultDialog == Core.DialogResultType.Yes)
                            {
                                ShowMask();
                                // The callback hides the mask and leaves the page whatever the
                                // error flag says. Because only an existing product shows this
                                // icon, OnBackButtonPressed then copies the snapshot back onto
                                // Wares.
                                _EnvrService.DelWares(Wares, delegate(bool error, object obj)
                                {
                                    HideMask();
                                    OnBackButtonPressed();
                                });
                            }
                        });
                })
            });
            // Sits outside the scroll view, so the scan and delete icons stay below the form
            // however long it grows.
            var imageLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(25, 0, 25, 25)
            };
            imageLayout.Children.Add(iconScan);
            imageLayout.Children.Add(iconDelete);

            // Holds every data row, with separator lines and bold captions splitting general data,
            // unit of measure, VAT and excise.
            var scrollView = new ScrollView {HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand};
            scrollView.Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10, 10, 10, 10),
                Children =
                {
                    codeLayout,
                    barCodeLayout,

                    codeUKTZLayout,
                    codeDKPPLayout,
                    exciseLabelLayout,

                    nameLayout,

                    costLayout,
                    MyHelpers.GetLine(1),
                    new Label()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 255),
                        FontSize = 14,
                        FontAttributes = FontAttributes.Bold,
                        LineBreakMode = LineBreakMode.CharacterWrap,
                        Text = "Одиниця виміру",
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    },

                    codeUnitLayout,
                    nameUnitLayout,
                    MyHelpers.GetLine(1),
                    new Label()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 255),
                        FontSize = 14,
                        FontAttributes = FontAttributes.Bold,
                        LineBreakMode = LineBreakMode.CharacterWrap,
                        Text = "ПДВ",
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    },

                    letterPdvLayout,
                    ratePdvLayout,
                    MyHelpers.GetLine(1),
                    new Label()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 255),
                        FontSize = 14,
                        FontAttributes = FontAttributes.Bold,
                        LineBreakMode = LineBreakMode.CharacterWrap,
                        Text = "Акцизний збір",
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    },

                    letterCollectionLayout,
                    rateCollectionLayout
                }
            };
            #endregion

            // The title depends only on IsNewWares, which cannot change after construction.
            PageTitle = IsNewWares
                ? Language.POSTerminal.Menu.AddItem
                : Language.POSTerminal.Menu.WaresInfo;

            // The scroll view sits above the icon bar inside this vertical stack.
            PageContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 0, 0, 0),

                Children =
                {
                    scrollView,
                    imageLayout
                }
            };

            // Sets the save button's first state from the loaded record; an existing record with
            // code, name and a positive price shows it at once.
            SetHeaderVisible();
        }
        
        protected override void OnAppearing()
        {
            // Cleared before base.OnAppearing runs, on every appearance including a return from
            // the scan page.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        /// <summary>
        /// Runs on a user back action and is also called directly from the delete, add and update
        /// callbacks, so every way out of the page goes through the same cleanup.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Detaches every handler first, so no later text change on this page's entries writes
            // into Wares or toggles the save button.
            Dispose();

            // Only an existing record is shared with the caller; a new one was built here, so
            // there is nothing to roll back. After a successful update WaresOldValue is Wares
            // itself, and each assignment copies a field onto itself.
            if (!IsNewWares)
            {
                Wares.CODE = WaresOldValue.CODE;
                Wares.UKTZED = WaresOldValue.UKTZED;
                Wares.DKPP = WaresOldValue.DKPP;
                Wares.BARCODE = WaresOldValue.BARCODE;
                Wares.NAME = WaresOldValue.NAME;
                Wares.UNITCD = WaresOldValue.UNITCD;
                Wares.UNITNM = WaresOldValue.UNITNM;
                Wares._PRICE = WaresOldValue._PRICE;
                Wares.LETTER = WaresOldValue.LETTER;
                Wares.LETTER_PRC = WaresOldValue.LETTER_PRC;
                Wares.LETTEREXCISE = WaresOldValue.LETTEREXCISE;
                Wares.LETTEREXCISE_PRC = WaresOldValue.LETTEREXCISE_PRC;
                Wares.ExciseLabel = WaresOldValue.ExciseLabel;
                Wares.ExciseLabelNotEmpty = WaresOldValue.ExciseLabelNotEmpty;
            }

            // Hands over to the base back handling after the cleanup and returns its result.
            return base.OnBackButtonPressed();
        }

        /// <summary>
        ///     Освобождаем ресурсы
        /// </summary>
        public void Dispose()
        {
            // Undoes each subscription made in SetView: twelve TextChanged handlers and the
            // checkbox handler. It dereferences every field, so it can only run after SetView has
            // built them.
            codeField.TextChanged -= codeFieldTextChanged;
            barCodeField.TextChanged -= barCodeFieldTextChanged;
            codeUKTZField.TextChanged -= codeUKTZFieldTextChanged;
            codeDKPPField.TextChanged -= codeDKPPFieldTextChanged;
            nameField.TextChanged -= nameFieldTextChanged;
            codeUnitField.TextChanged -= codeUnitFieldTextChanged;
            nameUnitField.TextChanged -= nameUnitFieldTextChanged;
            costField.TextChanged -= costFieldTextChanged;
            letterPdvField.TextChanged -= letterPdvFieldTextChanged;
            ratePdvField.TextChanged -= ratePdvFieldTextChanged;
            letterCollectionField.TextChanged -= letterCollectionFieldTextChanged;
            rateCollectionField.TextChanged -= rateCollectionFieldTextChanged;
            exciseLabelCheckBox.CheckedChanged -= OnCheckBoxCheckedChanged;
        }

        /// <summary>
        /// Keeps the trimmed text only when it parses to a long above zero. " 42 " is stored as
        /// "42", while "0", "-3", "abc", empty text and "99999999999999999999" (past the long
        /// range) all set CODE to null, which hides the save button.
        /// </summary>
        private void codeFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!long.TryParse(e.NewTextValue?.Trim(), out var n) || n <= 0)
                Wares.CODE = null;
            else
                Wares.CODE = e.NewTextValue?.Trim();
            SetHeaderVisible();
        }

        /// <summary>
        /// Stores the trimmed text as typed, or null when the new text is null; the format is
        /// checked only at save.
        /// </summary>
        private void codeUKTZFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            Wares.UKTZED = e.NewTextValue?.Trim();
            SetHeaderVisible();
        }

        /// <summary>
        /// Same as UKTZED: any text is kept here, and the format check is left to
        /// HeaderButtonClick.
        /// </summary>
        private void codeDKPPFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            Wares.DKPP = e.NewTextValue?.Trim();
            SetHeaderVisible();
        }

        /// <summary>
        /// Same rule as the code field, but the stored value is the trimmed text, not the parsed
        /// number, so "0001" stays "0001" rather than becoming "1".
        /// </summary>
        private void barCodeFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!long.TryParse(e.NewTextValue?.Trim(), out var n) || n <= 0)
                Wares.BARCODE = null;
            else
                Wares.BARCODE = e.NewTextValue?.Trim();
            SetHeaderVisible();
        }

        /// <summary>
        /// Whitespace-only input trims to "", which SetHeaderVisible treats as a missing name.
        /// </summary>
        private void nameFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            Wares.NAME = e.NewTextValue?.Trim();
            SetHeaderVisible();
        }

        /// <summary>
        /// The unit code is stored unchecked; the 1 to 5 digit rule is enforced at save.
        /// </summary>
        private void codeUnitFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            Wares.UNITCD = e.NewTextValue?.Trim();
            SetHeaderVisible();
        }

        /// <summary>
        /// The unit name takes no part in validation or save-button visibility; it is only trimmed
        /// and stored.
        /// </summary>
        private void nameUnitFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            Wares.UNITNM = e.NewTextValue?.Trim();
            SetHeaderVisible();
        }

        /// <summary>
        /// Convert.ToDecimal uses the current culture, so whether "12.50" or "12,50" parses depends
        /// on the device settings. Math.Abs turns "-12.5" into 12.5. Any parse failure or empty
        /// text gives 0, which hides the save button.
        /// </summary>
        private void costFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.NewTextValue))
                try
                {
                    Wares._PRICE = Math.Abs(Convert.ToDecimal(e.NewTextValue));
                }
                catch
                {
                    Wares._PRICE = 0;
                }
            else
                Wares._PRICE = 0;
            SetHeaderVisible();
        }

        private void letterPdvFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // "?." stops the whole chain on null, so a null text stores null rather than throwing
            // in ToUpper.
            Wares.LETTER = e.NewTextValue?.Trim().ToUpper();
            SetHeaderVisible();
        }

        /// <summary>
        /// Empty or unparseable text gives -1, meaning no rate. "-7" becomes 7 through Math.Abs,
        /// and "7.5" is kept as 7.5 but is later rejected because it is not 0, 7, 14 or 20.
        /// </summary>
        private void ratePdvFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.NewTextValue))
                try
                {
                    Wares.LETTER_PRC = Math.Abs(Convert.ToDecimal(e.NewTextValue));
                }
                catch
                {
                    Wares.LETTER_PRC = -1;
                }
            else
                Wares.LETTER_PRC = -1;
            SetHeaderVisible();
        }

        private void letterCollectionFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // Upper-cased like the VAT letter, so the Store lookups at save always receive an
            // upper-case letter.
            Wares.LETTEREXCISE = e.NewTextValue?.Trim().ToUpper();
            SetHeaderVisible();
        }

        private void rateCollectionFieldTextChanged(object sender, TextChangedEventArgs e)
        {
            // Same parsing as the VAT rate: empty or unparseable text gives -1, and a negative
            // number is made positive.
            if (!string.IsNullOrWhiteSpace(e.NewTextValue))
                try
                {
                    Wares.LETTEREXCISE_PRC = Math.Abs(Convert.ToDecimal(e.NewTextValue));
                }
                catch
                {
                    Wares.LETTEREXCISE_PRC = -1;
                }
            else
                Wares.LETTEREXCISE_PRC = -1;
            SetHeaderVisible();
        }

        private void OnCheckBoxCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // Reads the checkbox itself rather than e.Value; both hold the new state when the
            // event fires.
            Wares.ExciseLabelNotEmpty = exciseLabelCheckBox.IsChecked;
        }

        /// <summary>
        ///     Обработка кнопки
        /// </summary>
        protected override void HeaderButtonClick()
        {
            // The base handler runs before any check, so whatever it does happens even when a
            // check below stops the save.
            base.HeaderButtonClick();

            // A product may carry a UKTZED code or a DKPP code, not both; filling both stops the
            // save before either format is checked.
            if (!string.IsNullOrWhiteSpace(Wares.UKTZED) && !string.IsNullOrWhiteSpace(Wares.DKPP))
            {
                ShowMessage("Увага!",
                    "Одночасне заповнення кодів 'УКТЗЕД' та 'ДКПП' неприпустиме");
                return;
            }

            //Exceptions for UKTZD code
            if (!string.IsNullOrWhiteSpace(Wares.UKTZED))
            {
                // Whole string of 1 to 10 digits: "1234567890" passes, while "12345678901" and "12
                // 34" are rejected.
                var uktzedReg = new Regex(@"^[\d]{1,10}$");
                if (!uktzedReg.IsMatch(Wares.UKTZED))
                {
                    ShowMessage("Увага!", "Некоректний код 'УКТЗЕД'");
                    return;
                }
            }

            //Exceptions for DKPP code
            if (!string.IsNullOrWhiteSpace(Wares.DKPP))
            {
                // Accepts three shapes of two-digit groups: "01.11.11-00" with optional ".d" or
                // ".dd" tails such as "01.11.11-00.1", "01.11.11" with optional "-d" or "-dd"
                // tails, or "01.11" with optional ".d" or ".dd" tails such as "01.11.1". "0111"
                // matches none.
                var dkppReg = new Regex(@"^(([\d]{2}\.[\d]{2}\.[\d]{2}-[\d]{2}(\.[\d]{1,2})*)|([\d]{2}\.[\d]{2}\.[\d]{2}(-[\d]{1,2})*)|([\d]{2}\.[\d]{2}(\.[\d]{1,2})*))$");
                if (!dkppReg.IsMatch(Wares.DKPP))
                {
                    ShowMessage("Увага!", "Некоректний формат кода 'ДКПП'");
                    return;
                }
            }

            //UnitCode code control
            if (!string.IsNullOrWhiteSpace(Wares.UNITCD))
            {
                // Same limit as the entry's MaxLength, but also rejects non-digits such as "12a".
                var unitCodeReg = new Regex(@"^[\d]{1,5}$");
                if (!unitCodeReg.IsMatch(Wares.UNITCD))
                {
                    ShowMessage("Увага!", "Некоректний код одиниці виміру");
                    return;
                }
            }

            //Exceptions for excise label
            if (exciseLabelCheckBox.IsChecked && string.IsNullOrWhiteSpace(Wares.UKTZED))
            {
                // Reads the checkbox directly, not Wares.ExciseLabelNotEmpty; the two match while
                // the handler is attached.
                ShowMessage("Увага!",
                    "Для  товару, що має марку акцизного податку,  необхідно зазначити код 'УКТЗЕД'.");
                return;
            }

            // letters and excises iterations
            if (Wares.LETTER_PRC >= 0 || !string.IsNullOrWhiteSpace(Wares.LETTER))
            {
                // Runs when either a VAT letter or a VAT rate is given. A letter with the -1 rate
                // fails here too, since -1 is not in the set, so letter "A" with an empty rate
                // shows this message.
                if (Wares.LETTER_PRC != 0 && Wares.LETTER_PRC != 7 && Wares.LETTER_PRC != 14 && Wares.LETTER_PRC != 20)
                {
                    ShowMessage("Увага!",
                        "Ставка ПДВ повинна бути 0, 7, 14 або 20%");
                    return;
                }
            }

            if (Wares.LETTER_PRC >= 0 && !string.IsNullOrWhiteSpace(Wares.LETTER))
            {
                // A negative result from Store is treated as "letter not used yet". If "A" is
                // already stored with 20 and the user enters 7, the save stops; with 20 it passes
                // on.
                var taxPrc = Store.GetTaxPrc(Wares.LETTER);
                if (taxPrc >= 0)
                {
                    if (!Wares.LETTER_PRC.Equals(taxPrc))
                    {
                        ShowMessage("Увага!",
                            $"Літера '{Wares.LETTER}' використовується для 'ПДВ {taxPrc}%'");
                        return;
                    }
                }

                // A VAT letter must not already serve as an excise letter, whatever its rate, so
                // the two letter sets stay apart.
                var excisePrc = Store.GetExcisePrc(Wares.LETTER);
                if (excisePrc >= 0)
                {
                    ShowMessage("Увага!",
                        $"Літера '{Wares.LETTER}' використовується для 'акцизу {excisePrc}%'");
                    return;
                }
            }

            if (Wares.LETTEREXCISE_PRC >= 0 && !string.IsNullOrWhiteSpace(Wares.LETTEREXCISE))
            {
                // Mirror of the VAT checks: an excise letter must keep its stored excise rate and
                // must not already be a VAT letter.
                var excisePrc = Store.GetExcisePrc(Wares.LETTEREXCISE);
                if (excisePrc >= 0)
                {
                    if (!Wares.LETTEREXCISE_PRC.Equals(excisePrc))
                    {
                        ShowMessage("Увага!",
                            $"Літера '{Wares.LETTEREXCISE}' використовується для 'акцизу {excisePrc}%'");
                        return;
                    }
                }

                var taxPrc = Store.GetTaxPrc(Wares.LETTEREXCISE);
                if (taxPrc >= 0)
                {
                    ShowMessage("Увага!",
                        $"Літера '{Wares.LETTEREXCISE}' використовується для 'ПДВ {taxPrc}%'");
                    return;
                }
            }

            // New products skip the snapshot logic and go through AddWares; existing ones go
            // through UpdWares.
            if (IsNewWares)
            {
                // BARCODE can be null here when the field is empty or not a positive number; that
                // value is passed to Store unchanged.
                if (!Store.CheckUniqBarCode(Wares.BARCODE))
                {
                    ShowMessage("Увага!", "Товар з таким штрих-кодом вже існує ");
                    return;
                }

                // The mask is shown before the scan; the else branch below and the AddWares
                // callback each hide it again.
                ShowMask();
                var containsWares = false;
                // A null list is treated as holding no products. The match is plain string
                // equality on CODE, so "042" and "42" count as different codes.
                if (POSTerminalService.NomenclatureWares != null)
                {
                    foreach (var w in POSTerminalService.NomenclatureWares)
                        if (w.CODE == Wares.CODE)
                        {
                            containsWares = true;
                            break;
                        }
                }

                // The add goes ahead only when no listed product has the same code.
                if (!containsWares)
                {
                    // A store error keeps the page open with the entered values and tells the
                    // user. OnBackButtonPressed skips the restore for a new product, so the object
                    // is left as it was sent.
                    _EnvrService.AddWares(Wares, delegate(bool error, object obj)
                    {
                        // The mask is hidden first, so it goes away on both the error path and the
                        // success path.
                        HideMask();
                        if (error)
                        {
                            ShowMessage("Помилка!", "Товар не збережено");
                            return;
                        }
                        // Leaves the page only after a successful add; because IsNewWares is true,
                        // OnBackButtonPressed restores nothing.
                        OnBackButtonPressed();
                    });
                }
                else
                {
                    HideMask();
                    // The mask shown above is hidden before the message, since no service call was
                    // made.
                    ShowMessage("Увага!", Language.POSTerminal.Menu.TheGoodsAreAlreadyOnTheListOfItems);
                }
            }
            else
            {
                // The existing-product check also passes the product's code to Store along with
                // the barcode.
                if (!Store.CheckUniqBarCode(Wares.BARCODE, Wares.CODE))
                {
                    ShowMessage("Увага!", "Товар з таким штрих-кодом вже існує ");
                    return;
                }

                ShowMask();
                _EnvrService.UpdWares(Wares, delegate(bool error, object obj)
                {
                    // A store error keeps the page and the snapshot, so leaving the page rolls
                    // the shared object back to the stored values.
                    if (error)
                    {
                        HideMask();
                        ShowMessage("Помилка!", "Товар не збережено");
                        return;
                    }
                    // After a successful update the snapshot becomes the Wares reference itself,
                    // so the restore in OnBackButtonPressed copies each field onto itself and the
                    // saved values stay.
                    WaresOldValue = Wares;
                    HideMask();
                    OnBackButtonPressed();
                });
            }
        }

        /// <summary>
        ///     Управление видимостью кнопки
        /// </summary>
        public void SetHeaderVisible()
        {
            // Starts from true, and any failed rule below turns it off, so all rules must hold.
            // Code "5", name "Tea" and price 0 give a hidden button; the same record at price 10
            // shows it.
            var visible = true;

            if (string.IsNullOrWhiteSpace(Wares.CODE)) visible = false;

            if (string.IsNullOrWhiteSpace(Wares.NAME)) visible = false;

            if (Wares._PRICE <= 0) visible = false;

            // A letter and its rate must be set together or left empty together. Letter "A" with
            // an empty rate (-1) hides the button.
            if (!string.IsNullOrWhiteSpace(Wares.LETTER) && Wares.LETTER_PRC < 0) visible = false;

            // The other half of that rule: an empty letter with rate 0 also hides it, because 0
            // counts as entered.
            if (string.IsNullOrWhiteSpace(Wares.LETTER) && Wares.LETTER_PRC >= 0) visible = false;

            // The same pairing rule for the excise letter and rate; letter "B" with rate 14 keeps
            // the button visible.
            if (!string.IsNullOrWhiteSpace(Wares.LETTEREXCISE) && Wares.LETTEREXCISE_PRC < 0) visible = false;

            if (string.IsNullOrWhiteSpace(Wares.LETTEREXCISE) && Wares.LETTEREXCISE_PRC >= 0) visible = false;

            // Called from every text handler and from SetView, so the button follows each
            // keystroke; the checkbox state and field formats do not affect it.
            SetHeaderButtonVisible(visible);
        }
    }
}
