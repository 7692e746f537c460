/*
 * Tells the user that a newer version exists, using the version string held by the host form, and
 * offers an underlined label that opens a fixed web page. The page opens in the system-preferred
 * browser with a visible title through Xamarin.Essentials Browser.OpenAsync. The call is not
 * awaited, so the view does not track when the browser opens or whether it fails. The view keeps
 * the service reference but does not use it.
 */
using System;
using Xamarin.Forms;
using Logic.POSTerminal;
using System.Runtime.ExceptionServices;
using Xamarin.Essentials;
using System.Drawing;
using JalvoRio.Forms;
using Color = Xamarin.Forms.Color;

namespace JalvoRio.Views
{
    public class NewVersionView : ContentView
    {
        private readonly StackLayout _rootSL;
        private POSTerminalService _env;
        public NewVersionView(POSTerminalService env, MainMenuForm page)
        {
            _env = env;
            // NewVersion is read once here, so clearing it on the host form later does not change
            // the title.
            var newVer = page.NewVersion;
            var titleLabel = new Label { Text = $"Доступна нова версія: {newVer}.", FontSize = 20 };
            titleLabel.HorizontalOptions = LayoutOptions.Center;
            titleLabel.HorizontalTextAlignment = TextAlignment.Center;
            titleLabel.VerticalOptions = LayoutOptions.StartAndExpand;

            titleLabel.TextColor = Color.Black;

            var downloadLabel = new Label { Text = $"Завантажити нову версію і документацію", FontSize = 16 };
            downloadLabel.HorizontalOptions = LayoutOptions.Center;
            downloadLabel.HorizontalTextAlignment = TextAlignment.Center;
            downloadLabel.VerticalOptions = LayoutOptions.StartAndExpand;
            downloadLabel.TextColor = Color.FromRgba(0, 82, 155, 200);
            downloadLabel.TextDecorations = TextDecorations.Underline;

            _rootSL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20),
                Spacing = 5,
                Children = {
                    titleLabel,
                    downloadLabel,
                    new ContentView{HeightRequest = 20}
                }
            };
            var scrollView = new ScrollView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Content = _rootSL };
            VerticalOptions = LayoutOptions.Start;
            Content = scrollView;

            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            // Only taps on the download label open the page; the title and spacer react to
            // nothing.
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                var uri = new Uri("https://tax.gov.ua/baneryi/programni-rro/programniy-reestrator-rozrahunkovih-operatsiy/programniy-reestrator-rozrahunkovih-operatsiy-/programniy-reestrator");
                 // The result is not awaited, so the tap handler returns at once.
                 Browser.OpenAsync(uri, new BrowserLaunchOptions() { LaunchMode = BrowserLaunchMode.SystemPreferred, TitleMode = BrowserTitleMode.Show, PreferredToolbarColor = Color.AliceBlue, PreferredControlColor = Color.Violet });
            };
            downloadLabel.GestureRecognizers.Add(tapGestureRecognizer);
        }
    }
}
