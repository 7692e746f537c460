/*
 * Builds the cash-register journal page for the current register from the check and Z-report
 * history in POSTerminalService, matched on the register's fiscal number. SetView chooses which
 * checks to show: the newest 100, widened back to a close-shift when one lies at or before the
 * cut, or every check. It then adds Z-reports newer than the oldest shown check and sorts all rows
 * by date. It also inserts shift header rows, per-shift sum rows and a "load full" row when checks
 * were left out. Every row is a MyJournaltem bound into one ListView cell template whose IsItem,
 * IsTitle and IsTotal flags decide which layout is visible. Tapping a row either rebuilds the page
 * with SetView(true) or pushes a detail page, and IsDisabledForm blocks further taps until
 * OnAppearing clears it.
 */
using Logic.POSTerminal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using JalvoRio.Forms.POSTerminal;
using JalvoRio.Views;
using Xamarin.Forms;
using JalvoRio.Model;

namespace JalvoRio.Forms
{
    /// <summary>
    /// Page that lists the register's documents grouped by shift, with an export button at the
    /// bottom.
    /// </summary>
    public class JournalForm : BaseContentPage
    {
        /// <summary>
        /// How many of the newest checks SetView shows before the user asks for the full list; the
        /// cut can be widened back to a close-shift, so more than this may appear.
        /// </summary>
        private const int ItemsToLoad = 100;
        /// <summary>
        /// Id given to the synthetic "show full list" row; OnSelectedItem compares Id against it to
        /// tell that row apart from document rows, whose Id comes from ORDERNUM.
        /// </summary>
        private const int LoadFullButtonId = -1;
        
        /// <summary>
        /// Passed on to the Z-report and export pages that this page pushes.
        /// </summary>
        private readonly MainMenuForm _mainForm;

        /// <summary>
        /// Assigned only when SetView finds checks, so it can still be null; ChangeSelectedItem
        /// guards against that.
        /// </summary>
        private ListView _journalListView;

        /// <summary>
        /// Builds the initial, possibly truncated view straight away, so the page has content
        /// before it is first shown.
        /// </summary>
        public JournalForm(MainMenuForm mainForm)
        {
            _mainForm = mainForm;

            SetView();
        }

