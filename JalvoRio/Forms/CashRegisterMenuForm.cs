/*
 * Builds the cash-register menu page, whose list items depend on whether the shift is open, and
 * sends each tapped item to a handler that checks preconditions and then opens the next page.
 * SetView creates the list, a nomenclature shortcut and the header, and SetMenu fills the list
 * from GetMenu, which reads StateIsOpened together with the shared POSTerminalService flags. Most
 * handlers run the same checks in the same order: a pending server-data error, then
 * POSTerminalService.CheckCanCreate, then CheckCanMakeAddNew. After navigating they set
 * IsDisabledForm, so further taps are ignored until OnAppearing clears it. Opening and closing the
 * shift go through _EnvrService callbacks, which update StateIsOpened and the saved offline shift
 * state on the main thread and then rebuild the header and menu.
 */
using Core;
using Core.Events;
using Logic.POSTerminal;
using System;
using System.Collections.ObjectModel;
using System.Net;
using Xamarin.Forms;
using JalvoRio.Model;
using POSTerminal = JalvoRio.Forms.POSTerminal;

namespace JalvoRio.Forms
{
    /// <summary>
    /// The page title, page content, busy flag, mask and message helpers used below are inherited
    /// from the base page, not declared here.
    /// </summary>
    public class CashRegisterMenuForm : Views.BaseContentPage
    {

        /// <summary>
        /// Main menu page, handed to every child form and used to show the clear-offline-data and
        /// offline-mode confirmation dialogs.
        /// </summary>
        MainMenuForm _mainForm;
        /// <summary>
        /// List whose ItemsSource is replaced as a whole by SetMenu whenever the shift state
        /// changes.
        /// </summary>
        ListView CashRegisterMenuView;

        /// <summary>
        /// True when the shift is treated as open. It selects the item set in GetMenu and the
        /// caption in SetHeaderTitle, and after construction it is changed only inside the
        /// open-shift and report callbacks.
        /// </summary>
        bool StateIsOpened;

        //
        // Constructor
        //
        public CashRegisterMenuForm(MainMenuForm mainForm, bool stateIsOpened)
        {

            // Must be assigned before SetView runs, because SetView builds both the menu and the
            // header from it.
            StateIsOpened = stateIsOpened;
            _mainForm = mainForm;
            SetView();

        }

        /// <summary>
        /// Builds the whole page once: the templated list, the bottom shortcut and the header. It
        /// ends by unlocking the page so taps are accepted.
        /// </summary>
        public void SetView()
        {

            SetHeaderBackButtonVisible(true);

            CashRegisterMenuView = new ListView
            {

                SeparatorVisibility = SeparatorVisibility.None,

                HasUnevenRows = true,

                VerticalOptions = LayoutOptions.Start,

                ItemTemplate = new DataTemplate(() =>
                {

                    // Each cell is a row made of an icon, a title bound to the item's Title and a
                    // fixed trailing image.
                    Label TitleLabel = new Label()
                    {
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.FromRgba(0, 0, 0, 250),
                        FontSize = 16,
                    };

                    TitleLabel.SetBinding(Label.TextProperty, "Title");

                    // The resource set here is only an initial value; the Icon binding below
                    // replaces it once a MyMenuItem is bound to the cell.
                    var ListViewIcon = new Image
                    {
                        Source = ImageSource.FromResource(@"JalvoRio.Images.detail.png"),
                        Aspect = Aspect.AspectFit,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        HeightRequest = (34),
                        WidthRequest = (34)
                    };


                    ListViewIcon.SetBinding(Image.SourceProperty, "Icon");

                    var layout = new StackLayout
                    {

                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Padding = new Thickness(0),
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            ListViewIcon,
                            new StackLayout
                            {
                                VerticalOptions = LayoutOptions.Center,
                                HorizontalOptions = LayoutOptions.StartAndExpand,
                                Spacing = 0,
                                Padding = new Thickness(10,0,10,0),
                                Children = {
                                    TitleLabel
                                }
                            },
                            new Image
                            {
                                Source = ImageSource.FromResource(@"JalvoRio.Images.detail.png"),
                                Aspect = Aspect.AspectFit,
                                HorizontalOptions = LayoutOptions.End,
                                VerticalOptions = LayoutOptions.Center,
                                HeightRequest = (17),
                            }

                        }
                    };

                    // The template must return a cell, so the helper wraps the row layout in one.
                    return Helpers.MyHelpers.GetViewCell(layout);

                }),
            };

