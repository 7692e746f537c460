/*
 * Builds a service page with three identically styled buttons that back up, restore or recreate
 * the local database through MyHelpers, passing the main menu form to each call. Each click
 * handler runs only while the main menu form's IsDisabledForm flag is false. It then gives the
 * helper two callbacks: the first reports completion with an error code, and the second only
 * unlocks this page. When the error code is zero or less, the page shows a confirmation and leaves
 * through OnBackButtonPressed, which calls Dispose before the base navigation.
 */
using System;
using Xamarin.Forms;
using JalvoRio.Views;
using JalvoRio.Helpers;

using Logic.POSTerminal;

namespace JalvoRio.Forms.POSTerminal
{
    public class ServiceForm : BaseContentPage
    {
        /// <summary>
        /// Main menu page supplied by the caller; its IsDisabledForm flag gates every action here,
        /// and it is the page handed to each database helper.
        /// </summary>
        MainMenuForm _mainForm;

        public ServiceForm(MainMenuForm mainForm)
        {
            _mainForm = mainForm;
            // The layout is built inside the constructor, so the page is complete as soon as it is
            // created.
            SetView();
        }
        public void SetView()
        {
            SetHeaderBackButtonVisible(false);

            SetHeaderBackButtonVisible(true);

            // The three buttons share one style, so a style change has to be repeated in all three
            // initialisers.
            var backupButton = new Button
            {
                Text = "Створити копію",
                Font = Font.SystemFontOfSize(NamedSize.Large),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.FromRgba(0, 122, 255, 235),
                TextColor = Color.FromRgba(255, 255, 255, 255),
                BorderColor = Color.FromRgba(0, 122, 255, 135),
                BorderWidth = 0,
                MinimumWidthRequest = 80,
                WidthRequest = 250
            };
            backupButton.Clicked += OnBackupClicked;

            var restoreButton = new Button
            {
                Text = "Відновити копію",
                Font = Font.SystemFontOfSize(NamedSize.Large),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.FromRgba(0, 122, 255, 235),
                TextColor = Color.FromRgba(255, 255, 255, 255),
                BorderColor = Color.FromRgba(0, 122, 255, 135),
                BorderWidth = 0,
                MinimumWidthRequest = 80,
                WidthRequest = 250
            };
            restoreButton.Clicked += OnRestoreClicked;

            var deleteDataButton = new Button
            {
                Text = "Видалити дані",
                Font = Font.SystemFontOfSize(NamedSize.Large),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.FromRgba(0, 122, 255, 235),
                TextColor = Color.FromRgba(255, 255, 255, 255),
                BorderColor = Color.FromRgba(0, 122, 255, 135),
                BorderWidth = 0,
                MinimumWidthRequest = 80,
                WidthRequest = 250
            };
            deleteDataButton.Clicked += OnDeleteDataClicked;



            // The order of the children sets the on-screen order: backup, restore, delete.
            var mainStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Padding = new Thickness(15),
                Children = { backupButton, restoreButton, deleteDataButton }
            };

            PageTitle = "Резервне копіювання";

            PageContent = new StackLayout { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Children = { mainStack } };
            // The page starts unlocked so that its own flag does not block input once SetView has
            // run.
            IsDisabledForm = false;
        }

        void OnBackupClicked(object sender, EventArgs e)
        {
            // The guard reads the main menu form's flag, not this page's, so a busy main form
            // makes the click do nothing.
            if (!_mainForm.IsDisabledForm)
            {
                MyHelpers.BackupDbAsync(_mainForm,
                    (error, obj) =>
                    {
                        // An error code of zero or less counts as success: 0 shows the saved
                        // message and returns to the previous page, while 1 skips both and only
                        // unlocks the page.
                        if (error <= 0)
                        {
                            this.ShowMessage("", "Копію збережено");
                            OnBackButtonPressed();
                        }
                        IsDisabledForm = false;
                    },
                    (error, obj) =>
                    {
                        // The second callback only unlocks the page; no message is shown and no
                        // navigation happens on this path.
                        IsDisabledForm = false;
                    });
            }
        }

        void OnRestoreClicked(object sender, EventArgs e)
        {
            if (!_mainForm.IsDisabledForm)
            {
                // Follows the same callback pattern as backup: a message and back navigation when
                // error is zero or less, and an unlock in both callbacks.
                MyHelpers.RestoreDbAsync(_mainForm,
                    (error, obj) =>
                    {
                        if (error <= 0)
                        {
                            this.ShowMessage("", "Відновлення виконано");
                            OnBackButtonPressed();
                        }
                        IsDisabledForm = false;
                    },
                    (error, obj) =>
                    {
                        IsDisabledForm = false;
                    });
            }
        }

        void OnDeleteDataClicked(object sender, EventArgs e)
        {
            if (!_mainForm.IsDisabledForm)
            {
                // Recreating the database uses the same pattern; the confirmation and back
                // navigation run only when error is zero or less.
                MyHelpers.ReCreateDbAsync(_mainForm,
                    (error, obj) =>
                    {
                        if (error <= 0)
                        {
                            this.ShowMessage("", "Видалення виконано");
                            OnBackButtonPressed();
                        }
                        IsDisabledForm = false;
                    },
                    (error, obj) =>
                    {
                        IsDisabledForm = false;
                    });
            }
        }
        protected override void OnAppearing()
        {
            // The page is unlocked on every appearance, so returning to it after a locked
            // operation leaves it usable.
            IsDisabledForm = false;
            base.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // Dispose runs before the base back handling, and the base result is returned
            // unchanged.
            Dispose();
            return base.OnBackButtonPressed();
        }

        public void Dispose()
        {

        }
    }
}