        /// <summary>
        /// Rebuilds the whole page content from the service history each time it is called;
        /// loadFull true skips the truncation to ItemsToLoad.
        /// </summary>
        public void SetView(bool loadFull = false)
        {
            SetHeaderBackButtonVisible(true);

            // History entries are matched by comparing their CASHREGISTERNUM with the fiscal
            // number as a string, so only documents of the current register are listed.
            var cashRegisterNum = POSTerminalService.CashRegisterItem.NumFiscal.ToString();
            // When HistoryChecks is null, checks stays null and the empty-journal branch is taken,
            // even if Z-reports exist.
            var checks = POSTerminalService.HistoryChecks?.FindAll(obj => obj.CHECKHEAD?.CASHREGISTERNUM == cashRegisterNum);
            var zreps = POSTerminalService.HistoryZrep?.FindAll(obj => obj.ZREPHEAD?.CASHREGISTERNUM == cashRegisterNum);

            if (checks?.Count > 0)
            {
                var filteredItems = new ObservableCollection<MyJournaltem>();
                // Newest first by ORDERNUM; the truncation below counts positions in this order.
                var orderChecks = checks.OrderByDescending(check => check.CHECKHEAD.ORDERNUM).ToList();
                List<CHECK> itemsToDisplay;
                
                // Short lists and explicit full-list requests skip the cut entirely.
                if (loadFull || orderChecks.Count <= ItemsToLoad)
                {
                    itemsToDisplay = orderChecks;
                }
                else
                {
                    // ORDERNUM of the 100th newest check, the oldest check that fits in the first
                    // batch.
                    var firstItemOrderNum = orderChecks[ItemsToLoad - 1].CHECKHEAD.ORDERNUM;
                    // Looks for close-shift checks at or below that number, so the cut can start
                    // at a shift boundary rather than partway through a shift.
                    var prevCloseShifts = orderChecks.Where(check => check.CHECKHEAD.ORDERNUM <= firstItemOrderNum 
                        && check.CHECKHEAD.DOCTYPE == (int) POSCheckDocumentType.CloseShift).ToList();
                    
                    if (prevCloseShifts.Count > 0)
                    {
                        // The latest such close-shift wins. Example: checks numbered 1..150 give a
                        // 100th newest of 51, and close-shifts at 40 and 120 leave only 40 here.
                        // Checks 40..150 are then shown, which is 111 rows. If a close-shift sits
                        // exactly at 51, exactly 100 are shown.
                        var prevCloseShiftNum = prevCloseShifts.Max(check => check.CHECKHEAD.ORDERNUM);
                        itemsToDisplay = orderChecks.Where(check => check.CHECKHEAD.ORDERNUM >= prevCloseShiftNum).ToList();
                    }
                    else
                    {
                        // Without an earlier close-shift the list is simply cut at 100 checks.
                        itemsToDisplay = orderChecks.Take(ItemsToLoad).ToList();
                    }
                }

                foreach (var check in itemsToDisplay)
                {
                    // Row title is the document's ORDERTAXNUM, while the row Id uses ORDERNUM.
                    var documentTitle = "№ " + check.CHECKHEAD.ORDERTAXNUM;

                    string documentTypeName;
                    // Shift and offline-session documents, and cash withdrawals, get a name from
                    // their document type. Every other type is named by its subtype below.
                    switch ((POSCheckDocumentType)check.CHECKHEAD.DOCTYPE)
                    {
                        case POSCheckDocumentType.OpenShift:
                            documentTypeName = Language.POSTerminal.Menu.OpeningShift;
                            break;
                        case POSCheckDocumentType.CloseShift:
                            documentTypeName = Language.POSTerminal.Menu.ClosingShift;
                            break;
                        case POSCheckDocumentType.OfflineBegin:
                            documentTypeName = "Початок офлайн сесії";
                            break;
                        case POSCheckDocumentType.OfflineEnd:
                            documentTypeName = "Завершення офлайн сесії";
                            break;
                        case POSCheckDocumentType.CashWithdrawal:
                            documentTypeName = "Видача готівки";
                            break;
                        default:
                            // For the CurrencyExchange type, the ServiceDeposit and ServiceIssue
                            // subtypes get different labels than for other types. A subtype not
                            // listed leaves the subtitle null.
                            documentTypeName = (POSCheckDocumentSubType) check.CHECKHEAD.DOCSUBTYPE switch
                            {
                                POSCheckDocumentSubType.CheckGoods => "Фіскальний чек",
                                POSCheckDocumentSubType.CheckReturn => "Видатковий чек",
                                POSCheckDocumentSubType.ServiceDeposit => (POSCheckDocumentType)check.CHECKHEAD.DOCTYPE == POSCheckDocumentType.CurrencyExchange ? "Отримання авансу" : "Службове внесення",
                                POSCheckDocumentSubType.AdditionalDeposit => "Отримання підкріплення",
                                POSCheckDocumentSubType.ServiceIssue => (POSCheckDocumentType)check.CHECKHEAD.DOCTYPE == POSCheckDocumentType.CurrencyExchange ? "Інкасація" : "Службова видача",
                                POSCheckDocumentSubType.CheckStorno => "Сторнування",
                                _ => null
                            };
                            break;
                    }

                    // Summa falls back to "0.00" when the check has no total. IsDetail is true
                    // only for sale and cash-withdrawal checks that are not storno; it shows the
                    // amount and detail arrow and later blocks taps. Weekdays are coloured blue
                    // and weekends a red shade via DayOfWeekColor.
                    filteredItems.Add(new MyJournaltem
                    {
                        Id = Convert.ToInt64(check.CHECKHEAD.ORDERNUM),
                        Title = documentTitle,
                        Subtitle = documentTypeName,
                        Summa = check.CHECKTOTAL != null ? check.CHECKTOTAL.SUM : "0.00",
                        Date = check.DocumentDtCreate,
                        IsDetail = ((POSCheckDocumentType)check.CHECKHEAD.DOCTYPE == POSCheckDocumentType.SaleGoods ||
                                    (POSCheckDocumentType)check.CHECKHEAD.DOCTYPE == POSCheckDocumentType.CashWithdrawal) 
                                   && !(check.CHECKHEAD.DOCSUBTYPE == (int)POSCheckDocumentSubType.CheckStorno),
                        DayMonth = check.DocumentDtCreate.ToString("dd"),
                        DayWeek = Language.DateTimes.DateDayOfWeek(check.DocumentDtCreate),
                        DayTime = check.DocumentDtCreate.ToString("HH:mm"),
                        DayOfWeekColor = (check.DocumentDtCreate.DayOfWeek != DayOfWeek.Saturday &&
                                         check.DocumentDtCreate.DayOfWeek != DayOfWeek.Sunday)
                                             ? Color.FromRgba(0, 122, 255, 255)
                                             : Color.FromRgba(185, 81, 102, 255),
                        Item = check,
                        IsItem = true
                    });
                }

                // Z-reports are only considered when there are checks to show; without checks the
                // page shows the empty message.
                if (zreps?.Count > 0)
                {
                    // itemsToDisplay is never empty here: orderChecks has at least one check, and
                    // the close-shift branch includes that close-shift itself. So Min has a value.
                    var firstOrderNum = itemsToDisplay.Min(check => check.CHECKHEAD.ORDERNUM);
                    // Only Z-reports numbered above the oldest shown check are kept, comparing
                    // Z-report and check ORDERNUM on one scale. Example: with the oldest shown
                    // check at 40, Z-reports 35 and 45 give just 45.
                    var filteredZreps = zreps.Where(zrep => zrep.ZREPHEAD.ORDERNUM > firstOrderNum)
                        .OrderByDescending(zrep => zrep.ZREPHEAD.ORDERNUM).ToList();
                    
                    foreach (var zrep in filteredZreps)
                    {
                        var documentTitle = "№ " + zrep.ZREPHEAD.ORDERTAXNUM;
                        var documentTypeName = Language.POSTerminal.Menu.Z_report;

                        filteredItems.Add(new MyJournaltem
                        {
                            Id = Convert.ToInt64(zrep.ZREPHEAD.ORDERNUM),
                            Title = documentTitle,
                            Subtitle = documentTypeName,
                            Summa = ((zrep.ZREPREALIZ?._SUM ?? 0.0M) + (zrep.ZREPBODY?._SERVICEINPUT ?? 0.0M) 
                                - (zrep.ZREPRETURN?._SUM ?? 0.0M) - (zrep.ZREPBODY?._SERVICEOUTPUT ?? 0.0M) 
                                - (zrep.ZRepCash?.Sum ?? 0.0M)).ToString("F2", CultureInfo.InvariantCulture),
                            Date = zrep.ZREPHEAD.DtCreate,
                            IsDetail = true,
                            DayMonth = zrep.ZREPHEAD.DtCreate.ToString("dd"),
                            DayWeek = Language.DateTimes.DateDayOfWeek(zrep.ZREPHEAD.DtCreate),
                            DayTime = zrep.ZREPHEAD.DtCreate.ToString("HH:mm"),
                            DayOfWeekColor = (zrep.ZREPHEAD.DtCreate.DayOfWeek != DayOfWeek.Saturday &&
                                              zrep.ZREPHEAD.DtCreate.DayOfWeek != DayOfWeek.Sunday)
                                                 ? Color.FromRgba(0, 122, 255, 255)
                                                 : Color.FromRgba(185, 81, 102, 255),
                            Item = zrep,
                            IsItem = true,
                        });
                    }
                }

                // Receives the final row sequence, including header, total and load-full rows, and
                // becomes the ListView source.
                var temp = new ObservableCollection<MyJournaltem>();
                // Checks and Z-reports are interleaved by creation date here, not by ORDERNUM.
                var tempSorted = filteredItems.OrderByDescending(o => o.Date).ToList();
                // Newest row by date; the list is non-empty because it holds at least every
                // displayed check.
                var lastItem = tempSorted.First().Item;

                // If last CashOperation or ZRep
                if ((lastItem is CHECK lastCheck && lastCheck.CHECKHEAD.DOCTYPE != (int) POSCheckDocumentType.CloseShift) || !(lastItem is CHECK))
                {
                    temp.Add(new MyJournaltem { Title = "Зміна " + filteredItems.First().Date.ToString("dd.MM.yyyy"), IsTitle = true });
                }

                // sum accumulates the cash movement of the shift being walked, newest to oldest;
                // index is the row's position in tempSorted.
                decimal sum = 0;
                int index = 0;
                foreach (var item in tempSorted)
                {
                    if (item.Item is CHECK cashOperation)
                    {
                        // Only sale and cash-withdrawal checks move the sum; Z-reports, shift and
                        // offline documents and storno subtypes leave it unchanged.
                        if (cashOperation.CHECKHEAD.DOCTYPE == (int) POSCheckDocumentType.SaleGoods || 
                            cashOperation.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal)
                        {
                            // Withdrawals always subtract, whatever their subtype. For sales,
                            // goods and deposits add, while returns and service issues subtract.
                            // Example: a sale of 500, a return of 100 and a withdrawal of 50 give
                            // 350.
                            if (cashOperation.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.CashWithdrawal)
                            {
                                sum -= cashOperation.CHECKTOTAL._SUM;
                            }
                            else if (cashOperation.CHECKHEAD.DOCSUBTYPE == (int) POSCheckDocumentSubType.CheckGoods ||
                                     cashOperation.CHECKHEAD.DOCSUBTYPE == (int) POSCheckDocumentSubType.ServiceDeposit || 
                                     cashOperation.CHECKHEAD.DOCSUBTYPE == (int) POSCheckDocumentSubType.AdditionalDeposit)
                            {
                                sum += cashOperation.CHECKTOTAL._SUM;
                            }
                            else if (cashOperation.CHECKHEAD.DOCSUBTYPE == (int) POSCheckDocumentSubType.CheckReturn ||
                                     cashOperation.CHECKHEAD.DOCSUBTYPE == (int) POSCheckDocumentSubType.ServiceIssue)
                            {
                                sum -= cashOperation.CHECKTOTAL._SUM;
                            }
                        }
                        
                        temp.Add(item);

                        // Walking newest to oldest, an OpenShift is the last row of its shift. So
                        // the shift's "Сума" total row goes after it, and a header for the older
                        // shift follows.
                        if (cashOperation.CHECKHEAD.DOCTYPE == (int)POSCheckDocumentType.OpenShift)
                        {
                            // At index 0 the open-shift is the newest row, so no total row is
                            // emitted for it. A shift whose OpenShift lies before the cut gets no
                            // total row at all.
                            if (index != 0)
                            {
                                temp.Add(new MyJournaltem() { Title = "Сума", Summa = sum.ToString("F2", CultureInfo.InvariantCulture), IsTotal = true });
                                sum = 0;
                            }
                            // No header after the very last row, so the list never ends with an
                            // empty shift. The new header carries this OpenShift's date rather
                            // than a date from the older shift.
                            if (index != tempSorted.Count - 1)
                                temp.Add(new MyJournaltem { Title = "Зміна " + item.Date.ToString("dd.MM.yyyy"), IsTitle = true });
                        }
                    }
                    else
                    {
                        // Z-reports are listed as they come and do not change the running sum.
                        temp.Add(item);
                    }
                    index++;
                }

                // Compares with all checks of the register, so the row appears whenever truncation
                // dropped any. It has IsItem true so it renders like a document row. IsDetail
                // stays false, so it shows no arrow and does not block taps.
                if (itemsToDisplay.Count < checks.Count)
                {
                    temp.Add(new MyJournaltem
                    {
                        Id = LoadFullButtonId,
                        Title = "Показати повний перелік",
                        IsItem = true
                    });
                }

                // filteredItems now refers to the same collection as ItemsSource below.
                filteredItems = temp;

                // Each cell holds three alternative layouts. itemRightLayout is shown for
                // documents and the load-full row, transactionLayout for shift headers, and
                // nameDateLayout for totals. Which one is visible follows the row's flags.
                _journalListView = new ListView
                {
                    SeparatorVisibility = SeparatorVisibility.None,
                    HasUnevenRows = true,
                    VerticalOptions = LayoutOptions.Start,
                    ItemTemplate = new DataTemplate(() =>
                    {
                        // Part of the total row: the "Сума" title on the left.
                        Label lblDate = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.StartAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        lblDate.SetBinding(Label.TextProperty, "Title");

                        // Part of the total row: the shift sum on the right.
                        Label lblSumma = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.End,
                            TextColor = Color.FromRgba(0, 122, 255, 255),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        lblSumma.SetBinding(Label.TextProperty, "Summa");

                        // Centred text of the shift header row.
                        Label lblTitleTotal = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.CenterAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontSize = 15,
                        };
                        lblTitleTotal.SetBinding(Label.TextProperty, "Title");

                        // Day of month and day of week take the weekday or weekend colour from
                        // DayOfWeekColor; the time label keeps a fixed colour.
                        Label lblDayMonth = new Label
                        {
                            VerticalOptions = LayoutOptions.End,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14
                        };
                        lblDayMonth.SetBinding(Label.TextProperty, "DayMonth");
                        lblDayMonth.SetBinding(Label.TextColorProperty, "DayOfWeekColor");

                        Label lblDayWeek = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 10
                        };
                        lblDayWeek.SetBinding(Label.TextProperty, "DayWeek");
                        lblDayWeek.SetBinding(Label.TextColorProperty, "DayOfWeekColor");

                        Label lblDayTime = new Label
                        {
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 10
                        };
                        lblDayTime.SetBinding(Label.TextProperty, "DayTime");

                        StackLayout dateMonthLayout = new StackLayout()
                        {
                            VerticalOptions = LayoutOptions.Center,
                            Orientation = StackOrientation.Vertical,
                            Spacing = 0,
                            Padding = new Thickness(0),
                            Children = { lblDayMonth, lblDayWeek, lblDayTime }
                        };

                        Label lblTitle = new Label
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 250),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14,
                        };
                        lblTitle.SetBinding(Label.TextProperty, "Title");

                        Label lblSubtitle = new Label()
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 12,
                            LineBreakMode = LineBreakMode.TailTruncation,
                        };
                        lblSubtitle.SetBinding(Label.TextProperty, "Subtitle");

