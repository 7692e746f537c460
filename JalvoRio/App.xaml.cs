/*
 * Sets up the app with a navigation page rooted at the main menu form on a white background. On
 * start and on resume, it calls StartInitCrypt on that menu when it is the top page and
 * Core.Crypto.KeysOnDisk is zero.
 */
using Xamarin.Forms;

using System.Linq;

namespace JalvoRio
{
    public partial class App : Application
    {
        public static string AppName = "JalvoRio";

        /// <summary>
        /// Static flags shared across the app; nothing in this class sets or reads them.
        /// </summary>
        public static bool isDissabledForm;
        public static bool IsAutorization;
        public App ()
        {            
            InitializeComponent();

            MainPage = new NavigationPage(new Forms.MainMenuForm());
            MainPage.BackgroundColor = Color.FromHex("#FFffffff");
        }

        protected override void OnStart ()
        {
            // Handle when your app starts
            var page = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault() as Forms.MainMenuForm;
            // The cast gives null when another form is on top, so initialization runs only while
            // the main menu is showing.
            if (page != null)
            {
                if (Core.Crypto.KeysOnDisk == 0)
                    page.StartInitCrypt(null);
            }
        }

        protected override void OnSleep ()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume ()
        {
            var page = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault() as Forms.MainMenuForm;
            if (page != null)
            {
                // Same check as OnStart, so coming back to the app retries initialization while no
                // keys are on disk.
                if (Core.Crypto.KeysOnDisk == 0)
                {
                    page.StartInitCrypt(null);
                }
            }
            // Handle when your app resumes
        }
    }
}
