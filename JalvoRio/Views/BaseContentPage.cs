/*
 * Base Xamarin.Forms page that replaces the native navigation bar with its own header and offers
 * derived pages a loading overlay and alert helpers. The header holds a back image, a title label
 * and an optional action button. Derived pages assign PageContent, which rebuilds Content as a
 * Grid holding the header, the page's layout and a dimmed overlay with an activity indicator.
 * ShowMask and HideMask toggle that overlay through IsLoadingMask. IsDisabledForm is state shared
 * by the back tap, the header button and OnAppearing, and it blocks repeated input while a pop is
 * underway.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using Core;
using Core.Events;
using Logic.POSTerminal;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;
using ZXing.Common;

namespace JalvoRio.Views
{
    public class BaseContentPage : ContentPage
    {
        #region -----  INIT  -----
        private Image backButton = null;
        private ContentView contentBack = null;
        private Label titleLabel = null;
        private Button headerButton = null;
        private ContentView headerView = null;
        /// <summary>
        /// Obtained from POSTerminalService.Instance() in the constructor and left public for
        /// derived pages to use.
        /// </summary>
        public POSTerminalService _EnvrService;
        private bool _IsLoadingMask = false;
        /// <summary>
        /// _PageContent, activity and gridProgress stay null until PageContent is assigned a
        /// non-null layout.
        /// </summary>
        private StackLayout _PageContent = null;
        private string _PageTitle = null;
        private ActivityIndicator activity = null;
        private Grid gridProgress = null;

        public BaseContentPage()
        {
            this._EnvrService = POSTerminalService.Instance();
            this.BackgroundColor = Color.FromHex("#FFffffff");
            // The native bar and back button are turned off and the header built below takes their
            // place; back navigation goes through the tap gesture and OnBackButtonPressed.
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, false);

            // The image is wrapped in this 30x50 container, so the tap gesture and
            // SetHeaderBackButtonVisible act on the container rather than on the image alone.
            contentBack = new ContentView
            {
                HeightRequest = 50,
                WidthRequest = 30,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            backButton = new Image
            {
                Source = Xamarin.Forms.ImageSource.FromResource("JalvoRio.Images.back.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 30,
                WidthRequest = 30
            };
            contentBack.Content = backButton;

            var tapGesture = new TapGestureRecognizer();
            // The flag is set before OnBackButtonPressed runs, so a second tap during the pop is
            // ignored until OnAppearing clears it.
            tapGesture.Tapped += (s, e) =>
            {
                if (this.IsDisabledForm == false)
                {
                    IsDisabledForm = true;
                    this.OnBackButtonPressed();
                }
            };
            contentBack.GestureRecognizers.Add(tapGesture);
            titleLabel = new Label
            {
                TextColor = Color.FromRgba(255, 255, 255, 255),
                FontSize = 20,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center
            };

            // Hidden by default; derived pages show it with SetHeaderButtonVisible and may relabel
            // it with SetHeaderButtonText.
            headerButton = new Button
            {
                Text = "Готово",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.FromRgba(0, 122, 255, 235),
                TextColor = Color.FromRgba(255, 255, 255, 255),
                BorderColor = Color.FromRgba(0, 122, 255, 135),
                BorderWidth = 1,
                IsVisible = false,
                FontSize = 14,
                WidthRequest = 90
            };
            // Dimming happens before the disabled check, so the button dims on every click; when
            // the form is disabled, HeaderButtonClick is not called and the opacity stays at 0.5.
            headerButton.Clicked += (e, k) =>
            {
                this.headerButton.Opacity = 0.5;

                if (this.IsDisabledForm == false)
                {
                    this.HeaderButtonClick();
                }
            };


            headerView = new ContentView
            {
                Padding = new Thickness(10, 0, 5, 0),
                HeightRequest = 50,
                MinimumHeightRequest = 50,
                BackgroundColor = Color.FromRgba(0, 78, 152, 255),
                VerticalOptions = LayoutOptions.Start,
                Content = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 10,
                    VerticalOptions = LayoutOptions.Center,
                    Children =
                    {
                        contentBack,
                        titleLabel,
                        headerButton
                    }
                }
            };

            // Every branch overwrites HeightRequest and Padding, so the padding in the initializer
            // above never takes effect. iOS gets a 60-high header with 10 top padding, and all
            // other platforms get 50 with none.
            switch (Xamarin.Forms.Device.RuntimePlatform)
            {
                case Xamarin.Forms.Device.iOS:
                    headerView.HeightRequest = 60;
                    headerView.Padding = new Thickness(15, 10, 5, 0);
                    break;

                case Xamarin.Forms.Device.Android:
                    headerView.HeightRequest = 50;
                    headerView.Padding = new Thickness(15, 0, 5, 0);
                    break;

                default:
                    headerView.HeightRequest = 50;
                    headerView.Padding = new Thickness(15, 0, 5, 0);
                    break;
            }

            // Until PageContent is set, the page shows only the header.
            this.Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    headerView
                }
            };
        }

        /// <summary>
        /// Set true by a back tap or OnBackButtonPressed and cleared in OnAppearing; while it is
        /// true, the back tap and the header button do nothing.
        /// </summary>
        public bool IsDisabledForm { get; set; }

        #endregion

        #region -----  PROPS  -----

        /// <summary>
        /// The setter dereferences activity and gridProgress, which exist only after PageContent
        /// has been given a non-null layout, so this setter, ShowMask and HideMask must come after
        /// that assignment.
        /// </summary>
        public bool IsLoadingMask
        {
            get
            {
                return this._IsLoadingMask;
            }
            set
            {
                this._IsLoadingMask = value;
                this.activity.IsRunning = this._IsLoadingMask;
                this.gridProgress.IsVisible = this._IsLoadingMask;
            }
        }

        public string PageTitle
        {
            get
            {
                return this._PageTitle;
            }
            // The colour is picked when the title is assigned: orange (255,153,0) while
            // POSTerminalService.ViewClosed is true, white otherwise. A later change of ViewClosed
            // shows only after the title is set again.
            set
            {
                this._PageTitle = value;
                if (this.titleLabel != null)
                {
                    this.titleLabel.Text = this._PageTitle;
                    if (POSTerminalService.ViewClosed == true)
                    {
                        this.titleLabel.TextColor = Color.FromRgb(255, 153, 0);
                    }
                    else
                    {
                        this.titleLabel.TextColor = Color.White;
                    }
                }
            }
        }

        public StackLayout PageContent
        {
            get
            {
                return this._PageContent;
            }
            // Each non-null assignment rebuilds the whole Content with a new overlay and
            // indicator; assigning null keeps the previous layout and only clears the stored
            // value.
            set
            {
                this._PageContent = value;
                if (this._PageContent != null)
                {
                    // The stack and the overlay share the outer Grid's single cell, so the
                    // overlay, added last, lies on top of both header and content.
                    this.Content = new Grid
                    {
                        Children =
                        {
                            new StackLayout
                            {
                                VerticalOptions = LayoutOptions.FillAndExpand,
                                Children =
                                {
                                    this.headerView,
                                    this._PageContent
                                }
                            }
                        }
                    };

                    // Semi-transparent black overlay whose star, auto, star rows put the indicator
                    // in the vertically centred middle row, with 50 padding on every side.
                    this.gridProgress = new Grid
                    {
                        BackgroundColor = Color.FromHex("#50000000"),
                        Padding = new Thickness(50)
                    };
                    this.gridProgress.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    this.gridProgress.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                    this.gridProgress.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    // Carries over a mask state set before a rebuild: calling ShowMask and then
                    // assigning PageContent again leaves the new overlay visible.
                    this.gridProgress.IsVisible = this.IsLoadingMask;

                    this.activity = new ActivityIndicator()
                    {
                        IsEnabled = true,
                        IsVisible = true,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        IsRunning = true,
                        Color = Color.White
                    };
                    // Column 0, row 1 is the Auto row between the two star rows.
                    gridProgress.Children.Add(activity, 0, 1);

                    ((Grid)this.Content).Children.Add(this.gridProgress);
                }
            }
        }


        #endregion


        #region -----  EVENTS  -----

        protected override void OnAppearing()
        {
            // Re-enables input each time the page becomes visible, including on return after a
            // pushed page is popped.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        /// <summary>
        /// Also reached from the header tap. The page pops itself and marks the form disabled so no
        /// further input is handled during the transition; true tells the NavigationPage the back
        /// press is handled, so it does not pop a second page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            IsDisabledForm = true;
            this.Navigation.PopAsync();
            return true;
        }

        /// <summary>
        /// The base behaviour only restores the opacity dimmed in the Clicked handler; overrides
        /// that don't call base leave the button at 0.5.
        /// </summary>
        protected virtual void HeaderButtonClick()
        {
            this.headerButton.Opacity = 1;
        }

        #endregion


        #region -----  METHODS  -----

        public void SetHeaderButtonText(string title)
        {
            if (this.headerButton != null)
            {
                this.headerButton.Text = title;
            }
        }

        public void SetHeaderButtonVisible(bool isVisible)
        {
            if (this.headerButton != null)
            {
                this.headerButton.IsVisible = isVisible;
            }
        }

        public void SetHeaderBackButtonVisible(bool isVisible)
        {
            if (this.contentBack != null)
            {
                this.contentBack.IsVisible = isVisible;
            }
        }

        public void ShowMask()
        {
            this.IsLoadingMask = true;
        }

        public void HideMask()
        {
            this.IsLoadingMask = false;
        }

        /// <summary>
        /// Because the method is async void, the caller continues before the user answers, and the
        /// choice arrives only through the callback: Yes for accept, No otherwise, with null as the
        /// second argument. A null accept or cancel falls back to the default labels.
        /// </summary>
        public async void ShowMessageYesNo(string title, string descr, DialogResultDelegate callback, string accept = null, string cancel = null)
        {
            var result = await this.DisplayAlert(title, descr, accept ?? "ТАК", cancel ?? "НІ");
            if (result == true)
            {
                callback?.Invoke(DialogResultType.Yes, null);
            }
            else
            {
                callback?.Invoke(DialogResultType.No, null);
            }
        }

        public async void ShowMessage(string title, string descr, DialogResultDelegate callback = null)
        {
            // OK is passed as the cancel button, so closing the alert returns false; that is the
            // branch that reports Yes. The optional callback runs after the caller has already
            // continued.
            var result = await this.DisplayAlert(title, descr, null, "OK");
            if (result == false)
            {
                callback?.Invoke(DialogResultType.Yes, null);
            }
        }

        #endregion
    }
}