            // The items reflect StateIsOpened and the service flags as they are at construction;
            // later state changes call SetMenu again.
            SetMenu();
            // Every row tap goes through OnSelectedItem, which applies the busy check before the
            // item's action runs.
            CashRegisterMenuView.ItemSelected += OnSelectedItem;

            CashRegisterMenuView.BackgroundColor = Color.FromHex("#FFffffff");

            // Build the page.
            var contentView = new ContentView
            {
                Padding = new Thickness(0, 0, 0, 0),
                Content = CashRegisterMenuView
            };

            // Shortcut to the nomenclature list. Its tap navigates directly, without the
            // server-data checks and without setting IsDisabledForm as list items do.
            Image NomeclatureView = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromResource(@"JalvoRio.Images.nomenclature.png"),
            };

            NomeclatureView.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(o => Navigation.PushAsync(new POSTerminal.NomenclatureListForm(), true))
            });

            // Keeps the shortcut at the bottom right, with 25 units of right and bottom padding on
            // every platform.
            var wrapBox = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 0, ((Device.RuntimePlatform == Device.Android) ? 25 : 25), 25),
                Children = { NomeclatureView }
            };

            // The title depends on StateIsOpened and POSTerminalService state, so it is set here
            // and again by every callback that changes the shift.
            SetHeaderTitle();

            PageContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = {
                    contentView,
                    wrapBox
                }
            };

            // The page starts unlocked so the first tap is accepted.
            IsDisabledForm = false;

        }

        /// <summary>
        /// Builds a two-line title. Line one is a fixed caption when POSTerminalService.ViewClosed
        /// is set. Otherwise it is the CloseShift caption when StateIsOpened is false and the
        /// OpenShift caption when it is true. Line two is the cashbox caption with the local
        /// register number, followed by the fiscal number.
        /// </summary>
        private void SetHeaderTitle()
        {

            PageTitle = ((POSTerminalService.ViewClosed)
                ? "Перегляд закритих" : ((!StateIsOpened) ? Language.POSTerminal.Menu.CloseShift : Language.POSTerminal.Menu.OpenShift))
                + Environment.NewLine
                + Language.POSTerminal.Menu.Cashbox + " " + POSTerminalService.CashRegisterItem.NumLocal
                + " ФН " + POSTerminalService.CashRegisterItem.NumFiscal;

        }

        /// <summary>
        /// Runs again when a pushed child page is popped, which re-enables item taps that the
        /// handlers blocked before navigating.
        /// </summary>
        protected override void OnAppearing()
        {

            IsDisabledForm = false;

            base.OnAppearing();
        }

        /// <summary>
        /// Only forwards to the base behaviour; the report callbacks call it directly and ignore
        /// the returned value.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Clearing the selection first lets the same row be tapped again. Setting SelectedItem to
        /// null raises ItemSelected once more with a null item, which the type test below filters
        /// out. Items with a null Act do nothing.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {

            ((ListView)sender).SelectedItem = null;

            // While a handler has locked the page, taps are swallowed without running any action.
            if (!IsDisabledForm)
            {
                if (e.SelectedItem is MyMenuItem item)
                {
                    item.Act?.Invoke(sender, e);
                }
            }

        }

        /// <summary>
        /// Builds a fresh collection on each call. With an open shift, the five document actions
        /// appear only if the register item is not marked Closed, and the X-report, close-shift and
        /// journal items always appear. With a closed shift, open-shift appears only outside
        /// ViewClosed mode, followed by the journal. Example: StateIsOpened false and ViewClosed
        /// true give a single journal item.
        /// </summary>
        public ObservableCollection<MyMenuItem> GetMenu()
        {

            ObservableCollection<MyMenuItem> Menu = new ObservableCollection<MyMenuItem>();

            if (StateIsOpened)
            {

                // A register marked Closed still gets the report, close-shift and journal items
                // while the shift state is open.
                if (!POSTerminalService.CashRegisterItem.Closed)
                {

                    Menu.Add(new MyMenuItem
                    {
                        Id = 1,
                        Title = Language.POSTerminal.Menu.Newcheck,
                        Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.zp.png"),
                        Act = ClickNewCheck

                    });

                    Menu.Add(new MyMenuItem
                    {
                        Id = 2,
                        Title = "Повернення товару",
                        Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.taxpay.png"),
                        Act = ClickExpenseCheck
                    });


                    Menu.Add(new MyMenuItem
                    {
                        Id = 3,
                        Title = "Видача готівки",
                        Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.plat_from.png"),
                        Act = ClickCashIssue

                    }) ;

                    Menu.Add(new MyMenuItem
                    {
                        Id = 4,
                        Title = "Службове внесення",
                        Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.plat_to.png"),
                        Act = ClickServiceIntroduction
                    });

                    Menu.Add(new MyMenuItem
                    {
                        Id = 5,
                        Title = "Службова видача",
                        Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.plat_from.png"),
                        Act = ClickServiceIssue
                    });


                }

                Menu.Add(new MyMenuItem
                {
                    Id = 6,
                    Title = "X-звіт",
                    Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.xrep.png"),
                    Act = ShowXRep

                });

                Menu.Add(new MyMenuItem
                {
                    Id = 6,
                    Title = Language.POSTerminal.Menu.CloseTheShift,
                    Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.unlocked.png"),
                    Act = CloseShift

                });


                Menu.Add(new MyMenuItem
                {
                    Id = 7,
                    Title = Language.POSTerminal.Menu.Journal,
                    Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.journal.png"),
                    Act = ClickSaleshistory

                });

            }
            else
            {

                // In ViewClosed mode the closed-shift menu offers only the journal.
                if (!POSTerminalService.ViewClosed)
                {

                    Menu.Add(new MyMenuItem
                    {
                        Id = 1,
                        Title = Language.POSTerminal.Menu.OpenTheShift,
                        Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.locked.png"),
                        Act = OpenShift

                    });

                }

                Menu.Add(new MyMenuItem
                {
                    Id = 2,
                    Title = Language.POSTerminal.Menu.Journal,
                    Icon = ImageSource.FromResource(@"JalvoRio.Images.POSTerminal.journal.png"),
                    Act = ClickSaleshistory

                });

            }

            return Menu;

        }

        /// <summary>
        /// Replaces the whole ItemsSource, so it has to run on the UI thread; the network callbacks
        /// below call it inside BeginInvokeOnMainThread.
        /// </summary>
        public void SetMenu()
        {
            ObservableCollection<MyMenuItem> Menu = GetMenu();
            CashRegisterMenuView.ItemsSource = Menu;
        }

        /// <summary>
        /// Checks run in order and stop at the first failure. A server-data error is passed to the
        /// main form's clear-offline-data confirmation, CheckCanCreate's message and detail are
        /// shown joined together, and CheckCanMakeAddNew shows its own warning. Only then is a new
        /// check form opened.
        /// </summary>
        private void ClickNewCheck(object sender, SelectedItemChangedEventArgs e)
        {

            if (!string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                _mainForm.ClearOfflineDataConfirmation(_EnvrService.ServerDataErrorMessage);
                return;
            }

            if (!POSTerminalService.CheckCanCreate(out string errorMessage, out string errorDetail))
            {
                ShowMessage("Увага!", errorMessage + errorDetail);
                return;
            }

            if (!CheckCanMakeAddNew())
            {
                return;
            }

            // Empties the shared set before the new check form is created; ClickExpenseCheck does
            // not do this.
            POSTerminalService.ExciseLabelHashSet.Clear();

            ((ListView)sender).SelectedItem = null;

            // The same form is used with false here and with true in ClickExpenseCheck.
            Navigation.PushAsync(new NewCheckForm(_mainForm, false),true);

            // Set after the push, so taps stay blocked until OnAppearing runs on return.
            IsDisabledForm = true;

        }

        /// <summary>
        /// Same checks as ClickNewCheck, but it leaves the shared set alone and passes true to the
        /// check form.
        /// </summary>
        private void ClickExpenseCheck(object sender, SelectedItemChangedEventArgs e)
        {

            if (!string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                _mainForm.ClearOfflineDataConfirmation(_EnvrService.ServerDataErrorMessage);
                return;
            }

            if (!POSTerminalService.CheckCanCreate(out string errorMessage, out string errorDetail))
            {
                ShowMessage("Увага!", errorMessage + errorDetail);
                return;
            }

            if (!CheckCanMakeAddNew())
            {
                return;
            }

            ((ListView)sender).SelectedItem = null;
            Navigation.PushAsync(new NewCheckForm(_mainForm, true), true);
            IsDisabledForm = true;

        }

        /// <summary>
        /// Same check sequence, then opens the service introduction form with the main form.
        /// </summary>
        private void ClickServiceIntroduction(object sender, SelectedItemChangedEventArgs e)
        {

            if (!string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                _mainForm.ClearOfflineDataConfirmation(_EnvrService.ServerDataErrorMessage);
                return;
            }

            if (!POSTerminalService.CheckCanCreate(out string errorMessage, out string errorDetail))
            {
                ShowMessage("Увага!", errorMessage + errorDetail);
                return;
            }

            if (!CheckCanMakeAddNew())
            {
                return;
            }

            ((ListView)sender).SelectedItem = null;

            Navigation.PushAsync(new POSTerminal.ServiceIntroductionForm(_mainForm), true);
            IsDisabledForm = true;



        }

        /// <summary>
        /// Same check sequence, then opens the service issue form.
        /// </summary>
        private void ClickServiceIssue(object sender, SelectedItemChangedEventArgs e)
        {

            if (!string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                _mainForm.ClearOfflineDataConfirmation(_EnvrService.ServerDataErrorMessage);
                return;
            }

            if (!POSTerminalService.CheckCanCreate(out string errorMessage, out string errorDetail))
            {
                ShowMessage("Увага!", errorMessage + errorDetail);
                return;
            }

            if (!CheckCanMakeAddNew())
            {
                return;
            }

            ((ListView)sender).SelectedItem = null;

            Navigation.PushAsync(new POSTerminal.ServiceIssueForm(_mainForm), true);
            IsDisabledForm = true;

        }

        /// <summary>
        /// Same check sequence, then opens the cash issue form with null as its second argument.
        /// </summary>
        private void ClickCashIssue(object sender, SelectedItemChangedEventArgs e)
        {

            if (!string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                _mainForm.ClearOfflineDataConfirmation(_EnvrService.ServerDataErrorMessage);
                return;
            }

            if (!POSTerminalService.CheckCanCreate(out string errorMessage, out string errorDetail))
            {
                ShowMessage("Увага!", errorMessage + errorDetail);
                return;
            }

            if (!CheckCanMakeAddNew())
            {
                return;
            }

            ((ListView)sender).SelectedItem = null;

            Navigation.PushAsync(new POSTerminal.CashIssueForm(_mainForm, null), true);
            IsDisabledForm = true;

        }

        /// <summary>
        /// The report object is built with OfflineMode forced to true (from the local checks), and
        /// the earlier mode is then restored. The callback passed to the form closes this
        /// page and marks the shift as closed in the saved offline data.
        /// </summary>
        private void ShowXRep(object sender, SelectedItemChangedEventArgs e)
        {

            // The current mode is saved so that the forced offline setting lasts only for the
            // report build.
            bool offlineMode = _EnvrService.OfflineMode;
            _EnvrService.OfflineMode = true;
            // Passes null totals, unlike CloseShift, which passes totals received from the server
            // when there are any.
            var zrep = _EnvrService.GetObjZrep(POSTerminalService.GetNextCheckNum(), null);
            _EnvrService.OfflineMode = offlineMode;

            // The push is posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {

                Navigation.PushAsync(new XReportForm(_mainForm, zrep, delegate ()
                {

                    OnBackButtonPressed();

                    StateIsOpened = false;
                    SetHeaderTitle();
                    _EnvrService.OfflineData.RROState.ShiftState = CashRegisterState.Closed;
                    Store.SaveOfflineData(_EnvrService.OfflineData);
                    SetMenu();

                    _EnvrService.CannotSwitchToOffline = false;

                }), true);

            });
        }

        /// <summary>
        /// Runs the server-data and CheckCanCreate checks, but the local sequence check only in
        /// offline mode. It then asks the service for the last shift totals for this register's
        /// fiscal number. On OK it builds the Z-report and opens ZReportForm, whose callback
        /// records the shift as closed, saves offline data and rebuilds the menu. Any other status
        /// unlocks the page and shows the message. The last delegate hands an offline prompt to the
        /// main form.
        /// </summary>
        private void CloseShift(object sender, SelectedItemChangedEventArgs e)
        {

            if (!string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                _mainForm.ClearOfflineDataConfirmation(_EnvrService.ServerDataErrorMessage);
                return;
            }

            if (!POSTerminalService.CheckCanCreate(out string errorMessage, out string errorDetail))
            {
                ShowMessage("Увага!", errorMessage + errorDetail);
                return;
            }

            if (_EnvrService.OfflineMode)
            {
                if (!CheckCanMakeAddNew())
                {
                    return;
                }
            }

            ((ListView)sender).SelectedItem = null;

            // Checked after the selection is cleared, so a second tap while the request is pending
            // returns without sending another one.
            if (IsDisabledForm)
            {
                return;
            }

            // Stays set while the request runs; only the failure branch, the offline prompt or a
            // failed offline recheck clears it here.
            IsDisabledForm = true;

            _EnvrService.GetRequestLastShiftTotals(delegate (POSTerminalResponseObjects res)
            {

                if (res.StatusCode == HttpStatusCode.OK)
                {

                    // Stays null when the response carries no body, and the report is then built
                    // without server totals.
                    RequestLastShiftTotals totals = null;

                    // True only in online mode when the local data does not match the server
                    // state.
                    bool NoLocalData = (!_EnvrService.OfflineMode) && (!Store.CheckServerStateCorellation(_EnvrService.OfflineMode));

                    if (res.Response != null)
                    {

                        // Set only when a body arrived; the report callback resets it to false
                        // once the shift is closed.
                        _EnvrService.CannotSwitchToOffline = NoLocalData;

                        // The response is serialized and deserialized to obtain a typed
                        // RequestLastShiftTotals object.
                        var reqXml = _EnvrService.SerializeXML<RequestLastShiftTotals>(res.Response);
                        totals = _EnvrService.DeserializeXML<RequestLastShiftTotals>(reqXml);

                    }

                    // In offline mode the sequence check is repeated after the reply, and the page
                    // is unlocked when it fails.
                    if (_EnvrService.OfflineMode && !CheckCanMakeAddNew())
                    {
                        IsDisabledForm = false;
                        return;
                    }

                    // The report takes the service's next check number and the totals, or null.
                    var zrep = _EnvrService.GetObjZrep(POSTerminalService.GetNextCheckNum(), totals);

                    Device.BeginInvokeOnMainThread(() =>
                    {

                        Navigation.PushAsync(new ZReportForm(_mainForm, zrep, delegate ()
                        {

                            OnBackButtonPressed();

                            StateIsOpened = false;

                            SetHeaderTitle();
                            _EnvrService.OfflineData.RROState.ShiftState = CashRegisterState.Closed;
                            Store.SaveOfflineData(_EnvrService.OfflineData);
                            SetMenu();

                            _EnvrService.CannotSwitchToOffline = false;

                        }), true);

                    });
                }
                else
                {

                    // Unlocked here because no report form is opened after a failed request.
                    IsDisabledForm = false;

                    Device.BeginInvokeOnMainThread(() =>
                    {

                        DisplayAlert("Помилка!", res.Message, "OK");

                    });

                }

            }, POSTerminalService.CashRegisterItem.NumFiscal, delegate (POSTerminalResponseObjects res, OfflineAnswerDelegate answerDelegate)
            {

                // Offline callback: removes the mask, unlocks the page and lets the main form ask
                // the user, passing along the answer delegate.
                Device.BeginInvokeOnMainThread(() =>
                {

                    HideMask();
                    IsDisabledForm = false;

                    _mainForm.OfflineConfirmation(res.Message, answerDelegate);

                });

            });

        }

        /// <summary>
        /// Opens the journal without any checks, so it works in every menu state.
        /// </summary>
        private void ClickSaleshistory(object sender, SelectedItemChangedEventArgs e)
        {

            Navigation.PushAsync(new JournalForm(_mainForm), true);
            IsDisabledForm = true;

        }

        /// <summary>
        /// Same navigation as the nomenclature shortcut, but it also locks the page until
        /// OnAppearing.
        /// </summary>
        private void ClickNomenclature(object sender, SelectedItemChangedEventArgs e)
        {

            Navigation.PushAsync(new POSTerminal.NomenclatureListForm(), true);
            IsDisabledForm = true;

        }

        /// <summary>
        /// After the server-data and CheckCanCreate checks, it locks the page, shows the mask and
        /// asks a yes/no question. A No undoes the lock and mask. A Yes calls
        /// _EnvrService.OpenShift with the next check number. On success it stores the opened
        /// state, offline session id and seed from the returned TICKET, and sets the next check
        /// number one past ORDERNUM.
        /// </summary>
        private void OpenShift(object sender, SelectedItemChangedEventArgs e)
        {

            if (!string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                _mainForm.ClearOfflineDataConfirmation(_EnvrService.ServerDataErrorMessage);
                return;
            }

            if (!POSTerminalService.CheckCanCreate(out string errorMessage, out string errorDetail))
            {
                ShowMessage("Увага!", errorMessage + errorDetail);
                return;
            }

            // Taken before the dialog, so every answer and every result branch must unlock the
            // page again.
            IsDisabledForm = true;

            ShowMask();

            ShowMessageYesNo("Увага!", Language.POSTerminal.Menu.OpenTheShiftDialog, delegate (DialogResultType resultDialog, object value)
            {

                if (resultDialog == DialogResultType.Yes)
                {

                    // StopReturnToOnline is raised to hold off the return-to-online process while
                    // the shift opens. If that process is already running, the flag is lowered
                    // again, the form unlocked and the open abandoned silently. It is lowered in
                    // every later branch.
                    POSTerminalService.StopReturnToOnline = true;
                    if (POSTerminalService.RunningReturnToOnline)
                    {
                        POSTerminalService.StopReturnToOnline = false;
                        HideMask();
                        IsDisabledForm = false;
                        return;
                    }

                    // openShift
                    _EnvrService.OpenShift(delegate (POSTerminalResponseObjects resultOpenShift)
                    {

                        Device.BeginInvokeOnMainThread(delegate ()
                        {

                            // The whole result is handled on the main thread because it updates
                            // the title, the menu and the mask.
                            if (resultOpenShift.StatusCode == HttpStatusCode.OK)
                            {

                                HideMask();
                                // The success path reads fields from this object without a null
                                // test.
                                TICKET result = resultOpenShift.Response as TICKET;

                                StateIsOpened = true;
                                _EnvrService.OfflineData.RROState.ShiftState = CashRegisterState.Opened;
                                _EnvrService.OfflineData.RROState.OfflineSessionId = result.OFFLINESESSIONID;
                                _EnvrService.OfflineData.RROState.OfflineSeed = result.OFFLINESEED;

                                // Example: a returned ORDERNUM of 41 makes the next check number
                                // 42.
                                POSTerminalService.SetNextCheckNum(System.Convert.ToInt64(result.ORDERNUM) + 1);

                                SetHeaderTitle();

                                SetMenu();

                                IsDisabledForm = false;

                                // When the request document was a CHECK, the returned tax number
                                // and XML are copied onto it and it is saved. The return-to-online
                                // hold is then lifted only in the save callback; otherwise it is
                                // lifted at once.
                                if (resultOpenShift.RequestDocument is CHECK sentCheck)
                                {

                                    sentCheck.CHECKHEAD.ORDERTAXNUM = result.ORDERTAXNUM;
                                    sentCheck.XML = result.XML;

                                    _EnvrService.SaveCheck(sentCheck, delegate (bool success, object obj)
                                    {

                                        POSTerminalService.StopReturnToOnline = false;

                                    });



                                }
                                else { POSTerminalService.StopReturnToOnline = false; }

                            }
                            else
                            {

                                HideMask();
                                IsDisabledForm = false;
                                POSTerminalService.StopReturnToOnline = false;

                                // When the server says the shift is already open or already
                                // closed, the local state is set to match that answer and the
                                // header and menu are rebuilt, with no error dialog.
                                if (resultOpenShift.ServerErrorCode == POSServerErrorCode.ShiftAlreadyOpened ||
                                    resultOpenShift.ServerErrorCode == POSServerErrorCode.ShiftAlreadyClosed)
                                {
                                    _EnvrService.OfflineData.RROState.ShiftState = (resultOpenShift.ServerErrorCode == POSServerErrorCode.ShiftAlreadyOpened)
                                     ? CashRegisterState.Opened : CashRegisterState.Closed;

                                    StateIsOpened = _EnvrService.OfflineData.RROState.ShiftState == CashRegisterState.Opened;

                                    SetHeaderTitle();
                                    SetMenu();
                                }
                                else
                                {
                                    // Any other error leaves StateIsOpened unchanged and only
                                    // shows the server message.
                                    ShowMessage("Помилка!", resultOpenShift.Message);
                                }

                            }

                        });

                    }, delegate (POSTerminalResponseObjects res, OfflineAnswerDelegate answerDelegate)
                    {

                        // Offline callback: same handling as in CloseShift, handing the prompt and
                        // the answer delegate to the main form.
                        Device.BeginInvokeOnMainThread(() =>
                        {

                            HideMask();
                            IsDisabledForm = false;

                            _mainForm.OfflineConfirmation(res.Message, answerDelegate);

                        });

                    }, POSTerminalService.GetNextCheckNum());

                }
                else
                {
                    // The answer was not Yes, so this releases the mask and lock taken before the
                    // dialog.
                    HideMask();
                    IsDisabledForm = false;
                }

            }, null);
        }

        /// <summary>
        /// Returns false and shows a warning that includes the register's fiscal number when
        /// Store.CheckServerStateCorellation reports a mismatch for the current mode. Every caller
        /// stops at false, and CloseShift also unlocks the page when this fails after its request.
        /// </summary>
        private bool CheckCanMakeAddNew()
        {
            if (!Store.CheckServerStateCorellation(_EnvrService.OfflineMode))
            {

                ShowMessage("Увага!", string.Format("На РРО з фіскальним номером {0} відсутня частина чеків поточної зміни. Для продовження роботи необхідно закрити зміну в режимі онлайн і відкрити нову зміну.", POSTerminalService.CashRegisterItem.NumFiscal));
                return false;

            }

            return true;

        }

    }
}
