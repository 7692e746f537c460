/*
 * Runs one sales or return check on a terminal page as a state machine: viewMode picks which of
 * the reusable child views fills the page, and the header and back buttons move between modes. A
 * ware is scanned, given a price and an amount in the edit view, optionally given an excise label,
 * and copied into WaresList. From the list view the user moves on to payment, where the check is
 * sent with the next check number, the chosen payments and the total. The result callbacks run on
 * the main thread, advance the check counter, save the check and show it in the check view;
 * IsExpense switches sending to the return path, which also needs the original fiscal number.
 */
using JalvoRio.Views;
using JalvoRio.Views.POSTerminal;
using Logic.POSTerminal;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace JalvoRio.Forms
{
    public class NewCheckForm : BaseContentPage
    {
        /// <summary>
        /// Parent menu form, used here for price and amount warnings and for the offline
        /// confirmation prompt.
        /// </summary>
        private readonly MainMenuForm _mainForm;

        /// <summary>
        /// Each child view is built once in the constructor and reused by every mode, so its fields
        /// keep their state between modes unless SetView clears them.
        /// </summary>
        public ScannerView scannerView;
        private readonly WaresListView waresListView;
        private readonly EditWaresView editWaresView;
        private readonly PayTypeView payTypeView;
        private readonly CheckView checkView;
        public ScannerExciseView scannerExciseView;
        /// <summary>
        /// Holds one entry per added ware, each a separate object rebuilt from JSON rather than
        /// CurentWare itself. It is set to null by Dispose, which is why the code checks it for
        /// null before adding.
        /// </summary>
        public List<CHECKBODY> WaresList;
        /// <summary>
        /// The ware being added or edited. It is cleared each time a scan mode is entered and read
        /// by the header button in the add, excise and edit modes.
        /// </summary>
        public CHECKBODY CurentWare;
        /// <summary>
        /// Assigned only after a successful send, from the request document returned with the
        /// result, and then shown by checkView.
        /// </summary>
        public CHECK Check;
        /// <summary>
        /// When true, the list step requires the original check's fiscal number and payment uses
        /// SendExpenseCheck instead of SendFiscalCheck.
        /// </summary>
        public bool IsExpense;

        /// <summary>
        /// Starts at ScanStart, the enum's first value, so the page built by the constructor is the
        /// scanner.
        /// </summary>
        private TypeView _viewMode;

        /// <summary>
        /// Each pair ScanStart/ScanStartToList and AddWares/AddWaresToList renders the same page.
        /// The members of a pair differ only in where Back leads: the plain modes go back towards
        /// closing the form, and the ToList modes go back to the list.
        /// </summary>
        public enum TypeView
        {
            ScanStart,
            ScanStartToList,
            AddWares,
            AddWaresToList,
            List,            
            EditWares,
            TypePay,
            CheckHTML,
            AddExciseLabel
        }

        /// <summary>
        /// Every child view receives this form, and SetView runs last because it reads those views
        /// to build the first page.
        /// </summary>
        public NewCheckForm(MainMenuForm mainForm, bool isExpense = false)
        {
            IsExpense = isExpense;
            _mainForm = mainForm;
            WaresList = new List<CHECKBODY>();
            scannerView = new ScannerView(this);
            waresListView = new WaresListView(this);
            editWaresView = new EditWaresView(this);
            payTypeView = new PayTypeView(this);
            checkView = new CheckView(this);
            scannerExciseView = new ScannerExciseView(this);
            SetView();
        }
        /// <summary>
        /// The setter re-renders in both branches, so assigning the current mode again is a way to
        /// rebuild the page.
        /// </summary>
        public TypeView viewMode
        {
            get => _viewMode;
            set
            {
                if (_viewMode != value)
                {
                    _viewMode = value;
                    SetView();
                }
                else
                    SetView();
            }
        }

        /// <summary>
        /// Rebuilds the header and the content for the current mode. Each call re-enables the form
        /// and shows the back button, then wraps the shared child view in a new filling
        /// StackLayout.
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButtonVisible(true);
            IsDisabledForm = false;
            switch (viewMode)
            {
                case TypeView.ScanStart:
                case TypeView.ScanStartToList:
                    CurentWare = null;
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(false);
                    // Scanning is switched back on each time a scan mode is entered, whatever
                    // state the scanner was left in.
                    scannerView.zxing.IsAnalyzing = true;
                    PageTitle = "Пошук товара";
                    PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            scannerView
                        }
                    };
                    if (CurentWare != null)
                    {
                        CurentWare.ExciseLabel = "";
                    }
                    break;
                case TypeView.AddWares:
                case TypeView.AddWaresToList:
                    // The add modes pass false here and EditWares passes true, which is the only
                    // difference in how the edit view is filled.
                    editWaresView.SetDataView(false);
                    // If the ware needs an excise label, the header button reads as an excise
                    // step, because pressing it leads to AddExciseLabel instead of adding the
                    // ware.
                    SetHeaderButtonText(CurentWare != null && CurentWare.ExciseLabelNotEmpty ? "Акциз" : Language.Buttons.Add);
                    SetHeaderButtonVisible(true);
                    PageTitle = "Товар";
                    PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            editWaresView
                        }
                    };
                    break;
                case TypeView.EditWares:
                    editWaresView.SetDataView(true);
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(true);
                    PageTitle = "Товар";
                    PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            editWaresView
                        }
                    };
                    break;
                case TypeView.List:
                    waresListView.SetDataView();
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(true);
                    PageTitle = "Список товарів";
                    PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            waresListView
                        }
                    };
                    break;
                case TypeView.TypePay:
                    // Unlike the other modes, this case does not set header button visibility, so
                    // the setting from the previous mode (List, which shows it) stays in place.
                    payTypeView.SetView();
                    SetHeaderButtonText(Language.Buttons.Fiscal);
                    PageTitle = "Сплата по чеку";
                    PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            payTypeView
                        }
                    };
                    break;
                case TypeView.CheckHTML:
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(true);
                    PageTitle = "Чек";
                    PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            checkView
                        }
                    };
                    break;
                case TypeView.AddExciseLabel:                    
                    SetHeaderButtonText(Language.Buttons.Done);
                    SetHeaderButtonVisible(true);
                    // The excise fields are cleared so that a label typed for an earlier ware does
                    // not carry over.
                    scannerExciseView.ExciseSerialField.Text = "";
                    scannerExciseView.ExciseIssuerField.Text = "";
                    PageTitle = "Aкцизна марка";
                    PageContent = new StackLayout
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            scannerExciseView
                        }
                    };
                    // Focus is requested only after the view has been placed as page content.
                    scannerExciseView.ExciseSerialField.Focus();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Re-enables the form whenever the page reappears.
        /// </summary>
        protected override void OnAppearing()
        {
            IsDisabledForm = false;
            base.OnAppearing();
        }
        /// <summary>
        /// Acts on the current mode. A failed check shows a message and breaks, so the page stays
        /// in the same mode; a passed check assigns a new viewMode, which rebuilds the page.
        /// </summary>
        protected override void HeaderButtonClick()
        {
            base.HeaderButtonClick();
            switch (viewMode)
            {
                case TypeView.AddWares:
                case TypeView.AddWaresToList:
                    // The price is checked before the amount, and both must be greater than zero,
                    // so a zero price or amount is refused.
                    if (CurentWare._PRICECHECK <= 0)
                    {
                        _mainForm.ShowMessage("Увага!", "Вкажіть ціну", null);
                        break;
                    }
                    if (editWaresView.NewValue <= 0)
                    {
                        _mainForm.ShowMessage("Увага!", "Вкажіть кількість", null);
                        break;
                    }
                    // Any excise label left from before is cleared, so the AddExciseLabel step
                    // always starts empty for this ware.
                    CurentWare.ExciseLabel = "";
                    CurentWare._AMOUNT = editWaresView.NewValue;                    
                    // The cost is rounded to two places with midpoint away from zero, for example
                    // an amount of 2.5 at 1.25 gives 3.125, which becomes 3.13 rather than 3.12.
                    CurentWare._COST = Math.Round((CurentWare._AMOUNT * CurentWare._PRICECHECK), 2, MidpointRounding.AwayFromZero);
                    // A ware that needs an excise label is not added here; it is added in the
                    // AddExciseLabel case once a valid label has been entered.
                    if (WaresList != null && !CurentWare.ExciseLabelNotEmpty)
                    {
                      var Waredata = (CHECKBODY)Core.Common.JSON.Deserialize(Core.Common.JSON.Serialize(CurentWare), typeof(CHECKBODY));
                        WaresList.Add(Waredata);                        
                    }
                    
                    if (CurentWare.ExciseLabelNotEmpty)
                    {
                        viewMode = TypeView.AddExciseLabel;                
                    }
                    else          
                        viewMode = TypeView.List;
                    break;
                case TypeView.AddExciseLabel:
                    // A blank or whitespace-only label is refused before the format check.
                    if (string.IsNullOrWhiteSpace(CurentWare.ExciseLabel))
                    {
                        ShowMessage(null, "Необхідно заповнити реквізити акцизної марки", null);
                        break;
                    }

                    // Accepts four Latin or four Cyrillic letters followed by six digits,
                    // optionally followed by a slash and then either 8 to 10 word characters or
                    // two Cyrillic letters and six digits. For example, ABCD123456 and
                    // ABCD123456/AB12345678 match, while ABC123456 does not.
                    bool labelFormatValid = Regex.IsMatch(CurentWare.ExciseLabel, "^(((?<grp1>[A-Za-z]{4}|[А-Яа-я]{4})(?<grp2>\\d{6}))|(?<grp3>[A-Za-z]{4}|[А-Яа-я]{4})(?<grp4>\\d{6})\\/(?<grp5>\\w{8,10}|[А-Яа-я]{2}\\d{6}))$");
                    if (!labelFormatValid)
                    {
                        ShowMessage(null, "Некоректний формат акцизної марки", null);
                        break;
                    }


                    // The shared set rejects a label it already holds, across checks as well. A
                    // label that passes this step stays in the set even though Back later clears
                    // the ware's field.
                    if (!POSTerminalService.ExciseLabelHashSet.Add(CurentWare.ExciseLabel))
                    {
                        ShowMessage(null, "Дублювання реквізитів акцизної марки", null);
                        break;
                    }
                    // Only here does a ware that needs an excise label enter the list, as a
                    // JSON-rebuilt copy that carries the validated label.
                    if (WaresList != null)
                    {
                        var Waredata = (CHECKBODY)Core.Common.JSON.Deserialize(Core.Common.JSON.Serialize(CurentWare), typeof(CHECKBODY));
                        WaresList.Add(Waredata);
                    }                    
                    viewMode = TypeView.List;
                    break;
                case TypeView.EditWares:
                    // Uses the same rounding rule as the add modes.
                    CurentWare._AMOUNT = editWaresView.NewValue;
                    CurentWare._COST = Math.Round(CurentWare._AMOUNT * CurentWare._PRICECHECK, 2, MidpointRounding.AwayFromZero);
                    // CurentWare is the list's own line, so the edit changes that line only.
                    viewMode = TypeView.List;
                    break;
                case TypeView.List:
                    // For a return, the original fiscal number is required, then its format is
                    // checked, then, offline only, whether it is found in the local store.
                    if (IsExpense)
                    {
                        if (string.IsNullOrWhiteSpace(waresListView.checkNum.Text))
                        {
                            ShowMessage(null, "Введіть фіскальний номер чека, за яким здійснюється повернення", null);
                            break;
                        }
                        // Accepts plain digits or three dot-separated digit groups, for example
                        // 12345 or 1.2.3; 1.2 is refused.
                        bool checkNumFormatValid = Regex.IsMatch(waresListView.checkNum.Text, "^(\\d+|\\d+\\.\\d+\\.\\d+)$");
                        if (!checkNumFormatValid)
                        {
                            ShowMessage(null, "Некоректний формат номера чека", null);
                            break;
                        }

                        if (_EnvrService.OfflineMode && !Store.FindFiscalNum(waresListView.checkNum.Text))
                        {
                            ShowMessage(null, POSTerminalService.OFFLINE_RETCHECK_MSG, null);
                            break;
                        }
                    }
                    viewMode = TypeView.TypePay;
                    break;
                case TypeView.TypePay:
                    // StopReturnToOnline is raised before RunningReturnToOnline is read. If that
                    // run is already going, the flag is lowered again and nothing is sent;
                    // otherwise it stays raised until the result has been handled.
                    POSTerminalService.StopReturnToOnline = true;
                    if (POSTerminalService.RunningReturnToOnline)
                    {
                        POSTerminalService.StopReturnToOnline = false;
                        break;
                    }
                    // The form is disabled and masked for the whole send; each callback path below
                    // hides the mask and re-enables the form, except an online result whose dialog
                    // answer is not Yes.
                    IsDisabledForm = true;
                    ShowMask();
                    if (!IsExpense)
                    {
                        // Sends the sale with the next check number, the list, the payment map and
                        // the total, which is the rounded sum when the round checkbox is ticked
                        // and the original sum otherwise. The first callback receives the result
                        // and the second is the offline prompt.
                        _EnvrService.SendFiscalCheck(
                            (resFiscalCheck) =>
                            {
                                // Callbacks may arrive off the UI thread, so all page changes are
                                // posted to the main thread.
                                Device.BeginInvokeOnMainThread(
                                    () =>
                                    {
                                        if (resFiscalCheck.StatusCode == HttpStatusCode.OK)
                                        {
                                            HideMask();
                                            TICKET fiscalCheck = resFiscalCheck.Response as TICKET;
                                            // The counter is moved past the number returned in the
                                            // response, for example an ORDERNUM of 41 makes the
                                            // next check 42.
                                            POSTerminalService.SetNextCheckNum(Convert.ToInt64(fiscalCheck.ORDERNUM) + 1);
                                            
                                            // The check that was sent is read back from the
                                            // request document and receives the returned tax
                                            // number and XML before it is saved.
                                            // StopReturnToOnline is lowered only in the save
                                            // callback, or at once when there is no check.
                                            var check = resFiscalCheck.RequestDocument as CHECK;
                                            if (check != null)
                                            {
                                                check.CHECKHEAD.ORDERTAXNUM = fiscalCheck.ORDERTAXNUM;
                                                check.XML = fiscalCheck.XML;
                                                _EnvrService.SaveCheck(check, (e, k) =>
                                                {
                                                    POSTerminalService.StopReturnToOnline = false;
                                                });
                                            }
                                            else
                                                POSTerminalService.StopReturnToOnline = false;

                                            // Online, the check is shown only after the user
                                            // answers Yes to the confirmation dialog; offline, it
                                            // is shown straight away.
                                            if (!_EnvrService.OfflineMode)
                                            {
                                                ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (resultDialog, value2) =>
                                                {
                                                    if (resultDialog == Core.DialogResultType.Yes)
                                                    {                                                      

                                                        Check = check;
                                                        checkView.SetDataView(this, Check);
                                                        viewMode = TypeView.CheckHTML;
                                                        IsDisabledForm = false;
                                                    }
                                                    
                                                });
                                            }
                                            else
                                            {                                                


                                                Check = check;
                                                checkView.SetDataView(this, Check);
                                                viewMode = TypeView.CheckHTML;
                                                IsDisabledForm = false;
                                            }

                                        }
                                        else
                                        {
                                            // On a non-OK status the flag is lowered, the form is
                                            // unlocked and the returned message is shown, with the
                                            // page still on payment.
                                            POSTerminalService.StopReturnToOnline = false;
                                            HideMask();
                                            ShowMessage("Помилка!", resFiscalCheck.Message, null);
                                            IsDisabledForm = false;
                                        }
                                    });
                            },
                            (res, answerDelegate) =>
                            {                                
                                // Hands the message and the answer delegate to the main form's
                                // offline confirmation after unlocking the page. Whatever follows
                                // depends on that answer.
                                Device.BeginInvokeOnMainThread(
                                    () =>
                                    {
                                        HideMask();
                                        IsDisabledForm = false;
                                        _mainForm.OfflineConfirmation(res.Message, answerDelegate);
                                    });
                            },
                            POSTerminalService.GetNextCheckNum(),
                            WaresList,
                            payTypeView.CheckPayDict,
                            payTypeView.chkBoxRoundSum.IsChecked ? payTypeView.TotalSumRnd : payTypeView.OriginalTotalSum
                            );
                    }
                    else
                    {
                       // The return path mirrors the sale path step for step. It adds the original
                       // check number from the list view as an argument before the total.
                       _EnvrService.SendExpenseCheck(
                            (resFiscalCheck) =>
                            {
                                Device.BeginInvokeOnMainThread(
                                    () =>
                                    {
                                        if (resFiscalCheck.StatusCode == HttpStatusCode.OK)
                                        {
                                            HideMask();
                                            TICKET fiscalCheck = resFiscalCheck.Response as TICKET;
                                            POSTerminalService.SetNextCheckNum(Convert.ToInt64(fiscalCheck.ORDERNUM) + 1);

                                            var check = resFiscalCheck.RequestDocument as CHECK;
                                            if (check != null)
                                            {
                                                check.CHECKHEAD.ORDERTAXNUM = fiscalCheck.ORDERTAXNUM;
                                                check.XML = fiscalCheck.XML;
                                                _EnvrService.SaveCheck(check, (e, k) =>
                                                {
                                                    POSTerminalService.StopReturnToOnline = false;
                                                });
                                            }
                                            else
                                                POSTerminalService.StopReturnToOnline = false;

                                            if (!_EnvrService.OfflineMode)
                                            {
                                                ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU, (resultDialog, value2) =>
                                                {
                                                    if (resultDialog == Core.DialogResultType.Yes)
                                                    {

                                                    Check = check;
                                                    checkView.SetDataView(this, Check);
                                                    viewMode = TypeView.CheckHTML;
                                                    IsDisabledForm = false;
                                                    }

                                                    });
                                            }
                                            else
                                            {
                                               


                                                
                                                Check = check;
                                            checkView.SetDataView(this, Check);
                                            viewMode = TypeView.CheckHTML;
                                            IsDisabledForm = false;


                                            }

                                        }
                                        else
                                        {
                                            POSTerminalService.StopReturnToOnline = false;
                                            HideMask();
                                            ShowMessage("Помилка!", resFiscalCheck.Message, null);
                                            IsDisabledForm = false;
                                        }
                                    });
                            },
                            (res, answerDelegate) =>
                            {                                
                                Device.BeginInvokeOnMainThread(
                                    () =>
                                    {
                                        HideMask();
                                        IsDisabledForm = false;
                                        _mainForm.OfflineConfirmation(res.Message, answerDelegate);
                                    });
                            },
                            POSTerminalService.GetNextCheckNum(),
                            WaresList,
                            payTypeView.CheckPayDict,                            
                            waresListView.checkNum.Text,                            
                            payTypeView.chkBoxRoundSum.IsChecked ? payTypeView.TotalSumRnd : payTypeView.OriginalTotalSum
                            );
                    }
                    break;
                // Leaving from the finished check clears the form's data and closes the page
                // through the base back handler.
                case TypeView.CheckHTML:
                    Dispose();                    
                    base.OnBackButtonPressed();                    
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Back steps one mode back; only leaving the form itself calls Dispose and the base
        /// handler, and every other path returns true to keep the page open.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            switch (viewMode)
            {
                case TypeView.ScanStart:
                    // While the scanner reports IsAutocomplite, Back leaves the page open instead
                    // of closing the form.
                    if (!scannerView.IsAutocomplite)
                    {
                        Dispose();
                        return base.OnBackButtonPressed();
                    }
                    IsDisabledForm = false;
                    break;
                case TypeView.AddWares:
                    viewMode = TypeView.ScanStart;
                    IsDisabledForm = false;
                    break;
                // Back from a ToList scan or from editing returns to the list, with the scanner
                // view rebuilt first, unless the scanner reports IsAutocomplite.
                case TypeView.ScanStartToList:
                case TypeView.EditWares:
                    if (!scannerView.IsAutocomplite)
                    {
                        scannerView.BuildView();
                        viewMode = TypeView.List;
                    }
                    IsDisabledForm = false;

                    break;
                case TypeView.AddWaresToList:
                    viewMode = TypeView.ScanStartToList;
                    IsDisabledForm = false;
                    break;
                case TypeView.List:
                    viewMode = TypeView.ScanStart;
                    IsDisabledForm = false;
                    break;
                // The payment view's state is disposed on the way back to the list, so a later
                // payment step starts again from SetView.
                case TypeView.TypePay:
                    viewMode = TypeView.List;
                    payTypeView.Dispose();
                    IsDisabledForm = false;
                    break;
                case TypeView.AddExciseLabel:
                    // The typed label is dropped before returning to AddWares, so the ware can be
                    // confirmed again and sent back to this step.
                    CurentWare.ExciseLabel = "";
                    viewMode = TypeView.AddWares;
                    IsDisabledForm = false;
                    break;
                case TypeView.CheckHTML:
                    Dispose();
                    return base.OnBackButtonPressed();                    
                default:
                    // Any mode not listed above closes the form in the same way as CheckHTML.
                    Dispose();
                    return base.OnBackButtonPressed();                    
            }
            return true;
        }

        /// <summary>
        /// Drops the ware, list and check references and disposes the child views that hold
        /// resources; the page itself is closed separately by the callers' base back handler.
        /// </summary>
        public void Dispose()
        {
            CurentWare = null;
            WaresList = null;
            Check = null;
            scannerView?.Dispose();
            editWaresView?.Dispose();
            waresListView?.Dispose();
            payTypeView.Dispose();
        }        
    }
}
