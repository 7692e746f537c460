/*
 * Shows a single existing CHECK on its own page, with a back button, the check's title, and a
 * CheckView that fills the content area.
 */
using Language.POSTerminal;
using Menu = Language.POSTerminal.Menu;
using Logic.POSTerminal;
using Xamarin.Forms;

namespace JalvoRio.Forms.POSTerminal
{
    public class CheckForm : Views.BaseContentPage
    {
        private readonly CHECK Check;

        public CheckForm(CHECK check)
        {
          Check = check;
            SetView();
        }

        public void SetView()
        {

            SetHeaderBackButtonVisible(true);

            var checkView = new Views.POSTerminal.CheckView(this);

            // The page is passed both to the view's constructor and to SetDataView, along with the
            // stored check.
            checkView.SetDataView(this, Check);

            PageTitle = Menu.Check;

            PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { checkView }
            };
            IsDisabledForm = false;
            
        }
    }
}
