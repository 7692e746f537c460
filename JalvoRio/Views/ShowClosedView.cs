/*
 * Lets the cashier choose between continuing normal work and viewing closed items, storing the
 * choice in the static POSTerminalService.ViewClosed flag. The flag outlives this view, so a
 * rebuilt view shows the earlier choice. No other state is touched.
 */
using Xamarin.Forms;
using Logic.POSTerminal;
using System.Runtime.ExceptionServices;
using Xamarin.Essentials;
using System.Drawing;
using JalvoRio.Forms;
using Color = Xamarin.Forms.Color;

namespace JalvoRio.Views
{
    public class ShowClosedView : ContentView
    {
        private readonly StackLayout _rootSL;
        private POSTerminalService _env;
        public ShowClosedView(POSTerminalService env, MainMenuForm page)
        {
            _env = env;
            // The buttons show the choice that ViewClosed holds: continuing work at the first
            // start, the earlier choice when the view is created again.
            var continueButton = new RadioButton { Content = "Продовжити роботу касира", IsChecked = !POSTerminalService.ViewClosed, };
            var viewClosedButton = new RadioButton { Content = "Перегляд закритих", IsChecked = POSTerminalService.ViewClosed };
            // Both handlers write the state of the view-closed button, so whichever event fires,
            // the flag ends up matching whether that button is selected.
            viewClosedButton.CheckedChanged += (sender, e) =>
            {
                POSTerminalService.ViewClosed = viewClosedButton.IsChecked;
            };
            continueButton.CheckedChanged += (sender, e) =>
            {
                POSTerminalService.ViewClosed = viewClosedButton.IsChecked;
            };
            // Both radio buttons share this parent, which makes them one group in which selecting
            // one clears the other.
            _rootSL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20),
                Spacing = 5,
                Children = {
                    continueButton,
                    viewClosedButton,
                    new ContentView{HeightRequest = 20}
                }
            };
            var scrollView = new ScrollView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Content = _rootSL };
            VerticalOptions = LayoutOptions.Start;
            Content = scrollView;
        }
    }
}
