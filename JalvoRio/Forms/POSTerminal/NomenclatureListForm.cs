/*
 * Shows the wares in POSTerminalService.NomenclatureWares as a list sorted by name, with a search
 * field above it and an import, export and add toolbar below it. Each time the list is built,
 * every ware is wrapped in a MyMenuItem. That item takes its Title, Subtitle and Sum from the
 * ware's NAME, BARCODE and PRICE, and keeps the ware itself in Item. The rows are rebuilt from the
 * shared ware collection when the page appears, when the search text changes and after an import.
 * Tapping a row pushes NomenclatureEditForm with that ware, and IsDisabledForm, inherited from
 * BaseContentPage, keeps a second tap from pushing another copy until the page appears again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using JalvoRio.Components;
using JalvoRio.Helpers;
using JalvoRio.Model;
using JalvoRio.Views;

using Logic.POSTerminal;

using Xamarin.Forms;

namespace JalvoRio.Forms.POSTerminal
{
    public class NomenclatureListForm : BaseContentPage
    {
        /// <summary>
        /// The list control. Its ItemsSource is replaced with a new collection on each rebuild,
        /// rather than items being added to or removed from the bound collection.
        /// </summary>
        private ListView NomenclatureListView;
        private Autocomplete NameAutocompleteField;
        /// <summary>
        /// Holds the rows last given to the list; each rebuild assigns a fresh collection both here
        /// and to ItemsSource.
        /// </summary>
        private ObservableCollection<MyMenuItem> NomenclatureSource;

        /// <summary>
        /// Only the controls are built here; the rows are first filled in OnAppearing.
        /// </summary>
        public NomenclatureListForm()
        {
            SetView();
        }

        /// <summary>
        /// Установка позиции
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButtonVisible(true);

            NameAutocompleteField = new Autocomplete()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                CountCharsStartAutocomplite = 1,
            };
            // Each text change rebuilds the list from the full ware collection, not from the rows
            // already shown, so deleting characters widens the result again.
            NameAutocompleteField.TextChanged += NameAutocompleteTextChanged;
            NameAutocompleteField.Entry.Placeholder = "Введіть найменування";
            ContentView autocompleteContent = new ContentView
            {
                Padding = new Thickness(10),
                Content = NameAutocompleteField,
            };

            ContentView content = new ContentView
            {
                Padding = new Thickness(0),
                Content = (NomenclatureListView = new ListView()
                {
                    ItemTemplate = new DataTemplate(() =>
                    {
                        // The first line of each row shows the ware name, and the barcode, bound
                        // through Subtitle, sits beneath it in smaller grey text; both truncate at
                        // the tail so a long value leaves room for the price.
                        Label titleLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            LineBreakMode = LineBreakMode.TailTruncation,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontSize = 15,
                        };
                        titleLabel.SetBinding(Label.TextProperty, "Title");
                       
                        Label subtitleLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 12,
                            LineBreakMode =  LineBreakMode.TailTruncation,
                        };
                        subtitleLabel.SetBinding(Label.TextProperty, "Subtitle");

                        // The price label, bound to Sum, uses EndAndExpand to sit at the right
                        // edge before the detail arrow, and NoWrap keeps the number on one line.
                        Label sumLabel = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 122, 255, 255),
                            HorizontalOptions = LayoutOptions.EndAndExpand,
                            LineBreakMode = LineBreakMode.NoWrap,
                            FontSize = 14,
                        };
                        sumLabel.SetBinding(Label.TextProperty, "Sum");

                        // A horizontal stack of the title and subtitle column, the price and the
                        // arrow image, wrapped into a list cell by MyHelpers.GetViewCell.
                        return MyHelpers.GetViewCell(new StackLayout
                        {
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Padding = new Thickness (0),
                            Orientation = StackOrientation.Horizontal,
                            Children =
                                {
                                    new StackLayout
                                    {
                                        VerticalOptions = LayoutOptions.Center,
                                        HorizontalOptions = LayoutOptions.Start,
                                        Spacing = 0,
                                        Padding = new Thickness (10,0),
                                        Children =
                                        {
                                            titleLabel,
                                            subtitleLabel,
                                        }
                                    },
                                    sumLabel,
                                    new Image
                                    {
                                        Source = ImageSource.FromResource("JalvoRio.Images.detail.png"),
                                        Aspect = Aspect.AspectFit,
                                        HorizontalOptions = LayoutOptions.End,
                                        VerticalOptions = LayoutOptions.Center,
                                        HeightRequest = 17,
                                    }
                                }
                        });
                    }),
                    SeparatorVisibility = SeparatorVisibility.None,
                    HasUnevenRows = true,
                    VerticalOptions = LayoutOptions.Start,
                })
            };

            // Row choice is handled in OnSelectedItem, which opens the edit form for the chosen
            // ware.
            NomenclatureListView.ItemSelected += OnSelectedItem ;
            NomenclatureListView.BackgroundColor = Color.FromHex("#FFffffff");

            StackLayout downMenu = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(25, 0, 25,25),
                Children =
                {
                    new Image
                    {
                        Source = ImageSource.FromResource("JalvoRio.Images.import.png"),
                        WidthRequest = 50,
                        HeightRequest = 50,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        GestureRecognizers =
                        {
                            new TapGestureRecognizer
                            {
                                // The import runs through MyHelpers.NomenclatureImportAsync, which
                                // reports back through this callback with an error code; a code of
                                // 0 or below counts as success and shows the message.
                                Command = new Command((o) =>
                                    MyHelpers.NomenclatureImportAsync(this, delegate(int error,object obj)
                                        {
                                            if (error <= 0)
                                            {
                                                ShowMessage("", "Імпорт завершено вдало");
                                            }

                                            // The list is rebuilt from NomenclatureWares whatever
                                            // the error code, and with no search filter, so after
                                            // an import every ware is listed even if text remains
                                            // in the search field.
                                            NomenclatureSource = new ObservableCollection<MyMenuItem>();
                                            foreach (CHECKBODY nom in POSTerminalService.NomenclatureWares.OrderBy(s => s.NAME))
                                            {
                                                NomenclatureSource.Add(new MyMenuItem
                                                {
                                                    Title = nom.NAME,
                                                    Sum = nom.PRICE,
                                                    Subtitle = (nom.BARCODE),
                                                    Item = nom
                                                });
                                            }
                                            NomenclatureListView.ItemsSource = NomenclatureSource;
                                        })
                                )
                            }
                        }
                    },
                    new Image
                    {
                        Source = ImageSource.FromResource("JalvoRio.Images.send.png"),
                        WidthRequest = 50,
                        HeightRequest = 50,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        GestureRecognizers =
                        {
                            new TapGestureRecognizer
                            {
                                // Export uses the same callback shape as import, but it only shows
                                // a message on success and leaves the list as it is.
                                Command = new Command((x) =>  MyHelpers.NomenclatureExportAsync(this, delegate(int error,object obj)
                                {
                                        if (error <= 0)
                                    {
                                        ShowMessage("", "Експорт завершено вдало");
                                    }   
                                }))
                            }
                        }
                    },
                    new Image
                    {
                        Source = ImageSource.FromResource("JalvoRio.Images.addproduct.png"),
                        WidthRequest = 50,
                        HeightRequest = 50,
                        HorizontalOptions = LayoutOptions.EndAndExpand,
                        VerticalOptions = LayoutOptions.EndAndExpand,
                        GestureRecognizers =
                        {
                            new TapGestureRecognizer
                            {
                                // The add icon pushes the edit form with null, where a tapped row
                                // passes its CHECKBODY, and it does not check or set
                                // IsDisabledForm.
                                Command = new Command((o) =>  Navigation.PushAsync(new NomenclatureEditForm(null),true))
                            }
                        }
                    }
                }
            };

            PageTitle = Language.POSTerminal.Menu.Nomenclature;
            PageContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    autocompleteContent,
                    content,
                    downMenu,
                }
            };
        }

        /// <summary>
        /// Событие перехода на страницу
        /// </summary>
        protected override void OnAppearing()
        {
            // Clears the lock set in OnSelectedItem, so rows can be tapped again after returning
            // from the edit form.
            IsDisabledForm = false;

            // Rebuilding here picks up changes made to NomenclatureWares while another page was on
            // top.
            NomenclatureSource = new ObservableCollection<MyMenuItem>();
            foreach (CHECKBODY nom in POSTerminalService.NomenclatureWares.OrderBy(o => o.NAME))
            {
                NomenclatureSource.Add(new MyMenuItem
                {
                    Title = nom.NAME,
                    Sum = nom.PRICE,
                    Subtitle = (nom.BARCODE),
                    Item = nom
                });
            }
            NomenclatureListView.ItemsSource = NomenclatureSource;

            base.OnAppearing();
        }

        /// <summary>
        /// Обработка нажатия back-button
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Переход на детали товара
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            // Clearing SelectedItem above removes the highlight so the same row can be chosen
            // again. That raises this handler a second time with a null item, which the null check
            // below ignores.
            if (!IsDisabledForm)
            {
                MyMenuItem selectData = e.SelectedItem as MyMenuItem;
                if (selectData != null)
                {
                    CHECKBODY selectItem = selectData.Item as CHECKBODY;
                    if (selectItem != null)
                    {
                        // Locks the page before the push so a quick second tap cannot open another
                        // edit form; OnAppearing unlocks it.
                        IsDisabledForm = true;
                        Navigation.PushAsync(new NomenclatureEditForm(selectItem), true);
                         
                    }
                    else
                    {
                        // A row whose Item is not a CHECKBODY leaves the page unlocked and only
                        // shows an error.
                        IsDisabledForm = false;
                        DisplayAlert("Помилка!", "ROW null", "OK");
                    }
                }
            }
        }

        /// <summary>
        /// Событие изменение строки ввода в поиске
        /// </summary>
        private void NameAutocompleteTextChanged(object sender, TextChangedEventArgs e)
        {
            NomenclatureSource = new ObservableCollection<MyMenuItem>();
            // The sender is cast to string and used as the search text, so Autocomplete is
            // expected to raise TextChanged with its text as sender. The match is a lowercase
            // substring test: typing "MIL" keeps "Milk 1L" and "Family pack". An empty text keeps
            // every ware with a non-blank name, because Contains("") is true. Wares with a blank
            // NAME never match here, though they are listed when the list is unfiltered.
            foreach (CHECKBODY nom in POSTerminalService.NomenclatureWares.OrderBy(o => o.NAME))
                if (!String.IsNullOrWhiteSpace(nom.NAME) && nom.NAME.ToLower().Contains(((string)sender).ToLower()))
                {
                    NomenclatureSource.Add(new MyMenuItem
                    {
                        Title = nom.NAME,
                        Sum = nom.PRICE,
                        Subtitle = (nom.BARCODE),
                        Item = nom
                    });
                }

            NomenclatureListView.ItemsSource = NomenclatureSource;
            NameAutocompleteField.Animate = false;
        }
    }
}