                        // Amount next to the title, shown only when IsDetail is set, so shift and
                        // offline rows show no amount.
                        Label lblSubSum = new Label()
                        {
                            VerticalOptions = LayoutOptions.Center,
                            TextColor = Color.FromRgba(0, 122, 255, 255),
                            FontSize = 12,
                            LineBreakMode = LineBreakMode.TailTruncation,
                        };
                        lblSubSum.SetBinding(Label.TextProperty, "Summa");
                        lblSubSum.SetBinding(IsVisibleProperty, "IsDetail");

                        // Detail arrow image, visible under the same IsDetail rule as the amount.
                        Image imgDetail = new Image()
                        {
                            HorizontalOptions = LayoutOptions.End,
                            VerticalOptions = LayoutOptions.Center,
                            HeightRequest = 17,
                            Source = ImageSource.FromResource("JalvoRio.Images.detail.png"),
                            Aspect = Aspect.AspectFit,
                        };
                        imgDetail.SetBinding(IsVisibleProperty, "IsDetail");

                        StackLayout itemRightLayout = new StackLayout()
                        {
                            Orientation = StackOrientation.Horizontal,
                            Padding = new Thickness(0),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            Children =
                            {
                                dateMonthLayout,
                                new StackLayout()
                                {
                                    VerticalOptions = LayoutOptions.Center,
                                    HorizontalOptions = LayoutOptions.StartAndExpand,
                                    Spacing = 0,
                                    Padding = new Thickness(10,0),
                                    Children =
                                    {
                                        lblTitle,
                                        lblSubtitle,
                                    }
                                },
                                lblSubSum,
                                imgDetail
                            }
                        };
                        itemRightLayout.SetBinding(IsVisibleProperty, "IsItem");

