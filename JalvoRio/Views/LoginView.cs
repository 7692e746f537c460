/*
 * Shows the cash-register login screen that signs the user in with a qualified electronic
 * signature key. When no keys are on disk it is only an information panel; otherwise it offers a
 * password field, a login button, the app version and a settings icon. A click stores the password
 * on the host form, then either switches to the new-version view or loads keys on a background
 * task. LoadCertificatesByPassword and ProcessLogin then decide among an error, the certificate
 * selection view, an expiry warning, or a direct MainMenuForm.BeginLogin. The view and
 * MainMenuForm share login state through KeyPwd, needRestorePass, NewVersion and viewMode.
 */
using Core;
using Core.Events;
using Language.Desktop;
using Logic;
using Logic.POSTerminal;
using Xamarin.Forms;
using JalvoRio.Forms;
using JalvoRio.Forms.POSTerminal;
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CryptoIO;
using DateTime = System.DateTime;
using Color = Xamarin.Forms.Color;

namespace JalvoRio.Views
{
    public class LoginView : ContentView
    {
        /// <summary>
        /// Assigned only when keys exist on disk, so it stays null on the information-only screen,
        /// which has no button that reads it.
        /// </summary>
        private readonly Entry _passwordField;
        /// <summary>
        /// Host form that owns the shared login state, the busy mask, the alerts and the actual
        /// login call.
        /// </summary>
        private readonly MainMenuForm PageForm;
        private POSTerminalService _Env;
        /// <summary>
        /// Signing certificate chosen for login; only ProcessLogin sets it. While it is null, a
        /// click reloads keys through Crypto.Init instead of logging in directly.
        /// </summary>
        private KeyItem _SelectedKey;

