/*
 * Runs the POS terminal's sign-in and point-of-sale selection screen, and the background return
 * from offline fiscal mode. The page swaps its content by viewMode: every assignment calls
 * SetView, which builds the login, certificate, update, closed-register or point-of-sale view and
 * starts an update check. BeginLogin checks the chosen key and authenticates. It then either
 * resumes or reconciles a pending offline session, or fetches the available tax objects and
 * navigates to the cash register forms. OfflineConfirmation enters offline mode when asked, and
 * RunTimer starts a 60-second timer whose TimerProc tries ReturnToOnline, rolling back or offering
 * to clear offline data when that fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using JalvoRio.Model;
using CryptoIO;
using Core;
using JalvoRio.Helpers;
using Logic.POSTerminal;
using Language.POSTerminal;
using Logic;
using JalvoRio.Views;
using System.Threading;
using System.Net;
using Language.Desktop;

namespace JalvoRio.Forms
{
    /// <summary>
    /// Page state is shared with POSTerminalService statics (AvailableObjects, ClosedTaxItems,
    /// TaxObjectItem, RROState, ViewClosed, StopReturnToOnline), which the register forms are given
    /// or read. Work started on worker threads hands its UI changes to
    /// Device.BeginInvokeOnMainThread.
    /// </summary>
    public class MainMenuForm : BaseContentPage
    {
        /// <summary>
        /// Screens the page can show. SetView has explicit branches for Login, SelectCert,
        /// NewVersionPresent and ViewClosed; MainMenu falls to its final else branch, which builds
        /// the point-of-sale list.
        /// </summary>
        public enum TypeView { Login, SelectCert, MainMenu, NewVersionPresent, ViewClosed }

        /// <summary>
        /// Latest version string reported by UpdateNotoficationManager, set from a background task
        /// by SetView and by CheckNewVersion. A blank result leaves the earlier value in place.
        /// </summary>
        public string NewVersion;
        /// <summary>
        /// Return-to-online timer, created on the first RunTimer call and reused after that. The
        /// single-argument Timer constructor passes the timer itself as the callback state, which
        /// TimerProc casts back.
        /// </summary>
        private Timer _timer = null;
        /// <summary>
        /// Set inside lock(this) by TimerProc, so a tick that arrives while an attempt is still in
        /// progress returns at once. Cleared when the attempt's callbacks finish or the status
        /// request throws.
        /// </summary>
        private Boolean _running = false;
        /// <summary>
        /// Period of the return-to-online timer in milliseconds: 60000 ms gives one attempt per
        /// minute.
        /// </summary>
        private readonly int timerInterval = 60000;
        private ContentView _contentView = null;
        /// <summary>
        /// Backing field of viewMode. It starts at Login, so Login is the first screen SetView
        /// builds once configuration has loaded.
        /// </summary>
        private TypeView _viewMode = TypeView.Login;
        /// <summary>
        /// Rows of the point-of-sale list; a new collection is built on each SetView call that
        /// reaches the MainMenu branch.
        /// </summary>
        private ObservableCollection<MyMenuItem> AvailableObjectsList = null;
        private ListView AvailableObjectsView = null;
        /// <summary>
        /// Password passed with SelectedKey to BeginLogin when the header button is pressed on the
        /// SelectCert screen.
        /// </summary>
        public String KeyPwd;
        public Boolean needRestorePass = false;
        /// <summary>
        /// Key used by the header button on SelectCert; BeginLogin checks it with
        /// Core.Crypto.KeyCheck before authenticating.
        /// </summary>
        public KeyItem SelectedKey = null;
        /// <summary>
        /// Service singleton taken in the constructor. Its RRO, OfflineData and OfflineMode are
        /// read and changed by the login and timer logic.
        /// </summary>
        private readonly POSTerminalService _EnvService;

        /// <summary>
        /// Shows a placeholder and a mask while configuration loads on a worker thread. The real
        /// screen (Login, the default viewMode) appears only when Config.init reports completion.
        /// </summary>
        public MainMenuForm()
        {
            _EnvService = POSTerminalService.Instance();
            SetHeaderBackButtonVisible(false);
            PageTitle = "Авторизація";
            StackLayout readCertLayout = new StackLayout();
            readCertLayout.VerticalOptions = LayoutOptions.FillAndExpand;
            readCertLayout.Children.Add(new Label()
            {
                Text = "Читання сертифікатів....".ToUpper(),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                TextColor = Color.FromRgba(0, 0, 0, 200),
                FontSize = 14,
                LineBreakMode = LineBreakMode.TailTruncation
            });
            PageContent = readCertLayout;

            // The mask stays up until the Config.init completion callback hides it on the main
            // thread.
            ShowMask();
            Task.Run
            (
                () =>
                {
                   // Config.init gets the platform info and SQLite connection registered with
                   // DependencyService, plus a completion callback.
                   Core.Config.init(DependencyService.Get<IPlatformInfo>(),
                                DependencyService.Get<Core.DataIO.SQLiteConnection>(),
                                () =>
                                {
                                    // Config.init is started from a worker task, so hiding the
                                    // mask and building the view are posted to the main thread,
                                    // where UI changes must happen.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        HideMask();
                                        SetView();
                                    });
                                });
                }
            );
            
        }

        /// <summary>
        /// Every assignment calls SetView, even one that repeats the current value, so setting
        /// viewMode to itself rebuilds the current screen.
        /// </summary>
        public TypeView viewMode
        {
            get
            {
                return _viewMode;
            }
            set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    SetView();
                }
                else
                {
                    SetView();
                }
            }
        }

        /// <summary>
        /// Loads the secret keys when none are known yet. If Core.Crypto.Init finishes with no keys
        /// on disk, it tries again every 2 seconds from a background task until a key appears, then
        /// shows Login on the main thread.
        /// </summary>
        public  void StartInitCrypt ( Core.Events.ModifyObjDelegate success = null )
        {
            // Nothing happens when keys are on disk and at least one secret key is loaded; a retry
            // that finds this state also stops here.
            if (Core.Crypto.KeysOnDisk == 0 || Core.Crypto.SecretKeys.Count == 0)
            {
                Core.Crypto.Init(() =>
                    {
                        // KeysOnDisk is read again after Init. For example, with no key file at
                        // the first two attempts and one present at the third, Login is shown
                        // after the third Init, started about 4 seconds after the first.
                        if (Core.Crypto.KeysOnDisk == 0)
                        {
                            Task.Run(async () =>
                            {
                                await Task.Delay(2000);
                                StartInitCrypt(success);
                            });
                        }
                        else
                            Device.BeginInvokeOnMainThread(new Action(() =>
                        {
                            // Assigning Login rebuilds the login screen through the viewMode
                            // setter, even when Login is already showing.
                            viewMode = TypeView.Login;
                        }));
                    }, true, true);
            }
        }

        /// <summary>
        /// Rebuilds the whole page for the current viewMode. It picks the title, the header button
        /// visibility and the content view, wraps the content in a new StackLayout as PageContent
        /// and re-enables the form. Each call also starts a background update check.
        /// </summary>
        public void SetView()
        {
            // Each branch below replaces this empty view.
            _contentView = new ContentView();
            string _ViewTitle = "";
            if (viewMode == TypeView.Login)
            {
                _ViewTitle = "Авторизація";
                SetHeaderButtonVisible(false);
                SetHeaderBackButtonVisible(false);
                _contentView = GetLoginView();
            }
            else if (viewMode == TypeView.SelectCert)
            {
                _ViewTitle = "Оберіть підпис";

                SetHeaderBackButtonVisible(true);
                // Entering certificate selection clears the view-only flag that BeginLogin sets
                // when the user has closed registers but no objects to work with.
                POSTerminalService.ViewClosed = false;
                _contentView = GetCertsView();
            }
            else if (viewMode == TypeView.NewVersionPresent)
            {
                _ViewTitle = "Оновлення";
                SetHeaderButtonVisible(true);
                SetHeaderBackButtonVisible(false);
                _contentView = GetNewVersionView();
            }
            else if (viewMode == TypeView.ViewClosed)
            {
                _ViewTitle = "Оберіть дію";
                SetHeaderButtonVisible(true);
                SetHeaderBackButtonVisible(true);
                _contentView = GetShowClosedView();
            }
            else
            {
                // Covers MainMenu and any value not matched above. It reads
                // POSTerminalService.AvailableObjects.TaxObjects, so that list must be loaded
                // first; BeginLogin loads it before it selects this screen.
                _ViewTitle = Language.POSTerminal.Menu.PointOfSale;
                SetHeaderBackButtonVisible(true);
                AvailableObjectsList = new ObservableCollection<MyMenuItem>();
                // Row ids follow the name-sorted order starting at 1. For example, objects named B
                // and A get id 1 for A and id 2 for B.
                Int32 id = 0;
                foreach (TaxObjectItem item in POSTerminalService.AvailableObjects.TaxObjects.OrderBy(o => o.Name))
                {
                    AvailableObjectsList.Add(new MyMenuItem()
                    {
                        Id = ++id,
                        Title = item.Name,
                        Subtitle = item.Address,
                        Item = item,
                        Icon = ImageSource.FromResource("JalvoRio.Images.POSTerminal.sklad_torgovlya.png"),
                    });
                }

                // Each row shows the store icon, the object name over its address (the address is
                // cut at the tail when too long) and a detail arrow. MyHelpers.GetViewCell wraps
                // the layout as the row's cell.
                AvailableObjectsView = new ListView()
                {
                    SeparatorVisibility = SeparatorVisibility.None,
                    HasUnevenRows = true,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    ItemTemplate = new DataTemplate
                    (
                        () =>
                        {
                            Image img_Avatar = new Image()
                            {
                                Aspect = Aspect.AspectFit,
                                HorizontalOptions = LayoutOptions.Start,
                                VerticalOptions = LayoutOptions.Center,
                                HeightRequest = 34,
                                WidthRequest = 34
                            };
                            img_Avatar.SetBinding(Image.SourceProperty, "Icon");
                            Label lbl_Name = new Label()
                            {
                                VerticalOptions = LayoutOptions.Center,
                                TextColor = Color.FromRgba(0, 0, 0, 250),
                                FontSize = 16
                            };
                            lbl_Name.SetBinding(Label.TextProperty, "Title");
                            Label lbl_SubTitle = new Label()
                            {
                                VerticalOptions = LayoutOptions.Center,
                                TextColor = Color.FromRgba(0, 0, 0, 200),
                                FontSize = 12,
                                LineBreakMode = LineBreakMode.TailTruncation
                            };
                            lbl_SubTitle.SetBinding(Label.TextProperty, "Subtitle");

                            StackLayout stl_Left_Image = new StackLayout()
                            {
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                Padding = new Thickness(0),
                                Orientation = StackOrientation.Horizontal,
                                Children =
                                {
                                    img_Avatar,
                                    new StackLayout()
                                    {
                                        VerticalOptions = LayoutOptions.Center,
                                        HorizontalOptions = LayoutOptions.StartAndExpand,
                                        Spacing = 0,
                                        Padding = new Thickness(10,0),
                                        Children =
                                        {
                                            lbl_Name,
                                            lbl_SubTitle
                                        }
                                    },
                                    new Image()
                                    {
                                        Source = ImageSource.FromResource("JalvoRio.Images.detail.png"),
                                        HorizontalOptions = LayoutOptions.End,
                                        VerticalOptions = LayoutOptions.Center,
                                        Aspect = Aspect.AspectFit,
                                        HeightRequest = 17
                                    }
                                }
                            };
                            return MyHelpers.GetViewCell(stl_Left_Image);
                        }
                    ),
                };
                AvailableObjectsView.ItemsSource = AvailableObjectsList;
                // Each build creates a new ListView, so the handler is attached once per list
                // instance.
                AvailableObjectsView.ItemSelected += OnSelectedItem;
                AvailableObjectsView.BackgroundColor =  Color.FromHex("#FFffffff");
                _contentView = new ContentView()
                {
                    Padding = new Thickness(0),
                    Content = AvailableObjectsView
                };
            }
            // Title and content are applied after the branch, so every screen gets the same outer
            // layout.
            PageTitle = _ViewTitle;
            StackLayout mainLayout = new StackLayout();
            mainLayout.VerticalOptions = LayoutOptions.FillAndExpand;
            mainLayout.Children.Add(_contentView);
            PageContent = mainLayout;
            // Re-enables the clicks that BeginLogin or OnSelectedItem blocked, because every
            // screen change ends here.
            IsDisabledForm = false;
            // The update check runs on a background task and does not change the screen; only a
            // non-blank result is stored in NewVersion.
            Task.Factory.StartNew(() =>
            {
                String _NewVersion = Logic.POSTerminal.UpdateNotoficationManager.Run();
                if (!String.IsNullOrWhiteSpace(_NewVersion))
                    NewVersion = _NewVersion;
            });
        }

        /// <summary>
        /// The four view factories each pass _EnvrService and this page to a new view instance, so
        /// a screen is built from scratch on every SetView.
        /// </summary>
        private ContentView GetLoginView()
        {
            return new LoginView(_EnvrService, this);
        }

        private ContentView GetCertsView()
        {
            return new CertsListView(_EnvrService, this);
        }

        private ContentView GetNewVersionView()
        {
            return new NewVersionView(_EnvrService, this);
        }

        private ContentView GetShowClosedView()
        {
            return new ShowClosedView(_EnvrService, this);
        }

        /// <summary>
        /// Runs when the page becomes visible again, for example after a pushed register form is
        /// popped. It re-enables the form that BeginLogin or OnSelectedItem left disabled before
        /// navigating.
        /// </summary>
        protected override void OnAppearing()
        {
            IsDisabledForm = false;
            // Back from the closed registers (which clears ViewClosed) the choice is shown anew.
            if (viewMode == TypeView.ViewClosed)
                SetView();
            base.OnAppearing();
        }

        /// <summary>
        /// Back moves one screen toward Login. MainMenu goes to SelectCert or Login, SelectCert
        /// goes to Login, ViewClosed goes to SelectCert, and Login and NewVersionPresent leave the
        /// press to the platform.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (viewMode == TypeView.MainMenu)
            {
                // Only keys with at least one signing certificate count. Two such keys, or a
                // single key that also holds a signing certificate already past DateTimeEnd, lead
                // back to certificate selection. One key whose signing certificates are all still
                // valid, or no such key at all, signs the user out. Example: one key with a
                // signing certificate that ended yesterday gives SelectCert.
                if (Core.Crypto.SecretKeys.Count(k => k.Certificates.Any(s => s.CanSign)) > 1 ||
                    (Core.Crypto.SecretKeys.Count(k => k.Certificates.Any(s => s.CanSign)) == 1 &&
                     Core.Crypto.SecretKeys.First(k => k.Certificates.Any(s => s.CanSign)).Certificates.
                         Any(s => s.CanSign && s.DateTimeEnd < DateTime.Now)))
                    viewMode = TypeView.SelectCert;
                else
                {
                    // Clearing the authorization flag marks the user as signed out before the
                    // login screen is built.
                    App.IsAutorization = false;
                    viewMode = TypeView.Login;
                }
            }
            else if (viewMode == TypeView.SelectCert)
            {
                App.IsAutorization = false;
                viewMode = TypeView.Login;
            }
            else if (viewMode == TypeView.ViewClosed)
            {
                viewMode = TypeView.SelectCert;
            }
            else
                // On the login screen the platform handles the back press.
                return false;
            // The view is switched, so the back press is handled here.
            return true;
        }

        /// <summary>
        /// Opens the register form for the tapped tax object. The selection is cleared first so the
        /// same row can be tapped again; that assignment raises ItemSelected again with a null
        /// item, which the type test below ignores.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;
            // A tap while a form is opening or a login is running is ignored.
            if (IsDisabledForm)
                return;
            if (e.SelectedItem is MyMenuItem item)
            {
                // Only rows that carry a TaxObjectItem open a register. The chosen object is
                // stored in POSTerminalService.TaxObjectItem before the form is pushed.
                if (item.Item is TaxObjectItem itemTaxObject)
                {
                    IsDisabledForm = true; //Пока не загрузится страница, блокируем все клики
                    POSTerminalService.TaxObjectItem = itemTaxObject;
                    Navigation.PushAsync(new CashRegisterForm(this, itemTaxObject), true);
                }
            }
        }

        /// <summary>
        /// What the header button does depends on the screen: sign in on SelectCert, leave the
        /// update screen for Login, and on ViewClosed either open the closed registers or go to the
        /// point-of-sale list.
        /// </summary>
        protected override void HeaderButtonClick()
        {
            base.HeaderButtonClick();
            if (viewMode == TypeView.SelectCert)
            {
                ShowMask();
                // BeginLogin runs on a worker task while the mask is shown; its outcomes hide the
                // mask again from the main thread.
                Task.Run(() =>
                {
                    BeginLogin(SelectedKey, KeyPwd);
                });
            }
            else if (viewMode == TypeView.NewVersionPresent)
            {
                App.IsAutorization = false;
                viewMode = TypeView.Login;
            }
            else if (viewMode == TypeView.ViewClosed)
            {
                // The flag is set when the login found closed registers but no objects to work
                // with. Then the closed registrars are wrapped in a new TaxObjectItem and opened;
                // otherwise the button leads to the point-of-sale list.
                if (POSTerminalService.ViewClosed)
                {
                    TaxObjectItem itemTaxObject = new TaxObjectItem();
                    itemTaxObject.TransactionsRegistrars = POSTerminalService.ClosedTaxItems.ToArray();
                    POSTerminalService.TaxObjectItem = itemTaxObject;
                    Navigation.PushAsync(new CashRegisterForm(this, itemTaxObject), true);
                }
                else
                {
                    // The header button is hidden here because the MainMenu branch of SetView does
                    // not set its visibility.
                    SetHeaderButtonVisible(false);
                    viewMode = TypeView.MainMenu;
                }
            }
        }

        /// <summary>
        /// Signs in with the selected key. Core.Crypto.KeyCheck validates the key and password. On
        /// success AuthCert authenticates, the certificate id is saved and the checks are loaded.
        /// Then either a pending offline session is resumed or reconciled, or the available tax
        /// objects are fetched from the server. Called from a worker task; screen changes are
        /// posted to the main thread.
        /// </summary>
        public void BeginLogin(KeyItem selectedKey, String pwd)
        {
            // IsDisabledForm also guards against re-entry: a second login started before the first
            // one ends returns here. The outcomes below set it back to false directly, through
            // SetView, or through OnAppearing after navigation.
            if (IsDisabledForm)
                return;
            IsDisabledForm = true;
            switch (Core.Crypto.KeyCheck(selectedKey, pwd))
            {
                case KeyItem.CheckResult.noError:
                    Logic.POSTerminal.Authentication.AuthCert(selectedKey, pwd, (error, obj) =>
                    {
                        if (error == 0)
                        {
                            //Сохраняем сертификат для дальнейшей авторизации
                            Core.Config.Values.Settings["SavedCertificate"].Value = Core.Crypto.Cert.Id;
                            Core.Config.Save();
                            // The choice between offline and online sign-in is made inside the
                            // LoadChecks callback, after the checks are loaded.
                            _EnvService.LoadChecks((ok, data) =>
                            {                                
                                // Offline path: needs a register state, an RRO and an offline tax
                                // object, and the offline data must either be sending already or
                                // Store.NeedSendOfflineData must report data to send for the
                                // session. Otherwise the online sign-in fetches the available
                                // objects.
                                if(POSTerminalService.RROState != null && _EnvService.RRO != null &&
                                    _EnvrService.OfflineData.TaxObject != null && (_EnvService.OfflineData.StartSend ||
                                        Store.NeedSendOfflineData(_EnvService.OfflineData.RROState.NextLocalNumForSend,
                                            _EnvrService.OfflineData.RRO.NumFiscal, _EnvrService.OfflineData.RROState.OfflineSessionId)))
                                {                                    
                                    // On this path the user counts as authorized without a fresh
                                    // object list. The server's register status is fetched to
                                    // compare the numbering.
                                    App.IsAutorization = true;
                                    RequestStatusRRO rroState = _EnvService.GetStatusRRO();
                                    // The stored offline check and Z-report of the session; their
                                    // order numbers are compared with the server's next local
                                    // number.
                                    CHECK minCheck = Store.GetLastOfflineCheck(_EnvService.OfflineData.RROState.OfflineSessionId);
                                    ZREP minZrep = Store.GetLastOfflineZRep(_EnvService.OfflineData.RROState.OfflineSessionId);
                                    if(minCheck != null || minZrep != null)
                                    {
                                        // Takes the lower of the two order numbers and ignores a
                                        // missing document. Check 15 and Z-report 12 give 12. With
                                        // no Z-report the check's number is used. With no check
                                        // the comparison is false and the Z-report's number is
                                        // used.
                                        long minCheckOrDocNum = minZrep == null || minCheck?.CHECKHEAD.ORDERNUM < minZrep.ZREPHEAD.ORDERNUM ? 
                                            minCheck.CHECKHEAD.ORDERNUM : minZrep.ZREPHEAD.ORDERNUM;
                                        // A server next number above that document number means
                                        // the numbering no longer matches. Example: server next 20
                                        // and document 12 show the mismatch dialog, while server
                                        // next 12 continues the session offline.
                                        if (rroState != null && rroState.NextLocalNum > minCheckOrDocNum)
                                        {
                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                ShowMessageYesNo("Помилка!", "Нумерація чеків не відповідає даним фіскального сервера. Фіскалізація чеків поточної офлайн сесії неможлива.\r\n\r\nВидалити дані офлайн сесії?", (resultDialog, value) =>
                                                {
                                                    // Yes discards the session: the data is deleted,
                                                    // offline mode and sending are cleared and saved,
                                                    // then checks missing locally are fetched before the
                                                    // register menu opens. No keeps the data and opens
                                                    // the register menu as it is.
                                                    if (resultDialog == DialogResultType.Yes)
                                                    {
                                                        // Offline numbering restarts at 1 because the
                                                        // session data is being discarded.
                                                        POSTerminalService.SetNextOfflineCheckNum(1);
                                                        Store.DeleteOfflineSessionData(0, POSTerminalService.CashRegisterItem.NumFiscal, POSTerminalService.RROState.OfflineSessionId);
                                                        _EnvrService.OfflineMode = false;
                                                        _EnvrService.OfflineData.StartSend = false;
                                                        _EnvrService.OfflineData.BeginOfflineDocID = null;
                                                        ReturnToOnline.SetupCheckNextNum(_EnvrService.OfflineData.RROState.OfflineSessionId);
                                                        Store.SaveOfflineData(_EnvrService.OfflineData);
                                                        // Next number the local store expects, which is the
                                                        // last stored check number plus one; for example, 40
                                                        // stored gives 41.
                                                        long nextLocalNum = Store.GetLastCheckNum(POSTerminalService.CashRegisterItem.NumFiscal) + 1;
                                                        // Catch-up runs only when the store already has
                                                        // checks (nextLocalNum above 1) and the server is
                                                        // ahead. Example: local 41 and server next 44 fetch
                                                        // 41, 42 and 43.
                                                        if(nextLocalNum > 1 && rroState.NextLocalNum > nextLocalNum)
                                                        {
                                                            Device.BeginInvokeOnMainThread(() =>
                                                            {
                                                                bool srvError = false;
                                                                // Numbers are processed in turn and the next check
                                                                // number moves past each one. The loop stops at the
                                                                // server's next number, or at the first failed
                                                                // fetch, which is reported as a lost connection.
                                                                while (!srvError && nextLocalNum < rroState?.NextLocalNum)
                                                                {
                                                                    if (_EnvrService.ProcessCheckByNum(nextLocalNum, POSTerminalService.CashRegisterItem.NumFiscal))
                                                                        POSTerminalService.SetNextCheckNum(++nextLocalNum);
                                                                    else
                                                                        srvError = true;
                                                                }

                                                                if (srvError)
                                                                    ShowMessage("Увага!", "Відсутній зв'язок з фіскальним сервером, спробуйте пізніше.");
                                                                else
                                                                    ShowMessage("", "Cинхронізацію завершено.");
                                                            });
                                                        }

                                                        Device.BeginInvokeOnMainThread(() =>
                                                        {
                                                            // Both answers end at the register menu; the bool
                                                            // tells it whether the shift is open.
                                                            Navigation.PushAsync(new CashRegisterMenuForm(this, POSTerminalService.RROState.ShiftState == CashRegisterState.Opened), true);
                                                            HideMask();
                                                            IsDisabledForm = false;
                                                        });
                                                    }
                                                    else
                                                    {
                                                        Device.BeginInvokeOnMainThread(() =>
                                                        {
                                                            Navigation.PushAsync(new CashRegisterMenuForm(this, POSTerminalService.RROState.ShiftState == CashRegisterState.Opened), true);
                                                            HideMask();
                                                            IsDisabledForm = false;
                                                        });
                                                    }
                                                });
                                            });
                                        }
                                        else
                                        {
                                            // No mismatch, so the session goes on offline. When
                                            // DeleteEndOfflineCheckAndReturnNum returns a pair,
                                            // Item1 becomes the next check number. Item2 is parsed
                                            // by ParseLocalOfflineNum, and only a positive result
                                            // replaces the next offline number.
                                            var val = ReturnToOnline.DeleteEndOfflineCheckAndReturnNum(POSTerminalService.RROState.OfflineSessionId);
                                            if(val != null)
                                            {
                                                POSTerminalService.SetNextCheckNum(val.Item1);
                                                long localNum = POSTerminalService.ParseLocalOfflineNum(val.Item2);
                                                if(localNum > 0)
                                                    POSTerminalService.SetNextOfflineCheckNum(localNum);
                                            }
                                            ReturnToOnline.SetupCheckNextNum(_EnvrService.OfflineData.RROState.OfflineSessionId);
                                            // Offline mode resumes and the return-to-online timer
                                            // starts; it runs only while the RRO has a positive
                                            // fiscal number.
                                            _EnvService.OfflineMode = true;
                                            RunTimer();
                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                Navigation.PushAsync(new CashRegisterMenuForm(this, POSTerminalService.RROState.ShiftState == CashRegisterState.Opened), true);
                                                HideMask();
                                                IsDisabledForm = false;
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // No stored offline check or Z-report, so the offline
                                        // state is cleared and saved and the register works
                                        // online.
                                        _EnvrService.OfflineMode = false;
                                        _EnvrService.OfflineData.StartSend = false;
                                        _EnvrService.OfflineData.BeginOfflineDocID = null;
                                        ReturnToOnline.SetupCheckNextNum(_EnvrService.OfflineData.RROState.OfflineSessionId);
                                        Store.SaveOfflineData(_EnvrService.OfflineData);
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            Navigation.PushAsync(new CashRegisterMenuForm(this, POSTerminalService.RROState.ShiftState == CashRegisterState.Opened), true);
                                            HideMask();
                                            IsDisabledForm = false;
                                        });
                                    }
                                }
                                else
                                {
                                    // Online sign-in. The first callback gets the server's answer;
                                    // the second passes its message and answer delegate on to
                                    // OfflineConfirmation.
                                    _EnvService.GetAvailableObjects((response) =>
                                    {
                                        if (response.StatusCode == HttpStatusCode.OK)
                                        {
                                            POSTerminalService.AvailableObjects = (response.Response as ResponseObjects);
                                            // Closed registers are looked up for the signed-in
                                            // certificate against the returned objects; the non-OK
                                            // branch below looks them up by certificate alone.
                                            POSTerminalService.ClosedTaxItems = Store.GetClosedRegistrarItems(Core.Crypto.Cert, POSTerminalService.AvailableObjects.TaxObjects);
                                            // There are three outcomes. With objects present, the
                                            // ViewClosed choice is shown when closed registers
                                            // exist, otherwise the list. With no objects but
                                            // closed registers, a view-only register form opens.
                                            // With neither, an alert is shown and the form is
                                            // re-enabled.
                                            if (POSTerminalService.AvailableObjects.TaxObjects != null &&
                                                POSTerminalService.AvailableObjects.TaxObjects.Length > 0)
                                            {
                                                App.IsAutorization = true;
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    HideMask();
                                                    SetHeaderButtonVisible(false);
                                                    if (POSTerminalService.AvailableObjects.TaxObjects.Length > 0 &&
                                                        POSTerminalService.ClosedTaxItems.Count > 0)
                                                        viewMode = TypeView.ViewClosed;
                                                    else
                                                        viewMode = TypeView.MainMenu;
                                                });
                                            }
                                            else if (POSTerminalService.ClosedTaxItems.Count > 0)
                                            {
                                                // ViewClosed marks view-only mode. The form stays
                                                // disabled here until OnAppearing runs when the user
                                                // returns to this page.
                                                POSTerminalService.ViewClosed = true;
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    DisplayAlert("Увага!", "Користувач не зареєстрований як касир." + Environment.NewLine + "Програма працює в режимі перегляду.", "OK");
                                                    HideMask();
                                                    TaxObjectItem itemTaxObject = new TaxObjectItem();
                                                    itemTaxObject.TransactionsRegistrars = POSTerminalService.ClosedTaxItems.ToArray();
                                                    POSTerminalService.TaxObjectItem = itemTaxObject;
                                                    Navigation.PushAsync(new CashRegisterForm(this, itemTaxObject), true);
                                                });
                                            }
                                            else
                                            {
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    HideMask();
                                                    IsDisabledForm = false;
                                                    DisplayAlert("Увага!", "Відсутні доступні об'єкти", "OK");
                                                });
                                            }
                                        }
                                        else
                                        {
                                            POSTerminalService.ClosedTaxItems = Store.GetClosedRegistrarItems(Core.Crypto.Cert);
                                            if (POSTerminalService.ClosedTaxItems.Count > 0)
                                            {
                                                POSTerminalService.ViewClosed = true;
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    // A 409 Conflict is reported as a failed request for
                                                    // business units, and any other status as the user
                                                    // not being registered as a cashier; both continue
                                                    // in view mode.
                                                    DisplayAlert("Увага!",
                                                        (response.StatusCode == HttpStatusCode.Conflict ?
                                                            "Помилка запиту доступних господарських одиниць." :
                                                            "Користувач не зареєстрований як касир.") + Environment.NewLine + "Програма працює в режимі перегляду.", "OK");
                                                    HideMask();
                                                    TaxObjectItem itemTaxObject = new TaxObjectItem();
                                                    itemTaxObject.TransactionsRegistrars = POSTerminalService.ClosedTaxItems.ToArray();
                                                    POSTerminalService.TaxObjectItem = itemTaxObject;
                                                    Navigation.PushAsync(new CashRegisterForm(this, itemTaxObject), true);
                                                });
                                            }
                                            else
                                            {
                                                Device.BeginInvokeOnMainThread(() =>
                                                {
                                                    HideMask();
                                                    IsDisabledForm = false;
                                                    // Without closed registers the server's message is
                                                    // shown and the user stays on the current screen.
                                                    DisplayAlert("Помилка!", response.Message, "OK");
                                                });
                                            }
                                        }
                                    },(res, answerDelegate) =>
                                    {
                                        // The form is re-enabled before OfflineConfirmation, which
                                        // posts its own work to the main thread again.
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            HideMask();
                                            IsDisabledForm = false;
                                            OfflineConfirmation(res.Message, answerDelegate);
                                        });
                                    });
                                }
                            });
                        }
                        else
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                HideMask();
                                IsDisabledForm = false;
                                // A failed AuthCert passes its error text in obj, which is shown
                                // as it is.
                                DisplayAlert("Увага!", (string)obj, "OK");
                            });
                    });
                    break;
                // Blocked or unreadable keys share the wrong-certificate message; a wrong password
                // gets its own message.
                case KeyItem.CheckResult.allBlocked:
                case KeyItem.CheckResult.cantRead:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        HideMask();
                        IsDisabledForm = false;
                        DisplayAlert("Увага!", Language.Desktop.Authentication.WrongCert, "OK");
                    });
                    break;
                case KeyItem.CheckResult.wrongKeyPass:
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        HideMask();
                        IsDisabledForm = false;
                        DisplayAlert("Увага!", Language.Desktop.Authentication.WrongKeyPass, "OK");
                    });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Decides whether to enter offline mode. It only shows msg when the app is already
        /// offline, has no register state, msg contains OFFLINE_RETCHECK_MSG, switching is
        /// forbidden, or the session lacks offline support or an id. Otherwise it tries to go
        /// offline, and on success it starts the timer and calls answerDelegate so the caller
        /// carries on offline.
        /// </summary>
        public void OfflineConfirmation(String msg, OfflineAnswerDelegate answerDelegate)
        {
            // The whole decision, including reading OfflineMode, runs on the main thread whatever
            // thread the caller is on.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Offline switching is considered only while online and with a known register
                // state; otherwise msg is shown and the hold below is released.
                if(!_EnvService.OfflineMode && POSTerminalService.RROState != null)
                {
                    if (msg.Contains(POSTerminalService.OFFLINE_RETCHECK_MSG))
                    {
                        DisplayAlert("Відсутній зв'язок з фіскальним сервером", msg, "OK");
                    }
                    else if (_EnvService.CannotSwitchToOffline || (_EnvrService.OfflineData.RROState != null && (!_EnvrService.OfflineData.RROState.OfflineSupported || _EnvrService.OfflineData.RROState.OfflineSessionId == null)))
                        DisplayAlert("Відсутній зв'язок з фіскальним сервером", msg, "OK");
                    else
                    {
                        // OfflineMode is set before CheckCanCreate runs, and it is set back when
                        // the check fails.
                        _EnvService.OfflineMode = true;
                        if (!POSTerminalService.CheckCanCreate(out var errorMessage,
                                out var errorDetail))
                        {
                            ShowMessage("Увага!", "Виконати перехід у режим офлайн неможливо:." + Environment.NewLine + errorMessage);
                            DisplayAlert("Відсутній зв'язок з фіскальним сервером", errorMessage, "OK");
                            _EnvService.OfflineMode = false;
                        }
                        else
                        {
                            DisplayAlert("Відсутній зв'язок з фіскальним сервером", POSTerminalService.BEGIN_OFFLINE_SESSION, "OK");
                            // The timer starts only once offline creation is allowed. The caller
                            // continues through answerDelegate only in that case, and its
                            // hold on the return online stays until its document is made.
                            RunTimer();
                            answerDelegate?.Invoke();
                            return;
                        }
                    }
                }
                else
                    DisplayAlert("Відсутній зв'язок з фіскальним сервером", msg, "OK");
                // The document does not go on offline: its sender's hold on the return online ends.
                POSTerminalService.StopReturnToOnline = false;
            });
        }

        /// <summary>
        /// Starts or restarts the return-to-online timer, with the first tick at once and then one
        /// every 60000 ms. Nothing happens without an RRO with a positive fiscal number, because a
        /// null RRO makes the lifted comparison false.
        /// </summary>
        public void RunTimer()
        {
            if (!(_EnvService.RRO?.NumFiscal > 0))
                return;

            // The timer is created once; later calls only reset its schedule with Change.
            if (_timer == null)
                _timer = new Timer(TimerProc);
            _timer.Change(0, timerInterval);
        }

        /// <summary>
        /// Asks whether to discard the offline session after TimerProc caught a ServerDataError.
        /// Yes clears the session and brings local checks up to the server; No keeps the data.
        /// </summary>
        public void ClearOfflineDataConfirmation(String msg)
        {
            ShowMessageYesNo("Помилка!", $"Помилка повернення в режим онлайн: {msg}\r\n\r\nВидалити дані офлайн сесії?",
                                (result, val) =>
                                {
                                    if (result == DialogResultType.Yes)
                                    {
                                        POSTerminalService.SetNextOfflineCheckNum(1);
                                        // The server's number now: other terminals may have gone on
                                        // since the refusal.
                                        RequestStatusRRO rroState = _EnvService.GetStatusRRO();
                                        // If the status request returns nothing, the previous
                                        // NextLocalNumForSend is kept.
                                        if (rroState != null)
                                            POSTerminalService.RROState.NextLocalNumForSend = rroState.NextLocalNum;
                                        // The server registered none of the session (a refused
                                        // package is not kept), its begin document below
                                        // NextLocalNumForSend included, so all of it goes.
                                        Store.DeleteOfflineSessionData(0,
                                                                        POSTerminalService.CashRegisterItem.NumFiscal,
                                                                        POSTerminalService.RROState.OfflineSessionId);
                                        // Documents the server numbered meanwhile (another terminal's)
                                        // are fetched, as at sign-in, up to its next number.
                                        long num = Store.GetLastCheckNum(POSTerminalService.CashRegisterItem.NumFiscal) + 1;
                                        // Example: last stored check 40 and server next 43 process
                                        // 41 and 42. A failed ProcessCheckByNum ends the loop
                                        // early without a message.
                                        while (num < POSTerminalService.RROState.NextLocalNumForSend && _EnvService.ProcessCheckByNum(num, POSTerminalService.CashRegisterItem.NumFiscal))
                                            num++;
                                        _EnvService.OfflineMode = false;
                                        _EnvService.OfflineData.StartSend = false;
                                        _EnvService.OfflineData.BeginOfflineDocID = null;
                                        Store.SaveOfflineData(_EnvrService.OfflineData);
                                        _EnvService.ServerDataErrorMessage = null;
                                    }
                                    else
                                    {
                                        // With the data kept, the error text stays in
                                        // ServerDataErrorMessage; Yes clears it instead.
                                        _EnvService.ServerDataErrorMessage = msg;
                                    }    
                                }); 
        }


        /// <summary>
        /// Timer callback for the return to online. It skips the tick while StopReturnToOnline is
        /// set, lets one attempt run at a time, suspends the timer, asks the server for the
        /// register status and runs ReturnToOnline on the main thread. A ServerDataError offers to
        /// clear the offline data; other errors roll back the last offline check and re-arm the
        /// timer once the message is closed.
        /// </summary>
        private void TimerProc(object obj)
        {
            // The single-argument Timer constructor used in RunTimer passes the timer itself as
            // state, so this cast yields _timer.
            Timer timer = (Timer)obj;
                //Проверяем не изменилась ли Online модель РРО 
                //модели могли быть перезагружены после потери связи,
                //в этом случае таймер надо остановить
            if (!(_EnvService.RRO?.NumFiscal > 0))
            {
                timer.Change(-1, -1);
                return;
            }
            // Only this tick is skipped; the timer keeps its schedule.
            if (POSTerminalService.StopReturnToOnline)
                return;
            // Test and set under the lock, so two overlapping ticks cannot both start an attempt.
            lock (this)
            {
                if (_running)
                    return;
                _running = true;
            }
            try
            {
                // The flag is cleared together with _running on every exit below: in the finally
                // block, in the failure callback and in the catch.
                POSTerminalService.RunningReturnToOnline = true;
                // Suspended for the attempt. The null-status, exception and failure paths re-arm
                // it with timerInterval; a finished ReturnToOnline, a ServerDataError, a 401 or
                // another status leave it stopped until RunTimer is called again.
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                // After the success callback come the fiscal number and the offline session's id
                // and seed; the last callback resets the flags and re-arms the timer.
                _EnvrService.GetRequestStatusRRO((response) =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            HideMask();
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                RequestStatusRRO statusRRO = null;
                                if (response.Response != null)
                                {
                                    // The response object is serialized to XML and read back as
                                    // RequestStatusRRO, which gives a typed status from the
                                    // untyped Response.
                                    string xmlStr = _EnvrService.SerializeXML<RequestStatusRRO>(response.Response);
                                    statusRRO = _EnvrService.DeserializeXML<RequestStatusRRO>(xmlStr);
                                }
                                if (statusRRO != null)
                                {
                                    IsDisabledForm = true;
                                    // The server's next local number is stored in
                                    // NextLocalNumForSend before ReturnToOnline runs.
                                    POSTerminalService.RROState.NextLocalNumForSend = statusRRO.NextLocalNum;
                                    ReturnToOnline ret = new ReturnToOnline();
                                    try
                                    {
                                        ShowMask();
                                        // Run is called on the main thread here. Its callback
                                        // re-enables the form and hands its message and answer
                                        // delegate to OfflineConfirmation.
                                        bool returned = ret.Run((res, answerDelegate) =>
                                        {
                                            Device.BeginInvokeOnMainThread(() =>
                                            {
                                                this.HideMask();
                                                this.IsDisabledForm = false;
                                                this.OfflineConfirmation(res.Message, answerDelegate);
                                            });
                                        });
                                        HideMask();
                                        IsDisabledForm = false;
                                        // Run's result only decides whether success is announced;
                                        // offline mode is left once Run returns without throwing.
                                        if (returned)
                                            ShowMessage("","Повернення в режим онлайн виконано");
                                        _EnvService.OfflineMode = false;
                                    }
                                    catch (ServerDataError sde)
                                    {
                                        HideMask();
                                        IsDisabledForm = false;
                                        // The user is asked whether to discard the session; a
                                        // blank exception message falls back to the full exception
                                        // text.
                                        ClearOfflineDataConfirmation(String.IsNullOrWhiteSpace(sde.Message) ? sde.ToString() : sde.Message);
                                    }
                                    catch (Exception ex)
                                    {
                                        HideMask();
                                        IsDisabledForm = false;
                                        // Any other failure rolls back as at sign-in: Item1
                                        // becomes the next check number, a positive parsed Item2
                                        // becomes the next offline number, then the offline data
                                        // is saved.
                                        Tuple<long, string> chVals = ReturnToOnline.DeleteEndOfflineCheckAndReturnNum(_EnvService.OfflineData.RROState.OfflineSessionId);
                                        if (chVals != null)
                                        {
                                            POSTerminalService.SetNextCheckNum(chVals.Item1);
                                            long localNum = POSTerminalService.ParseLocalOfflineNum(chVals.Item2);
                                            if (localNum > 0)
                                                POSTerminalService.SetNextOfflineCheckNum(localNum);
                                            Store.SaveOfflineData(_EnvrService.OfflineData);
                                        }
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            this.ShowMessage("", $"Помилка повернення в режим онлайн: " + (String.IsNullOrWhiteSpace(ex.Message) ? ex.ToString() : ex.Message),
                                                (e, k) =>
                                                {
                                                    // The timer is re-armed only after the user closes
                                                    // the error message, so no new attempt starts while
                                                    // the dialog is open.
                                                    timer.Change(timerInterval, timerInterval);
                                                }); 
                                        });
                                    }
                                }
                                else
                                {
                                    // No usable status, so the next attempt comes after one
                                    // interval.
                                    timer.Change(timerInterval, timerInterval);
                                }
                            }
                            else if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                // A 401 shows the server's message and schedules no retry.
                                Device.BeginInvokeOnMainThread(() => {
                                    ShowMessage("", response.Message);
                                }); 
                            }
                        }
                        finally
                        {
                            // Runs on the main thread after the callback's work, so the next tick
                            // can start once this attempt is over.
                            _running = false;
                            POSTerminalService.RunningReturnToOnline = false;
                        }
                    });
                }, _EnvService.RRO.NumFiscal, _EnvService.OfflineData.RROState.OfflineSessionId, _EnvService.OfflineData.RROState.OfflineSeed,
                (res, answerDelegate) =>
                {
                    // Failure callback of the status request: clears the flags and retries after
                    // one interval.
                    _running = false;
                    POSTerminalService.RunningReturnToOnline = false;
                    timer.Change(timerInterval, timerInterval);
                });
            }
            catch
            {
                // The request threw before any callback ran; the same reset and retry apply.
                _running = false;
                POSTerminalService.RunningReturnToOnline = false;
                timer.Change(timerInterval, timerInterval);
            }
        }


        /// <summary>
        /// Repeats the constructor's setup: configuration loads with the DependencyService platform
        /// info and SQLite connection, then the mask is hidden and the view rebuilt on the main
        /// thread.
        /// </summary>
        private void Init()
        {
            Core.Config.init(DependencyService.Get<IPlatformInfo>(),
                                DependencyService.Get<Core.DataIO.SQLiteConnection>(),
                                () =>
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        HideMask();
                                        SetView();
                                    });
                                });
        }
        /// <summary>
        /// Same check as the task SetView starts, run on the calling thread; a blank result from
        /// the manager keeps NewVersion.
        /// </summary>
        private void CheckNewVersion()
        {
            String _NewVersion = Logic.POSTerminal.UpdateNotoficationManager.Run();
            if (!String.IsNullOrWhiteSpace(_NewVersion))
                NewVersion = _NewVersion;
        }
    }
}