                        StackLayout transactionLayout = new StackLayout()
                        {
                            Padding = new Thickness(10, 13),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            BackgroundColor = Color.FromRgba(204, 204, 204, 50),
                            Children = { lblTitleTotal }
                        };
                        transactionLayout.SetBinding(IsVisibleProperty, "IsTitle");

                        StackLayout nameDateLayout = new StackLayout()
                        {
                            Padding = new Thickness(5, 10),
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            Children = { lblDate, lblSumma }
                        };
                        nameDateLayout.SetBinding(IsVisibleProperty, "IsTotal");

                        // Separator line drawn only under document rows, not under headers or
                        // totals.
                        ContentView lineCheck = JalvoRio.Helpers.MyHelpers.GetLine(1);
                        lineCheck.SetBinding(IsVisibleProperty, "IsItem");

                        // The ViewCell is given a fixed height while the ListView enables uneven
                        // rows.
                        ViewCell rez = new ViewCell { Height = 55 };
                        StackLayout stlRez = new StackLayout
                        {
                            BackgroundColor = Color.FromHex("#FFffffff"),
                            Spacing = 3,
                            Padding = new Thickness(10, 0),
                            Orientation = StackOrientation.Vertical,
                            Children = { itemRightLayout, transactionLayout, nameDateLayout, lineCheck }
                        };

