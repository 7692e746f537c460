/*
 * Builds a list of the signing certificates held in Core.Crypto.SecretKeys and lets the user pick
 * one as the active key. The constructor fills an observable collection with one row per key that
 * has a certificate for which CanSign is true, then binds a ListView to it through a code-built
 * cell template. Tapping a row or its info icon sets PageForm.SelectedKey, shows the header button
 * and moves the active radio icon to that row; the info icon also opens CertInfoForm.
 */
using System;

using Xamarin.Forms;

using CryptoIO;
using JalvoRio.Forms;
using JalvoRio.Model;
using JalvoRio.Helpers;
using System.Collections.ObjectModel;
using Logic.POSTerminal;

namespace JalvoRio.Views
{
    public class CertsListView : ContentView
    {
        /// <summary>
        /// Form that receives the chosen key; both tap paths write SelectedKey here and show its
        /// header button.
        /// </summary>
        readonly MainMenuForm PageForm;

        readonly ListView CertsList;
        /// <summary>
        /// Backing rows for CertsList; icon changes are made on these items, so the ListView shows
        /// them through bindings, not by rebuilding cells.
        /// </summary>
        readonly ObservableCollection<MyMenuItem> CertsListSource;

        POSTerminalService _Env;
        public CertsListView(POSTerminalService env, MainMenuForm page)
        {
            _Env = env;
            PageForm = page;

            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;

            // Row counter; ++N gives rows Ids 1, 2, 3… in key order, and OnSelectedItem uses these
            // Ids to tell which row is active.
            int N = 0;
            CertsListSource = new ObservableCollection<MyMenuItem>();
            foreach (var key in Core.Crypto.SecretKeys)
            {
                // Keys with no certificate matching CanSign get no row, so the list can be shorter
                // than SecretKeys.
                var keyitem = key.Certificates.Find(s => s.CanSign);
                if (keyitem != null)
                {
                    // TimeSpan.Days drops the fraction, so a certificate ending in 10 hours gives
                    // Days 0 and is shown with the expired text, not the date.
                    var span = keyitem.DateTimeEnd - System.DateTime.Now;
                    // Every row starts with the inactive radio icon; a row becomes active only
                    // after a tap.
                    CertsListSource.Add(new MyMenuItem()
                    {
                        Id = ++N,
                        Title = keyitem.Name,
                        Subtitle = keyitem.DRFO,
                        Sum = span.Days > 0 ? string.Format(Language.POSTerminal.Menu.CertDaysLeft, keyitem.DateTimeEnd.ToString("dd.MM.yyyy"))
                                : Language.POSTerminal.Menu.CertDaysExpired,
                        Item = keyitem,
                        Icon = ImageSource.FromResource("JalvoRio.Images.Components.radio-button-noactive.png")
                    });
                }
            }

            CertsList = new ListView
            {
                SeparatorVisibility = SeparatorVisibility.None,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(() =>
                {
                    var label = new Label { VerticalOptions = LayoutOptions.Center, TextColor = Color.FromRgba(0, 0, 0, 250), FontSize = 15, LineBreakMode = LineBreakMode.TailTruncation };
                    label.SetBinding(Label.TextProperty, "Title");

                    var wdesc = new Label { VerticalOptions = LayoutOptions.Center, TextColor = Color.FromRgba(0, 0, 0, 250), FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation };
                    wdesc.SetBinding(Label.TextProperty, "Subtitle");

                    var wprice = new Label { VerticalOptions = LayoutOptions.Center, TextColor = Color.FromRgba(0, 122, 255, 255), FontSize = 13 };
                    wprice.SetBinding(Label.TextProperty, "Sum");

                    var check = new Image
                    {
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        HeightRequest = 15,
                        WidthRequest = 15
                    };
                    // The radio image follows the row's Icon, which the tap handlers replace.
                    check.SetBinding(Image.SourceProperty, "Icon");

                    var info = new Image 
                    { 
                        Source = ImageSource.FromResource("JalvoRio.Images.info.png"), 
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions  = LayoutOptions.End,
                        VerticalOptions = LayoutOptions.Center,
                        HeightRequest = 22,
                    };
                    var infoRecognizer = new TapGestureRecognizer();
                    // The info image's BindingContext becomes the row's Item, which is how the tap
                    // handler gets the key back without the row.
                    info.SetBinding(Image.BindingContextProperty, "Item");
                    infoRecognizer.Tapped += (sender, e) =>
                    {
                        var image = (Image)sender;
                        if (image != null && CertsListSource != null)
                        {
                            // A cast to KeyItem that fails gives null, and the tap then does
                            // nothing.
                            var item = image.BindingContext as KeyItem;
                            if (item != null)
                            {
                                PageForm.SelectedKey = item;
                                PageForm.SetHeaderButtonVisible(isVisible: true);
                                // The push is not awaited, so the icons below are updated while
                                // navigation is starting.
                                Navigation.PushAsync(new CertInfoForm(item));
                                foreach (var ui in CertsListSource)
                                {
                                    // The info tap marks the row of the tapped key alone active,
                                    // as picking the row does.
                                    if (ui.Item != item)
                                        ui.Icon = ImageSource.FromResource("JalvoRio.Images.Components.radio-button-noactive.png");
                                    else
                                        ui.Icon = ImageSource.FromResource("JalvoRio.Images.Components.radio-button-active.png");
                                    // Called after each Icon change so the row can report it and
                                    // the bound image can refresh.
                                    ui.OnPropertyChanged(); 
                                }
                            }
                        }
                    };
                    info.GestureRecognizers.Add(infoRecognizer);

                    var vbox1 = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = new Thickness(0),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                            {
                                check,
                                new StackLayout
                                {
                                    VerticalOptions = LayoutOptions.Center,
                                    HorizontalOptions = LayoutOptions.StartAndExpand,
                                    Spacing = 0,
                                    Padding = new Thickness(5, 0),
                                    Children =
                                    {
                                        label,
                                        wdesc,
                                        wprice
                                    }
                                },
                                info
                            }
                    };

                    // Fixed 70-unit cell height, with a 1-unit line from MyHelpers.GetLine under
                    // each row as the separator, since the ListView's own separators are turned
                    // off.
                    return new ViewCell
                    {
                        Height = 70,
                        View = new StackLayout
                        {
                            BackgroundColor = Color.FromHex("#FFffffff"),
                            Spacing = 3,
                            Padding = new Thickness(10, 0, 10, 0),
                            Orientation = StackOrientation.Vertical,
                            Children = { vbox1, JalvoRio.Helpers.MyHelpers.GetLine(1) }
                        }
                    };
                })
            };
            CertsList.ItemsSource = CertsListSource;
            // Row taps go to OnSelectedItem; taps on the info icon go to its own recognizer
            // instead.
            CertsList.ItemSelected += OnSelectedItem;
            CertsList.BackgroundColor = Color.FromHex("#FFffffff");

            this.Content = CertsList;
        }

        /// <summary>
        /// Clears the selection first so the same row can be tapped again; that reset raises this
        /// event once more with a null item, which the pattern check below ignores.
        /// </summary>
        public void OnSelectedItem(Object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            if (e.SelectedItem is MyMenuItem ui)
            {
                // The key is only stored when Item is a KeyItem, but the icons below are updated
                // for any MyMenuItem.
                if (ui.Item is KeyItem item)
                {
                    PageForm.SelectedKey = item;
                    PageForm.SetHeaderButtonVisible(isVisible: true);
                }
                foreach (var menuItem in CertsListSource)
                {
                    // The row whose Id matches gets the active icon and the rest get the inactive
                    // one, so at most one row shows as chosen.
                    menuItem.Icon = ImageSource.FromResource(
                        menuItem.Id != ui.Id ? "JalvoRio.Images.Components.radio-button-noactive.png" : "JalvoRio.Images.Components.radio-button-active.png");
                    menuItem.OnPropertyChanged();
                }
            }
        }
    }
}