        public LoginView(POSTerminalService env, MainMenuForm page)
        {
            _Env = env;
            PageForm = page;
            //экран для ввода
            StackLayout RootSL;
            // With no keys on disk the user can only read how to add a signature, so the password
            // field, login button and service icon are not built.
            if (Crypto.KeysOnDisk == 0)
            {
                var InfoLabel = new Label { Text = $"Електронна каса{Environment.NewLine}Вхід по КЕП", FontSize = 28 };
                InfoLabel.HorizontalOptions = LayoutOptions.Center;
                InfoLabel.HorizontalTextAlignment = TextAlignment.Center;
                InfoLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                InfoLabel.TextColor = Color.FromRgba(0, 82, 155, 200);

                var notKeysFountLabel = new Label { Text = $"Шановний користувач!", FontSize = 20 };
                notKeysFountLabel.HorizontalOptions = LayoutOptions.Center;
                notKeysFountLabel.HorizontalTextAlignment = TextAlignment.Center;

                notKeysFountLabel.TextColor = Color.FromRgba(0, 0, 0, 200);
                var notKeysSubLabel = new Label { Text = $"Для подальшої роботи необхідно додати Ваш електронний цифровий підпис.", FontSize = 14 };


                notKeysSubLabel.HorizontalOptions = LayoutOptions.Center;
                notKeysSubLabel.HorizontalTextAlignment = TextAlignment.Start;

                notKeysSubLabel.TextColor = Color.FromRgba(0, 0, 0, 200);

                var tel_text = $"За детальною інформацією звертайтесь за тел.:{Environment.NewLine}0 800 000 000 (цілодобово)";
                var tel_support = new Label{ Text = tel_text, FontSize = 16};
                tel_support.HorizontalOptions = LayoutOptions.Center; 
                tel_support.HorizontalTextAlignment = TextAlignment.Start;

                tel_support.TextColor = Color.FromRgba(0, 0, 0, 200);

                RootSL = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Padding = new Thickness(40),
                    Spacing = 16,
                    Children = {
                        InfoLabel,
                        new ContentView{HeightRequest = 20},
                        notKeysFountLabel,
                        notKeysSubLabel,
                        tel_support
                    }
                };
            }
            else
            {
                var InfoLabel = new Label { Text = $"Електронна каса{Environment.NewLine}Вхід по КЕП", FontSize = 28 };
                InfoLabel.HorizontalOptions = LayoutOptions.Center;
                InfoLabel.HorizontalTextAlignment = TextAlignment.Center;
                InfoLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
                InfoLabel.TextColor = Color.FromRgba(0, 82, 155, 200);

                var loginButton = new Button
                {
                    Text = "Увійти",
                    Font = Font.SystemFontOfSize(NamedSize.Large),
                    BorderWidth = 0,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    BackgroundColor = Color.FromRgba(229, 0, 81, 255),
                    TextColor = Color.FromRgba(255, 255, 255, 255),
                    MinimumWidthRequest = 80,
                    WidthRequest = 100

                };
                // The login handler is attached only in this branch, the only one that creates the
                // password field.
                loginButton.Clicked += OnButtonClicked;

                _passwordField = new Entry();
                _passwordField.Placeholder = "Введіть пароль КЕП...";
                _passwordField.IsPassword = true;
                _passwordField.Text = "";
                _passwordField.HeightRequest = 40;
                _passwordField.Text = "";
                // needRestorePass is set when a login click was diverted to the new-version view;
                // rebuilding this view afterwards puts the typed password back.
                if (PageForm.needRestorePass && !string.IsNullOrWhiteSpace(PageForm.KeyPwd))
                {
                    _passwordField.Text = PageForm.KeyPwd;
                }

                string lbltext = "Увага! Пароль КЕП неможливо відновити.";
                lbltext += Environment.NewLine;
                lbltext += "Якщо Ви забули пароль, Вам необхідно" + Environment.NewLine + " знову отримати КЕП.";
                var infoPassLabel = new Label { Text = lbltext, FontSize = 14 };
                infoPassLabel.HorizontalOptions = LayoutOptions.Center;
                infoPassLabel.HorizontalTextAlignment = TextAlignment.Center;

                infoPassLabel.TextColor = Color.FromRgba(0, 0, 0, 200);
                var frame = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Spacing = 10,
                    Children = { _passwordField,  infoPassLabel }
                }
                ;
                var versionText = Xamarin.Forms.DependencyService.Get<Core.IPlatformInfo>().GetVersion();
                var versionDisp = new Label { Text = versionText, FontSize = 11 };
                versionDisp.HorizontalOptions = LayoutOptions.Center;
                versionDisp.HorizontalTextAlignment = TextAlignment.Center;
                versionDisp.VerticalOptions = LayoutOptions.EndAndExpand;
                var settingsImage = new Image
                {
                    WidthRequest = 30,
                    HeightRequest = 30,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    Source = ImageSource.FromResource("JalvoRio.Images.service.png")
                };
                // Tapping the settings icon pushes the service form with animation.
                settingsImage.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(_ => Navigation.PushAsync(new ServiceForm(PageForm), true))
                });
                RootSL = new StackLayout()
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Padding = new Thickness(40),
                    Spacing = 15,
                    Children = {
                        InfoLabel,
                        new ContentView{HeightRequest = 20},
                        frame,
                        loginButton,
                        versionDisp, 
                        settingsImage
                    }
                };
            }

            // The scroll view keeps the stacked content reachable when it is taller than the
            // screen.
            var scrollView = new ScrollView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Content = RootSL };
            VerticalOptions = LayoutOptions.FillAndExpand;
            Content = scrollView;
        }

        /// <summary>
        /// Login flow: permission check, then the new-version diversion, then background key
        /// loading or a direct login, with an alert when the password is empty.
        /// </summary>
        private void OnButtonClicked(object sender, EventArgs e)
        {
            // Clicks are ignored while the host form is disabled.
            if (!PageForm.IsDisabledForm)
            {
                string checkmsg = Config.PlatformInfo.CheckPermission();
                if (!string.IsNullOrWhiteSpace(checkmsg))
                {
                    PageForm.DisplayAlert("Увага!", checkmsg, "OK");
                    return;
                }
                // The password is saved before the new-version check so that branch can restore it
                // when this view is rebuilt.
                PageForm.KeyPwd = _passwordField.Text;
                // A pending new version takes priority: the view switches to the announcement and
                // NewVersion is cleared, so the next click proceeds to login.
                if (!string.IsNullOrWhiteSpace(PageForm.NewVersion))
                {
                    PageForm.needRestorePass = true;
                    PageForm.viewMode = MainMenuForm.TypeView.NewVersionPresent;
                    PageForm.NewVersion = null;
                    return;
                }
                PageForm.needRestorePass = false;
                // The mask stays up during background work; each failure path below hides it
                // again.
                PageForm.ShowMask();
                if (!string.IsNullOrWhiteSpace(_passwordField.Text) && _SelectedKey == null)
                {
                    // Crypto.Init runs on a worker task and calls LoadCertificatesByPassword when
                    // done, so that method must post UI work to the main thread.
                    Task.Run(() => { Crypto.Init(LoadCertificatesByPassword, true, true); });
                    return;
                }

                if (!string.IsNullOrWhiteSpace(_passwordField.Text))
                {
                    // A certificate was already picked by an earlier ProcessLogin, so keys are not
                    // reloaded and only Config.init runs before BeginLogin.
                    Task.Run(() =>
                    {
                        Config.init(() =>
                        {
                            PageForm.BeginLogin(_SelectedKey, _passwordField.Text);
                        });
                    });
                    return;
                }
                // Reached only with an empty or whitespace password.
                PageForm.HideMask();
                PageForm.DisplayAlert("Увага!", "Введіть пароль секретного ключа", "OK");
            }
        }

        //загрузка сертификата
        public void LoadCertificatesByPassword()
        {
            //если не найден ключ
            if (Crypto.FindAllMatchedKeys(_passwordField.Text).Count == 0 && Crypto.KeysOnDisk != 0)
            {
                // This method runs as the Crypto.Init callback from a worker task, so the mask and
                // alert are posted to the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    PageForm.HideMask();
                    PageForm.DisplayAlert("Помилка!", Language.Desktop.Authentication.WrongKeyPass, "OK");

                });
                return;
            }

            // Reached when the password matched at least one key, or when no keys are on disk.
            ProcessLogin();
        }
        /// <summary>
        /// Chooses between an error, the certificate selection view, an expiry warning and a direct
        /// login, based on the loaded secret keys.
        /// </summary>
        private void ProcessLogin()
        {
            // Counts keys that hold at least one certificate able to sign; a key with several
            // signing certificates counts once.
            var keysCount = Crypto.SecretKeys.Count(k => k.Certificates.Find(s => s.CanSign) != null);

            if (keysCount == 0)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    PageForm.HideMask();
                    PageForm.DisplayAlert("Увага!", Language.Desktop.Authentication.NoCert, "OK");
                });
                return;
            }
            // The user must choose when more than one key can sign, or when the only such key also
            // carries an expired signing certificate.
            if (keysCount > 1 || (keysCount == 1 && Crypto.SecretKeys.First(k => k.Certificates.Any(s => s.CanSign))
                                  .Certificates.Any(s => s.CanSign &&
                                  s.DateTimeEnd < System.DateTime.Now)))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    PageForm.HideMask();
                    PageForm.viewMode = MainMenuForm.TypeView.SelectCert;
                });
                return;
            }
            _SelectedKey = null;
            // Takes the first signing certificate of the first key that has one; the checks above
            // mean exactly one key qualifies here.
            foreach (var k in Crypto.SecretKeys)
            {
                _SelectedKey = k.Certificates.Find(s => s.CanSign);
                if (_SelectedKey != null)
                    break;
            }

            if (_SelectedKey != null)
            {
                var endate = _SelectedKey.DateTimeEnd;
                // Logs in silently only when the certificate ends more than seven days after
                // today; with three days left, the end date is not later than today plus seven, so
                // the warning is shown.
                if (endate > DateTime.Today.AddDays(7))
                {
                    PageForm.BeginLogin(_SelectedKey, _passwordField.Text);
                    return;
                }

                string msg = $"Завершення терміну дії сертифіката: {endate.ToString()}" + "\r\n"
                    + $"Необхідно оновити сертифікат." + "\r\n"
                    + $"Продовжити ?";


                Device.BeginInvokeOnMainThread(() =>
                {
                    // The confirmation callback logs in with the same certificate and password;
                    // declining leaves the login unfinished.
                    PageForm.ShowMessage("Увага!",
                                         msg,
                                         (e, arg) =>
                                         {
                                             PageForm.BeginLogin(_SelectedKey, _passwordField.Text);
                                         });
                });
                return;

            }
            // No key yielded a signing certificate, so the mask is hidden and an error is shown.
            Device.BeginInvokeOnMainThread(() =>
            {
                PageForm.HideMask();
                PageForm.DisplayAlert("Увага!", Language.Desktop.Authentication.WrongCert, "OK");
            });
        }
        /// <summary>
        /// Opens the service form, the same action as the settings icon's command.
        /// </summary>
        void OnTapGestureRecognizerTapped(object o)
        {
            Navigation.PushAsync(new ServiceForm(PageForm), true);
        }
    }
}