                        rez.View = stlRez;

                        return rez;
                    }),
                    ItemsSource = temp
                };

                // Selecting a row opens details or rebuilds the list via OnSelectedItem.
                _journalListView.ItemSelected += OnSelectedItem;
                _journalListView.BackgroundColor = Color.FromHex("#FFffffff");

                var exportButton = new Image
                {
                    WidthRequest = 50,
                    HeightRequest = 50,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.EndAndExpand,
                    Source = ImageSource.FromResource("JalvoRio.Images.send.png")
                };
                // Tapping the send icon opens the Z-report export page.
                exportButton.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = new Command(x =>
                    {
                        Navigation.PushAsync(new ExportZReportForm(_mainForm));
                    })
                });

                var panelContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.End,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(25, 0, 25, 25),
                    Children = { exportButton }
                };

                var rootView = new ContentView
                {
                    Padding = new Thickness(0),
                    Content = _journalListView
                };

                // The list sits above the export panel; both replace any content from an earlier
                // SetView call.
                PageContent = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children = { rootView, panelContent }
                };
            }
            else
            {
                // Shown when the register has no checks in history.
                PageContent = new StackLayout()
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        new Label()
                        {
                            Text = "Журнал каси порожній!".ToUpper(),
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.CenterAndExpand,
                            TextColor = Color.FromRgba(0, 0, 0, 200),
                            FontSize = 16,
                            LineBreakMode = LineBreakMode.TailTruncation,
                        }
                    }
                };
            }

            // Title shows the register's local and fiscal numbers; it is set for both the filled
            // and the empty journal.
            PageTitle = Language.POSTerminal.Menu.Journal + Environment.NewLine
                        + Language.POSTerminal.Menu.Cashbox + " "
                        + POSTerminalService.CashRegisterItem.NumLocal + " ФН "
                        + POSTerminalService.CashRegisterItem.NumFiscal;

            // Rebuilding re-enables taps, including after a load-full tap.
            IsDisabledForm = false;
        }

        /// <summary>
        /// Runs when the page reappears after a pushed detail page: it lifts the tap block and
        /// clears any leftover selection before the base handler.
        /// </summary>
        protected override void OnAppearing()
        {
            IsDisabledForm = false;
            ChangeSelectedItem();
            base.OnAppearing();
        }

        /// <summary>
        /// Clears the list's selection so the same row can be tapped again; the null check covers a
        /// page that never had checks.
        /// </summary>
        public void ChangeSelectedItem()
        {
            if (_journalListView != null && _journalListView.SelectedItem != null)
            {
                _journalListView.SelectedItem = null;
            }
        }

        /// <summary>
        /// Clearing the selection first raises ItemSelected again with a null item, which the type
        /// check below ignores.
        /// </summary>
        public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
        {
            ((ListView)sender).SelectedItem = null;

            if (!IsDisabledForm)
            {
                if (e.SelectedItem is MyJournaltem item)
                {
                    // The load-full row rebuilds the page with every check and returns before the
                    // tap block is set.
                    if (item.Id == LoadFullButtonId)
                    {
                        SetView(true);
                        return;
                    }
                    
                    // Z-reports open their report page; the Z-report row has IsDetail true, so
                    // taps stay blocked afterwards.
                    if (item.Item is ZREP zrep)
                    {
                        Navigation.PushAsync(new ZReportForm(_mainForm, zrep));
                    }
                    else if (item.Item is CHECK cashOperation)
                    {
                        // Sale checks other than storno, and all cash withdrawals, open the check
                        // page; other checks open nothing.
                        if (cashOperation.CHECKHEAD.DOCTYPE == (int) POSCheckDocumentType.SaleGoods 
                            && cashOperation.CHECKHEAD.DOCSUBTYPE != (int) POSCheckDocumentSubType.CheckStorno)
                        {
                            Navigation.PushAsync(new CheckForm(cashOperation));
                        }
                        else if (cashOperation.CHECKHEAD.DOCTYPE == (int) POSCheckDocumentType.CashWithdrawal)
                        {
                            Navigation.PushAsync(new CheckForm(cashOperation));
                        }
                    }

                    // Taps are blocked once a row with a details page is tapped, until
                    // OnAppearing lifts the block on coming back.
                    IsDisabledForm = item.IsDetail;
                }
            }
        }
    }
}
