/*
 * Builds a read-only details page for one CryptoIO.KeyItem. The constructor stores the item and
 * immediately calls SetView. SetView creates a label pair for each property, with a black caption
 * on the left and a blue value on the right, stacks the eight pairs vertically inside a scroll
 * view and assigns the result to the inherited PageContent. The validity state and the type text
 * are computed from the item when the page is built, so they do not refresh while the page stays
 * open.
 */
using JalvoRio.Views;
using System;
using Xamarin.Forms;

namespace JalvoRio.Forms
{
    /// <summary>
    /// Uses the inherited SetHeaderBackButtonVisible, PageTitle, PageContent and IsDisabledForm
    /// members from BaseContentPage.
    /// </summary>
    public class CertInfoForm : BaseContentPage
    {
        /// <summary>
        /// The item that every value label reads from. It is readonly and set only in the
        /// constructor, so a repeated SetView call shows the same item.
        /// </summary>
        private readonly CryptoIO.KeyItem _Key;

        public CertInfoForm(CryptoIO.KeyItem key)
        {
            // Must be assigned before SetView runs, because SetView dereferences _Key to fill the
            // value labels.
            _Key = key;

            SetView();
        }

        /// <summary>
        /// Builds the whole view tree from scratch on each call and replaces PageContent, so
        /// calling it again discards the previous labels rather than updating them.
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButtonVisible(true);

            var name = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                Text = "Прізвище, ім'я, по батькові",
                FontSize = 13
            };
            // EndAndExpand lets the value label take the remaining row width and sit at the right
            // edge, opposite its caption. Every row below repeats this caption and value layout.
            var nameV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = _Key.Name
            };
            // FillAndExpand makes the horizontal row span the full width, which the EndAndExpand
            // value needs in order to reach the right side.
            var nameL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { name, nameV }
            };
            var drfo = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                Text = "ПН",
                FontSize = 13
            };
            var drfoV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = _Key.DRFO
            };
            var drfoL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { drfo, drfoV }
            };
            // The expired text is the default, and only an end date strictly later than the
            // current local time switches it to the active text. An end equal to now, or any past
            // end, stays expired. The begin date is not checked, so an item whose validity has not
            // started yet still reads as active.
            var stateTitle = "Протермінований";
            if (_Key.DateTimeEnd > DateTime.Now)
            {
                stateTitle = "Активний";
            }
            var state = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                FontSize = 13,
                Text = "Стан"
            };
            var stateV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = stateTitle
            };
            var stateL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { state, stateV }
            };
            var from = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                FontSize = 13,
                Text = "Дійсний з"
            };
            // The custom format keeps only the day, month and four-digit year and drops the time
            // of day. Day and month are zero-padded to two digits, and the dots are literal
            // characters in this format.
            var fromV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = _Key.DateTimeBeg.ToString("dd.MM.yyyy")
            };
            var fromSL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { from, fromV }
            };
            var to = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                FontSize = 13,
                Text = "Дійсний по"
            };
            var toV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = _Key.DateTimeEnd.ToString("dd.MM.yyyy")
            };
            var toSL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { to, toV }
            };
            var type = "Не відомо";
            // Maps the numeric CertType to display text. Values 0 and 1 share one text, and 2, 5
            // and 6 each have their own. Any other value, for example 3, 4 or 7, matches no case
            // and keeps the unknown-type text set just above.
            switch(_Key.CertType)
            {
                case 0:
                case 1:
                    type = "Підпис юридичної особи";
                    break;
                case 2:
                    type = "Печатка юридичної особи";
                    break;
                case 5:
                    type = "Адміністратор реєстрації";
                    break;
                case 6:
                    type = "Підпис фізичної особи";
                    break;
            }
            var typeTitle = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                FontSize = 13,
                Text = "Тип підпису"
            };
            var typeTitleV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = type
            };
            var typeTitleL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { typeTitle, typeTitleV }
            };
            var signTitle = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                FontSize = 13,
                Text = "Можливість підпису"
            };
            var signTitleV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = _Key == null ? "Не доступно" : (_Key.CanSign ? Language.Buttons.Yes : Language.Buttons.No)
            };
            var signTitleL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { signTitle, signTitleV }
            };
            var encTitle = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Black,
                FontSize = 13,
                Text = "Можливість шифрування"
            };
            var encTitleV = new Label()
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.FromHex("#007AFF"),
                FontSize = 13,
                Text = _Key == null ? "Не доступно" : (_Key.CanCrypt ? Language.Buttons.Yes : Language.Buttons.No)
            };
            var encTitleL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children = { encTitle, encTitleV }
            };
            // The order of Children fixes the on-screen row order: name, DRFO, state, from, to,
            // type, signing, encryption. Spacing 10 separates the rows vertically.
            var innerL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 10,
                Children = { nameL, drfoL, stateL, fromSL, toSL, typeTitleL, signTitleL, encTitleL }
            };
            // Wrapping the rows in a ScrollView keeps every row reachable when they do not fit the
            // screen height.
            var content = new ScrollView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = innerL
            };
            PageTitle = "Електронний підпис";
            // Padding 10 insets the scroll area from all four edges of the page.
            var mainL = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = 10,
                Children = { content }
            };
            // PageContent is assigned only after the full tree is built, and IsDisabledForm is set
            // to false as the final step.
            PageContent = mainL;
            IsDisabledForm = false;
        }
    }
}
