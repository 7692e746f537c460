/*
 * Hosts the X-report screen. It keeps the menu form and report it is given, and SetView, run from
 * the constructor, builds an XRepView, fills it with the report through SetDataView, titles the
 * page and sets the view inside a StackLayout as the page content. The form is marked enabled
 * after building and again each time the page appears.
 */
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;
using JalvoRio.Helpers;
using JalvoRio.Views;
using Xamarin.Essentials;
using Language;
using Core.Events;

namespace JalvoRio.Forms
{
    public class XReportForm : BaseContentPage
    {

        #region Поля

        private readonly MainMenuForm _mainForm;
        private readonly Logic.POSTerminal.ZREP _xrep;
        private readonly EmptyDelegate Callback;
        #endregion
        /// <summary>
        /// Конструктор
        /// </summary>
        public XReportForm(MainMenuForm mainForm, Logic.POSTerminal.ZREP xrep, EmptyDelegate callback = null)
        {
            _mainForm = mainForm;
            _xrep = xrep;
            Callback = callback;


            SetView();
        }
        /// <summary>
        /// X-звіт
        /// </summary>
        public Logic.POSTerminal.ZREP XRep => _xrep;
        /// <summary>
        /// Будує вигляд інтерфейсу
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButtonVisible(true);
            SetHeaderButtonVisible(false);

            // SetDataView must follow construction, because without it the WebView has no source.
            XRepView repView = new XRepView(this);
            repView.SetDataView(this, _xrep);
            PageTitle = Language.POSTerminal.Menu.X_report;


            StackLayout sl = new StackLayout();
            sl.HorizontalOptions = LayoutOptions.FillAndExpand;
            sl.VerticalOptions = LayoutOptions.FillAndExpand;
            sl.Children.Add(repView);

            PageContent = sl;

            IsDisabledForm = false;

        }
        protected override void OnAppearing()
        {
            // The form is re-enabled before the base call on every appearance, so returning to
            // this page always leaves it usable.
            IsDisabledForm = false;
            base.OnAppearing();
        }
    }

}
