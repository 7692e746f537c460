/*
 * Shows the wares of the check held by a NewCheckForm as a list, with a line per ware, a closing
 * total line, an optional fiscal check number entry and buttons to clear the list or start
 * scanning. SetDataView rebuilds the rows from the page's WaresList and must be called again
 * whenever that list changes, because the rows are a separate collection. Taps on a ware, the scan
 * button and the clear button do not edit anything here. They write the chosen ware or a new view
 * mode back to the page, which owns the check data. Dispose detaches the selection handler.
 */
using JalvoRio.Forms;
using JalvoRio.Helpers;
using JalvoRio.Model;
using Logic.POSTerminal;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace JalvoRio.Views.POSTerminal
{
    /// <summary>
    /// Список товарів чеку
    /// </summary>
    public class WaresListView : ContentView
    {
        /// <summary>
        /// Owning page whose WaresList, CurentWare, viewMode and dialogs this view reads and
        /// drives.
        /// </summary>
        private readonly NewCheckForm PageForm;
        /// <summary>
        /// Entry for the fiscal check number; it is visible only if the page was an expense check
        /// when this view was built.
        /// </summary>
        public Entry checkNum;
        public ListView WaresList;
        /// <summary>
        /// Rows actually bound to the list; SetDataView replaces this instance rather than clearing
        /// it.
        /// </summary>
        public ObservableCollection<MyMenuItem> WaresListSource = new ObservableCollection<MyMenuItem>();

        public WaresListView(NewCheckForm page)
        {
            PageForm = page;
            checkNum = new Entry()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                TextColor = Color.FromRgba(0, 122, 255, 255),
                HeightRequest = 40,
                HorizontalTextAlignment = TextAlignment.End,
                Placeholder = "Номер фіскального чеку",
                WidthRequest = 50,
                Text = "",
                IsVisible = PageForm.IsExpense
            };
            WaresList = new ListView()
            {
                VerticalOptions = LayoutOptions.Start,
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    Label resNum = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.StartAndExpand,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 20
                    };
                    // The total row shows the item's Title and Sum in large bold text.
                    resNum.SetBinding(Label.TextProperty, "Title");

                    Label TotalSum = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.End,
                        TextColor = Color.FromRgba(0, 122, 255, 255),
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 20
                    };
                    TotalSum.SetBinding(Label.TextProperty, "Sum");

                    Label label = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontSize = 15,
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    label.SetBinding(Label.TextProperty, "Title");

                    Label label1 = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 122, 255, 255),
                        FontSize = 13,
                        LineBreakMode = LineBreakMode.TailTruncation
                    };
                    label1.SetBinding(Label.TextProperty, "Subtitle");
                    Label label2 = new Label
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 122, 255, 255),
                        FontSize = 14,
                        LineBreakMode = LineBreakMode.NoWrap,
                        MinimumWidthRequest = 150
                    };
                    label2.SetBinding(Label.TextProperty, "Sum");
                    StackLayout itemRow = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = new Thickness(0, 0, 0, 0),
                        Orientation = StackOrientation.Horizontal,
                        Children = {
                            new StackLayout{VerticalOptions=LayoutOptions.Center, HorizontalOptions=LayoutOptions.StartAndExpand, Spacing=0, Padding=new Thickness(5,0),
                                Children = {
                                    label,label1
                                }
                            },
                            label2,
                            new Image{Source = ImageSource.FromResource("JalvoRio.Images.detail.png"),
                                    Aspect = Aspect.AspectFit, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center, HeightRequest=17}
                        }
                    };
                    // Ware row is hidden for the total item, whose IsItem is left false.
                    itemRow.SetBinding(StackLayout.IsVisibleProperty, "IsItem");

                    StackLayout totalRow = new StackLayout
                    {
                        Padding = new Thickness(5, 10),
                        Orientation = StackOrientation.Horizontal,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Start,
                        Children = {
                              resNum,
                              TotalSum
                        }
                    };
                    totalRow.SetBinding(StackLayout.IsVisibleProperty, "IsTotal");

                    // Divider line under each ware; it is hidden on the total row so no line
                    // follows the total.
                    ContentView contentView = MyHelpers.GetLine(1);
                    contentView.SetBinding(ContentView.IsVisibleProperty, "IsItem");
                    ViewCell viewCell = new ViewCell { Height = 55 };
                    viewCell.View = new StackLayout { BackgroundColor = Color.FromHex("#FFffffff"), Spacing = 3, Padding = new Thickness(10, 0), Orientation = StackOrientation.Vertical, Children = { totalRow, itemRow, contentView } };
                    return viewCell;
                })
            };
            // Binds the initial empty collection; SetDataView later swaps in a new one.
            WaresList.ItemsSource = WaresListSource;
            WaresList.ItemSelected += OnSelectedItem;
            WaresList.BackgroundColor = Color.FromHex("#FFffffff");

            var deletelist = new Image
            {
                Source = ImageSource.FromResource("JalvoRio.Images.totrash.png"),
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            deletelist.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(deletelist_Clicked) });

            var scanbutton = new Image
            {
                Source = ImageSource.FromResource("JalvoRio.Images.addproduct.png"),
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };
            scanbutton.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(scanbutton_Clicked) });

            StackLayout buttonsstack = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 0, 0, 25),
                Children = { deletelist, scanbutton }
            };
            StackLayout headerstack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = { checkNum, WaresList, buttonsstack }
            };
            Content = headerstack;
        }

        /// <summary>
        /// Turns a tap on a ware into an edit request on the page instead of keeping a visible
        /// selection.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ListView lv = (ListView)sender;
            // Clearing the selection makes the control raise ItemSelected again with a null item,
            // which the null check below ignores; it also lets the same row be tapped again.
            lv.SelectedItem = null;
            MyMenuItem selectedItem = e.SelectedItem as MyMenuItem;
            if (selectedItem != null)
            {
                // Only ware rows carry a CHECKBODY in Item, so tapping the total row does nothing.
                if (selectedItem.Item is CHECKBODY ware)
                {
                    PageForm.CurentWare = ware;
                    // Hands the tapped ware to the page and switches it to its ware editing mode.
                    PageForm.viewMode = NewCheckForm.TypeView.EditWares;
                }
            }
        }

        /// <summary>
        /// Rebuilds every row from PageForm.WaresList and adds a total row after them when there is
        /// at least one ware.
        /// </summary>
        public void SetDataView()
        {
            decimal TotalSum = 0;    //Загальна сума документа
            // A fresh collection is built, so the list only shows it after ItemsSource is
            // reassigned below.
            WaresListSource = new ObservableCollection<MyMenuItem>();
            if (PageForm.WaresList != null)
            {
                foreach (var ware in PageForm.WaresList)
                {
                    // Sum is the line amount times price, rounded to 2 places away from zero and
                    // formatted with a dot, e.g. 3 × 12.345 = 37.035 gives "37.04"; the subtitle
                    // shows price and quantity.
                    WaresListSource.Add(new MyMenuItem { Title = ware.NAME, Subtitle = ware._PRICECHECK.ToString() + " грн. х " + ware.AMOUNT, Sum = Math.Round(ware._AMOUNT * ware._PRICECHECK, 2, MidpointRounding.AwayFromZero).ToString("F2", System.Globalization.CultureInfo.InvariantCulture), Item = ware, IsItem = true });
                    // The total adds the already rounded line sums, so it always equals the sum of
                    // the displayed lines.
                    TotalSum += Math.Round(ware._AMOUNT * ware._PRICECHECK, 2, MidpointRounding.AwayFromZero);
                }
                // The total row is added only when at least one ware was added, so an empty check
                // shows no total.
                if (WaresListSource.Count > 0)
                {
                    WaresListSource.Add(new MyMenuItem { Id = 0, Title = "Сума".ToUpper(), Sum = TotalSum.ToString("F2", System.Globalization.CultureInfo.InvariantCulture), IsTotal = true });
                }
                WaresList.ItemsSource = WaresListSource;
            }
        }

        /// <summary>
        /// Detaches the selection handler added in the constructor.
        /// </summary>
        public void Dispose()
        {
            WaresList.ItemSelected -= OnSelectedItem;
        }

        /// <summary>
        /// Asks for confirmation and, on Yes, empties the whole check and leaves the page.
        /// </summary>
        private void deletelist_Clicked(object o)
        {
            PageForm.ShowMessageYesNo("Увага!", "Ви дійсно бажаєте видалити весь список товарів?", async (Core.DialogResultType resultDialog, object value) =>
            {
                if (resultDialog == Core.DialogResultType.Yes)
                {
                    // The form is marked disabled before the list is cleared and the page is
                    // disposed and popped off the navigation stack.
                    PageForm.IsDisabledForm = true;
                    PageForm.WaresList.Clear();
                    PageForm.Dispose();
                    await Navigation.PopAsync();
                }
            });
        }

        /// <summary>
        /// Switches the page to its mode for scanning wares into the list; the scanning itself is
        /// left to the page.
        /// </summary>
        private void scanbutton_Clicked(object o)
        {
            PageForm.viewMode = NewCheckForm.TypeView.ScanStartToList;
        }
    }
}
