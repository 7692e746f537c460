/*
 * Builds a page with a from-date and a to-date picker and exports Z-reports for that span when the
 * header button is pressed. The button is visible from the start, and IsDisabledForm blocks repeat
 * presses until a callback clears it. The page itself is passed to
 * Helpers.MyHelpers.ZReportExportAsync with two callbacks, and both pickers are public fields. The
 * first callback treats an error code of zero or below as success, showing a message and closing
 * the page; the second always closes the page.
 */
using Logic.POSTerminal;
using JalvoRio.Views;
using System;
using Xamarin.Forms;

namespace JalvoRio.Forms.POSTerminal
{
    public class ExportZReportForm : BaseContentPage
    {
        MainMenuForm _mainForm;
        /// <summary>
        /// Public, like dateToPicker; the page is handed to the export helper as a whole.
        /// </summary>
        public DatePicker dateFromPicker;
        public DatePicker dateToPicker;
        public ExportZReportForm(MainMenuForm mainForm)
        {
            _mainForm = mainForm;
            SetView();
        }

        public void SetView()
        {
            SetHeaderBackButtonVisible(true);

            StackLayout InnerStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = 15,
                Children =
                {
                    new Label()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgb(0,0,0),
                        FontSize = 18,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        Text = "З:",
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    },
                    (dateFromPicker = new DatePicker
                    {
                        MinimumDate = DateTime.Now.AddYears(-10),
                        MaximumDate = DateTime.Now,
                        Date = DateTime.Now
                    }),
                    new Label()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgb(0,0,0),
                        FontSize = 18,
                        LineBreakMode = LineBreakMode.TailTruncation,
                        Text = "По:",
                        HorizontalOptions = LayoutOptions.StartAndExpand
                    },
                    (dateToPicker = new DatePicker
                    {
                        MinimumDate = DateTime.Now.AddYears(-10),
                        MaximumDate = DateTime.Now,
                        Date = DateTime.Now
                    })
                }
            };

            PageTitle = "Експорт Z-звітів за період";
            PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    InnerStack
                }
            };

            IsDisabledForm = false;
            // No input is required here, so the button is shown at once, unlike in ExpenseCheck.
            SetHeaderButtonVisible(true);
        }

        protected override void HeaderButtonClick()
        {
            if (IsDisabledForm) return;
            IsDisabledForm = true;

            base.HeaderButtonClick();

            Helpers.MyHelpers.ZReportExportAsync(this, delegate(int error, object obj)
            {
                // Codes above zero leave the page open with no message and only unlock the form.
                if (error <= 0)
                {
                    ShowMessage("", "Експорт завершено вдало");
                    OnBackButtonPressed();
                }
                // Runs on every outcome of this callback, so an export that fails can be started
                // again.
                IsDisabledForm = false;
            },
            delegate(int error, object obj)
            {
                // Whatever this second callback reports, the page closes and the form is unlocked.
                OnBackButtonPressed();
                IsDisabledForm = false;
            });
        }

        protected override void OnAppearing()
        {
            // Unlocks the form whenever the page is shown again.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            Dispose();
            return base.OnBackButtonPressed();
        }

        public void Dispose()
        {
        }
    }
}
