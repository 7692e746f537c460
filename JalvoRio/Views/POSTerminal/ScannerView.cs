/*
 * Lets a point-of-sale user pick a product for a new check in one of two ways: by scanning a
 * barcode with the camera, or by typing part of a name or barcode into two autocomplete fields.
 * Both paths look the product up in POSTerminalService.NomenclatureWares. Either way the owning
 * NewCheckForm's CurentWare is set with amount 1 and check price equal to its price, and the
 * form's viewMode moves from ScanStart to AddWares, or otherwise to AddWaresToList. The form's
 * IsDisabledForm flag works as a shared lock: a scan is handled only while the flag is false, and
 * focusing or typing in a field sets it true. The constructor builds the scanner grid before
 * calling BuildView, which creates the fields and the list that every other handler touches.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Core;
using Core.Events;
using JalvoRio.Forms;
using JalvoRio.Helpers;
using JalvoRio.Model;
using Logic.POSTerminal;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace JalvoRio.Views.POSTerminal
{
    public class ScannerView : ContentView
    {
        /// <summary>
        /// Owning form whose mask, messages, IsDisabledForm flag, CurentWare and viewMode this view
        /// reads and changes.
        /// </summary>
        private readonly NewCheckForm PageForm;
        public Grid grid;
        public ZXingScannerView zxing;
        public ZXingDefaultOverlay overlay;
        /// <summary>
        /// Set true for one second after either field loses focus, then reset by a one-shot timer;
        /// this view only writes it.
        /// </summary>
        public bool IsAutocomplite;
        public ListView SearchResultList;
        public Components.Autocomplete NameAutocompleteField;
        public Components.Autocomplete CodeAutocompleteField;
        /// <summary>
        /// Replaced with a new collection on each search rather than cleared, so
        /// SearchResultList.ItemsSource must be reassigned after every rebuild.
        /// </summary>
        private ObservableCollection<MyMenuItem> SearchResultSource;

        public ScannerView(NewCheckForm page)
        {
            PageForm = page;

            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;

            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // Scan results are handled in OnScan, which posts all of its work to the main thread.
            zxing.OnScanResult += OnScan;

            overlay = new ZXingDefaultOverlay
            {
                TopText = "Тримайте телефон над кодом товару",
                BottomText = "Сканування відбудеться автоматично",
                ShowFlashButton = true
            };
            // Bindings inside the overlay resolve against the overlay's own properties.
            overlay.BindingContext = overlay;
            overlay.FlashButtonClicked += FlashClick;

            grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            // The overlay is added after the scanner so it sits on top of the camera image in the
            // same grid cell.
            grid.Children.Add(zxing);
            grid.Children.Add(overlay);

            // Must follow the grid setup, because BuildView places grid into Content.
            BuildView();

            // Starts the camera preview and barcode decoding together; OnScan switches decoding
            // off and on again around each result.
            zxing.IsScanning = true;
            zxing.IsAnalyzing = true;
        }

        /// <summary>
        /// Rebuilds both autocomplete fields and the result list from scratch. Handlers are first
        /// removed from the old controls so discarded controls no longer drive this view.
        /// OnSelectedItem calls this again to return to empty fields after a pick.
        /// </summary>
        public void BuildView()
        {
            if (NameAutocompleteField != null)
            {
                NameAutocompleteField.TextChanged -= NameAutocompleteTextChanged;
                NameAutocompleteField.OnFocus -= NameAutocompleteFocused;
                NameAutocompleteField.Dispose();
                NameAutocompleteField = null;
            }
            if (CodeAutocompleteField != null)
            {
                CodeAutocompleteField.TextChanged -= CodeAutocompleteTextChanged;
                CodeAutocompleteField.OnFocus -= CodeAutocompleteFocused;
                CodeAutocompleteField.Dispose();
                CodeAutocompleteField = null;
            }
            if (SearchResultList != null)
            {
                SearchResultList.ItemSelected -= OnSelectedItem;
                // The old list is only unhooked and dropped, not disposed.
                SearchResultList = null;
            }

            SearchResultSource = new ObservableCollection<MyMenuItem>();
            SearchResultList = new ListView()
            {
                SeparatorVisibility = SeparatorVisibility.None,
                IsVisible = false,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    var Icon = new Image
                    {
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        HeightRequest = 15,
                        WidthRequest = 15,
                    };
                    // Icon is swapped between the active and inactive radio images in
                    // OnSelectedItem, and the row refreshes through item.OnPropertyChanged.
                    Icon.SetBinding(Image.SourceProperty, "Icon");

                    var Title = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontSize = 16
                    };
                    Title.SetBinding(Label.TextProperty, "Title");

                    var SubTitle = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 200),
                        FontSize = 12,
                        LineBreakMode= LineBreakMode.TailTruncation,
                    };

                    SubTitle.SetBinding(Label.TextProperty, "Subtitle");

                    var Price = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 122, 255, 255),
                        FontSize = 14
                    };

                    // Sum is filled from the ware's PRICE by both search methods.
                    Price.SetBinding(Label.TextProperty, "Sum");

                    var stackLayout = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = 0,
                        Orientation = StackOrientation.Horizontal,
                        Children = {
                            Icon,
                            new StackLayout
                            {
                                VerticalOptions = LayoutOptions.Center,
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                Spacing = 0,
                                Padding = new Thickness(10, 0),
                                Children = {
                                    Title,
                                    SubTitle
                                }
                            },
                            Price
                        }
                    };

                    return MyHelpers.GetViewCell(stackLayout);
                })
            };

            SearchResultList.ItemsSource = SearchResultSource;
            SearchResultList.ItemSelected += OnSelectedItem;
            SearchResultList.BackgroundColor = Color.FromHex("#FFffffff");

            NameAutocompleteField = new Components.Autocomplete
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                CountCharsStartAutocomplite = 1
            };
            NameAutocompleteField.TextChanged += NameAutocompleteTextChanged;
            NameAutocompleteField.Entry.Placeholder = "Введіть найменування";
            NameAutocompleteField.OnFocus += NameAutocompleteFocused;

            CodeAutocompleteField = new Components.Autocomplete
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                CountCharsStartAutocomplite = 1
            };
            CodeAutocompleteField.TextChanged += CodeAutocompleteTextChanged;
            CodeAutocompleteField.OnFocus += CodeAutocompleteFocused;
            CodeAutocompleteField.InfoImage.Source = ImageSource.FromResource($"JalvoRio.Images.Components.barcode.png");
            CodeAutocompleteField.Entry.Placeholder = "Введіть штрих-код";
            // Only the keyboard is numeric; matching in SetCodeSearchList is still a string prefix
            // comparison.
            CodeAutocompleteField.Entry.Keyboard = Keyboard.Numeric;

            var container = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                Spacing = 10,
                Children = {
                    NameAutocompleteField,
                    CodeAutocompleteField,
                }
            };

            // Order matters: fields on top, results list in the middle, scanner at the bottom. The
            // focus handlers hide the scanner grid so the list can use its space.
            Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    container,
                    SearchResultList,
                    grid
                }
            };
        }

        private void FlashClick(Button sender, EventArgs e)
        {
            // Flips the torch state on each press of the overlay's flash button.
            zxing.IsTorchOn = !zxing.IsTorchOn;
        }

        private void OnScan(ZXing.Result result)
        {
            // All handling runs on the main thread because it changes views and form state.
            Device.BeginInvokeOnMainThread(() =>
            {
                // While the form is disabled (a scan is already in progress, a field is focused,
                // or a message is waiting), new results are dropped.
                if (!PageForm.IsDisabledForm)
                {
                    PageForm.ShowMask();
                    // Decoding is stopped and the flag set before the lookup, so repeated frames
                    // of the same code cannot start a second lookup.
                    zxing.IsAnalyzing = false;
                    PageForm.IsDisabledForm = true;

                    var barcode = result.Text;
                    if (string.IsNullOrWhiteSpace(barcode))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            PageForm.HideMask();
                            // Scanning stays blocked until the user dismisses this message; its
                            // callback turns decoding back on and clears the flag.
                            PageForm.ShowMessage("Увага!", "Неможливо розпізнати штрих-код, спробуйте ще.", (e, o) =>
                            {
                                zxing.IsAnalyzing = true;
                                PageForm.IsDisabledForm = false;
                            });
                        });
                        return;
                    }

                    CHECKBODY ware = null;
                    // With no nomenclature loaded, ware stays null and the user gets the "not
                    // found" message.
                    if (POSTerminalService.NomenclatureWares != null)
                    {
                        foreach (var item in POSTerminalService.NomenclatureWares)
                        {
                            // The first product whose barcode matches wins, and later duplicates
                            // are ignored. Products with a blank barcode never match. The stored
                            // barcode and the scanned text are both upper-cased before the exact
                            // comparison.
                            if (!string.IsNullOrWhiteSpace(item.BARCODE) && item.BARCODE.ToUpper() == barcode.ToUpper())
                            {
                                ware = item;
                                break;
                            }
                        }
                    }

                    if (ware == null)
                    {
                        PageForm.HideMask();
                        // Same recovery as the unreadable case: decoding and the flag are restored
                        // only from the message callback.
                        PageForm.ShowMessage("Увага!", "Товар не знайдено, спробуйте ще.", (e, o) =>
                        {
                            zxing.IsAnalyzing = true;
                            PageForm.IsDisabledForm = false;
                        });
                        return;
                    }

                    // On success the flag is released but decoding stays off here.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        zxing.IsAnalyzing = false;
                        PageForm.HideMask();
                        PageForm.IsDisabledForm = false;
                        PageForm.CurentWare = ware;
                        // Every picked ware starts at quantity 1 with the check price copied from
                        // the list price; for example, _PRICE 25.50 gives _PRICECHECK 25.50.
                        PageForm.CurentWare._AMOUNT = 1;
                        PageForm.CurentWare._PRICECHECK = PageForm.CurentWare._PRICE;

                        // Only ScanStart goes to AddWares; any other current mode goes to
                        // AddWaresToList.
                        if (PageForm.viewMode == NewCheckForm.TypeView.ScanStart)
                            PageForm.viewMode = NewCheckForm.TypeView.AddWares;
                        else PageForm.viewMode = NewCheckForm.TypeView.AddWaresToList;
                    });
                }
            });
        }

        /// <summary>
        /// e is true when the field gains focus and false when it loses it.
        /// </summary>
        private void NameAutocompleteFocused(object sender, bool e)
        {
            if (e)
            {
                // While typing a name, the scanner and the barcode field are hidden so only the
                // name search and its results show.
                grid.IsVisible = false;
                CodeAutocompleteField.IsVisible = false;

                if (NameAutocompleteField != null)
                    SearchResultList.IsVisible = !string.IsNullOrWhiteSpace(NameAutocompleteField.Text);

                // Setting the flag makes OnScan ignore any codes the camera still sees while the
                // user types.
                PageForm.IsDisabledForm = true;

                // Re-running the search on refocus refills the list from text left in the field.
                if (NameAutocompleteField != null && !string.IsNullOrWhiteSpace(NameAutocompleteField.Text))
                    SetNameSearchList(NameAutocompleteField.Text);
            }
            else
            {
                // StartTimer's callback returns false, so IsAutocomplite goes back to false once
                // after one second.
                IsAutocomplite = true;
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    IsAutocomplite = false;
                    return false;
                });

                // Losing focus restores the scanner and barcode field, hides results and lets
                // scans through again.
                grid.IsVisible = true;
                if (CodeAutocompleteField != null)
                    CodeAutocompleteField.IsVisible = true;
                SearchResultList.IsVisible = false;
                PageForm.IsDisabledForm = false;
            }
        }

        /// <summary>
        /// The Autocomplete control passes its current text as sender, hence the string casts.
        /// </summary>
        private void NameAutocompleteTextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing a name clears the barcode field, so only one search drives the shared result
            // list at a time.
            CodeAutocompleteField.Text = null;
            if (string.IsNullOrWhiteSpace((string)sender))
            {
                // Empty or blank text gives an empty, hidden list.
                SearchResultSource = new ObservableCollection<MyMenuItem>();
                SearchResultList.ItemsSource = SearchResultSource;
                SearchResultList.IsVisible = false;
            }
            else
            {
                SearchResultSource = new ObservableCollection<MyMenuItem>();
                SearchResultList.IsVisible = true;
                SetNameSearchList((string)sender);
                // Repeats the lock set on focus, so typing keeps scans ignored.
                PageForm.IsDisabledForm = true;
            }

            NameAutocompleteField.Animate = false;
        }

        /// <summary>
        /// Case-insensitive substring match on NAME, over all wares sorted by NAME, with Ids
        /// numbered from 1 in that order. Example: "an" against Apple, Banana, Orange gives Banana
        /// (Id 1) and Orange (Id 2). Expects NomenclatureWares to be set.
        /// </summary>
        public void SetNameSearchList(string searchStr)
        {
            SearchResultSource = new ObservableCollection<MyMenuItem>();

            var index = 0;
            foreach (var item in POSTerminalService.NomenclatureWares.OrderBy(o => o.NAME))
            {
                // Wares with a blank name are skipped.
                if (!string.IsNullOrWhiteSpace(item.NAME) && item.NAME.ToLower().Contains(searchStr.ToLower()))
                {
                    SearchResultSource.Add(
                        new MyMenuItem
                        {
                            Id = ++index,
                            Title = item.NAME,
                            Sum = item.PRICE,
                            Subtitle = item.BARCODE,
                            Item = item,
                            Icon = ImageSource.FromResource("JalvoRio.Images.Components.radio-button-noactive.png"),
                        });
                }
            }
            SearchResultList.ItemsSource = SearchResultSource;
            // With no matches the list is hidden even though the field has text.
            SearchResultList.IsVisible = SearchResultSource.Count > 0;
        }

        /// <summary>
        /// Mirrors NameAutocompleteFocused with the roles of the two fields swapped.
        /// </summary>
        private void CodeAutocompleteFocused(object sender, bool e)
        {
            if (e)
            {
                grid.IsVisible = false;
                NameAutocompleteField.IsVisible = false;

                SearchResultList.IsVisible = !string.IsNullOrWhiteSpace(CodeAutocompleteField.Text);

                PageForm.IsDisabledForm = true;

                if (!string.IsNullOrWhiteSpace(CodeAutocompleteField.Text))
                    SetCodeSearchList(CodeAutocompleteField.Text);
            }
            else
            {
                IsAutocomplite = true;
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    IsAutocomplite = false;
                    return false;
                });

                grid.IsVisible = true;
                if (NameAutocompleteField != null)
                    NameAutocompleteField.IsVisible = true;
                SearchResultList.IsVisible = false;
                PageForm.IsDisabledForm = false;
            }
        }

        private void CodeAutocompleteTextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing a barcode clears the name field, keeping one search active at a time.
            NameAutocompleteField.Text = null;
            if (string.IsNullOrWhiteSpace((string)sender))
            {
                SearchResultSource = new ObservableCollection<MyMenuItem>();
                SearchResultList.ItemsSource = SearchResultSource;
                SearchResultList.IsVisible = false;
            }
            else
            {
                SearchResultList.IsVisible = true;
                SetCodeSearchList((string)sender);
                PageForm.IsDisabledForm = true;
            }

            CodeAutocompleteField.Animate = false;
        }

        /// <summary>
        /// Prefix match on BARCODE, ignoring case under the current culture; results are ordered by
        /// NAME, not by barcode. Example: "482" matches 4820001 but not 1482.
        /// </summary>
        public void SetCodeSearchList(string searchStr)
        {
            SearchResultSource = new ObservableCollection<MyMenuItem>();

            var index = 0;
            foreach (var item in POSTerminalService.NomenclatureWares.OrderBy(o => o.NAME))
            {
                // Wares with a blank barcode are skipped.
                if (!string.IsNullOrWhiteSpace(item.BARCODE) && item.BARCODE.StartsWith(searchStr.ToLower(), StringComparison.CurrentCultureIgnoreCase))
                {
                    SearchResultSource.Add(
                        new MyMenuItem
                        {
                            Id = ++index,
                            Title = item.NAME,
                            Sum = item.PRICE,
                            Subtitle = item.BARCODE,
                            Item = item,
                            Icon = ImageSource.FromResource("JalvoRio.Images.Components.radio-button-noactive.png"),
                        });
                }
            }
            SearchResultList.ItemsSource = SearchResultSource;

            SearchResultList.IsVisible = SearchResultSource.Count > 0;
        }

        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;

            // Setting SelectedItem to null above keeps the row selectable again; if that raises
            // ItemSelected again, SelectedItem is null and this check skips it.
            var mItem = e.SelectedItem as MyMenuItem;
            if (mItem != null && SearchResultSource != null)
            {
                // Rows are matched by Id, their position in the current result set. The chosen row
                // gets the active radio icon and every other row the inactive one.
                foreach (MyMenuItem item in SearchResultList.ItemsSource)
                {
                    if (item.Id != mItem.Id)
                        item.Icon = ImageSource.FromResource("JalvoRio.Images.Components.radio-button-noactive.png");
                    else item.Icon = ImageSource.FromResource("JalvoRio.Images.Components.radio-button-active.png");
                    item.OnPropertyChanged();
                }

                // An item that is not a CHECKBODY becomes null here.
                PageForm.CurentWare = mItem.Item as CHECKBODY;
                zxing.IsAnalyzing = false;
                PageForm.IsDisabledForm = false;
                PageForm.CurentWare._AMOUNT = 1;
                PageForm.CurentWare._PRICECHECK = PageForm.CurentWare._PRICE;
                // The list path also clears ExciseLabel; the scan path leaves it unchanged.
                PageForm.CurentWare.ExciseLabel = "";

                // Same view-mode step as a successful scan.
                if (PageForm.viewMode == NewCheckForm.TypeView.ScanStart)
                    PageForm.viewMode = NewCheckForm.TypeView.AddWares;
                else PageForm.viewMode = NewCheckForm.TypeView.AddWaresToList;

                // Replaces the fields and list with fresh empty ones, which ends this search.
                BuildView();
            }
        }

        /// <summary>
        /// Returns to the default layout: scanner and both fields visible, results hidden, both
        /// fields empty and unfocused.
        /// </summary>
        public void ClearDataView()
        {
            grid.IsVisible = true;
            CodeAutocompleteField.IsVisible = true;
            NameAutocompleteField.IsVisible = true;

            SearchResultList.IsVisible = false;
            NameAutocompleteField.Text = "";
            CodeAutocompleteField.Text = "";

            NameAutocompleteField.Unfocus();
            CodeAutocompleteField.Unfocus();
        }

        /// <summary>
        /// Removes this view's handlers from the scanner, overlay, fields and list, and disposes
        /// both autocomplete fields.
        /// </summary>
        public void Dispose()
        {
            zxing.OnScanResult -= OnScan;
            overlay.FlashButtonClicked -= FlashClick;

            NameAutocompleteField.Dispose();
            NameAutocompleteField.TextChanged -= NameAutocompleteTextChanged;
            NameAutocompleteField.OnFocus -= NameAutocompleteFocused;

            CodeAutocompleteField.Dispose();
            CodeAutocompleteField.TextChanged -= CodeAutocompleteTextChanged;
            CodeAutocompleteField.OnFocus -= CodeAutocompleteFocused;

            SearchResultList.ItemSelected -= OnSelectedItem;
        }
    }
}
