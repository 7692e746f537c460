/*
 * Shows a Z report (the end-of-shift summary) as HTML and lets the cashier either export it or
 * register it and close the shift. ZReportForm builds a ZRepView, whose SetDataView loads an
 * embedded HTML template, fills its placeholders from the ZREP header and inserts generated table
 * rows for sales, returns, taxes, cash withdrawal and service totals. A tap on the send image
 * exports the report to a CSV file through MyHelpers.ExportZReportProc. The page's header button
 * runs the close sequence: it stamps the report, calls RegisterZRep, stores the returned fiscal
 * data, then calls CloseShift, moving each UI step onto the main thread.
 * POSTerminalService.StopReturnToOnline is shared state that is raised when the close starts and
 * lowered again on its error and completion paths.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Essentials;
using Core;
using Core.Events;
using Logic.POSTerminal;
using Language.POSTerminal;
using Menu = Language.POSTerminal.Menu;
using JalvoRio.Helpers;
using JalvoRio.Views;
using JalvoRio.Images;

namespace JalvoRio.Forms
{
    /// <summary>
    /// Fills its space with a WebView holding the rendered report, and lays the send image over it
    /// inside an AbsoluteLayout; SizeChange positions both whenever the layout is resized.
    /// </summary>
    public class ZRepView : ContentView
    {
        /// <summary>
        /// Owning page, read for ZRep and used for the replace prompt and the result message during
        /// export.
        /// </summary>
        private readonly ZReportForm _mainForm;
        private readonly Image SendButton;
        private readonly AbsoluteLayout grid;
        private readonly WebView browser;
        public POSTerminalService _EnvrService = POSTerminalService.Instance();

        public ZRepView(ZReportForm page)
        {
            _mainForm = page;
            base.HorizontalOptions = LayoutOptions.FillAndExpand;
            base.VerticalOptions = LayoutOptions.FillAndExpand;
            base.BackgroundColor = Color.White;

            browser = new WebView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
            };

            // Links inside the report are not followed in the view: they are handed to the system
            // launcher. An exception from the launcher is swallowed, so a link that cannot be
            // opened leaves the report on screen.
            browser.Navigating += async (s, e) =>
            {
                try
                {
                    if (e.Url.StartsWith("file://"))
                    {
                        return;
                    }
                    // Cancelled before the first await, while the WebView still reads it, so it
                    // does not also navigate away from the report.
                    e.Cancel = true;
                    if (await Launcher.CanOpenAsync(e.Url))
                    {
                        await Launcher.OpenAsync(e.Url);
                    }
                }
                catch { }
            };

            SendButton = new Image()
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromResource("JalvoRio.Images.send.png")
            };

            // The command ignores its parameter and starts the export.
            SendButton.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(o => ExportZReport()) });

            // The height requested here only applies until layout; after that SizeChange sizes the
            // children from the real grid size.
            grid = new AbsoluteLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = page.Height
            };

            // Resizing the grid drives SizeChange, which keeps the WebView filling it and the send
            // image in the bottom corner.
            grid.SizeChanged += SizeChange;
            // The WebView is added first so the send image, added after it, draws on top of it.
            grid.Children.Add(browser);
            grid.Children.Add(SendButton);

            base.Content = grid;
        }

        /// <summary>
        /// Builds the full HTML in memory and assigns it to the WebView in one step. The send image
        /// shows only for a report with a non-zero idData, while the form's header button shows
        /// only when idData is 0, so an unsaved report can be registered and a saved one exported.
        /// </summary>
        public void SetDataView(ZReportForm page, ZREP _zrep)
        {
            SendButton.IsVisible = _zrep.idData != 0;
            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
            // If the template resource is missing, bytes is null and an empty HtmlWebViewSource is
            // assigned below, so the view shows nothing.
            byte[] bytes = Images.Resources.GetBytes("JalvoRio.Images.Info.ZReportNew.html");

            if (bytes != null)
            {
                string html = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                // Plain-text placeholders are swapped for header values. For #IPN#, string.Replace
                // with a null replacement removes the placeholder, so a blank IPN leaves no empty
                // paragraph.
                html = html.Replace("#TIME#", _zrep.ZREPHEAD.DtCreate.ToString("dd.MM.yyyy HH:mm:ss"))
                    .Replace("#NAMEFOP#", POSTerminalService.OrgNameNormalize(_zrep.ZREPHEAD.ORGNM, _zrep.ZREPHEAD.TIN))
                    .Replace("#NAMESHOP#", _zrep.ZREPHEAD.POINTNM)
                    .Replace("#ADDRESS#", _zrep.ZREPHEAD.POINTADDR)
                    .Replace("#TIN#", $"ІД: {_zrep.ZREPHEAD.TIN}")
                    .Replace("#IPN#", string.IsNullOrWhiteSpace(_zrep.ZREPHEAD.IPN) ? null : $"<p align=\"CENTER\" style=\"margin-bottom: 0cm\">ПН: {_zrep.ZREPHEAD.IPN}</p>");

                // The fiscal number line exists only once the report has been registered. Until
                // then the HTML comment placeholder stays in place and renders as nothing.
                if (!string.IsNullOrWhiteSpace(_zrep.ZREPHEAD.ORDERTAXNUM))
                {
                    html = html.Replace("<!--#FN#-->", $"<p align='CENTER' style='margin-bottom: 0cm'>{Menu.DocumentFiscalNumber}{_zrep.ZREPHEAD.ORDERTAXNUM}</p></br>");
                }

                // A full-width row whose only content is a top border; it is drawn before the
                // first block and after each block.
                string separator = "<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>";
                StringBuilder sb = new StringBuilder();
                sb.Append(separator);

                // When ZREPREALIZ is null the lifted comparison is false and the sales block is
                // skipped. The test uses _SUM, but the shown total uses SUM, which falls back to
                // "0.00" when it is null.
                if (_zrep.ZREPREALIZ?._SUM > 0)
                {
                    sb.Append("<tr><td colspan=\"2\"><P ALIGN=center>Продажі</P></td></tr>");
                    // One row per payment form, with the name in the 70% left cell and the amount
                    // in the 30% right cell.
                    if (_zrep.ZREPREALIZ?.PAYFORMS?.Length > 0)
                    {
                        foreach (ZREPPAY pay in _zrep.ZREPREALIZ.PAYFORMS)
                        {
                            sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT >{pay.PAYFORMNM}");
                            sb.Append($"</P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT>{pay.SUM}</P> </TD></TR>");
                        }
                    }
                    sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT ><B>Сума</B></P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT><b>{_zrep.ZREPREALIZ?.SUM ?? "0.00"}</b></P></TD></TR>");
                    sb.Append(separator);
                }

                // Returns use the same layout as sales and are likewise skipped when there are no
                // returns.
                if (_zrep.ZREPRETURN?._SUM > 0)
                {
                    sb.Append("<tr><td colspan=\"2\"><P ALIGN=center>Повернення</P></td></tr>");
                    if (_zrep.ZREPRETURN?.PAYFORMS?.Length > 0)
                    {
                        foreach (ZREPPAY pay in _zrep.ZREPRETURN.PAYFORMS)
                        {
                            sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT >{pay.PAYFORMNM}");
                            sb.Append($"</P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT>{pay.SUM}</P> </TD></TR>");
                        }
                    }
                    sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT ><B>Сума</B></P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT><b>{_zrep.ZREPRETURN?.SUM ?? "0.00"}</b></P> </TD></TR>");
                    sb.Append(separator);
                }

                // Sales taxes are listed only when there were sales and the TAXES array is
                // non-empty. Each row shows the tax name followed by its letter.
                if (_zrep.ZREPREALIZ?._SUM > 0 && _zrep.ZREPREALIZ?.TAXES?.Length > 0)
                {
                    sb.Append("<tr><td colspan=\"2\"><P ALIGN=center>Податки за продажами</P></td></tr>");
                    foreach (ZREPTAX tax in _zrep.ZREPREALIZ.TAXES)
                    {
                        sb.Append($"<TR VALIGN=TOP>\r\n                                <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                    <P LANG = \"uk-UA\" ALIGN = LEFT >{tax.NAME} {tax.LETTER}");
                        sb.Append($"</P>\r\n                                </TD>\r\n                                <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                    <P LANG=\"uk-UA\" ALIGN=RIGHT>{tax.SUM}</P> </TD></TR>");
                    }
                    sb.Append(separator);
                }

                // Return taxes follow the same rule against the return totals.
                if (_zrep.ZREPRETURN?._SUM > 0 && _zrep.ZREPRETURN?.TAXES?.Length > 0)
                {
                    sb.Append("<tr><td colspan=\"2\"><P ALIGN=center>Податки за поверненнями</P></td></tr>");
                    foreach (ZREPTAX tax in _zrep.ZREPRETURN.TAXES)
                    {
                        sb.Append($"<TR VALIGN=TOP>\r\n                                <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                    <P LANG = \"uk-UA\" ALIGN = LEFT >{tax.NAME} {tax.LETTER}");
                        sb.Append($"</P>\r\n                                </TD>\r\n                                <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                    <P LANG=\"uk-UA\" ALIGN=RIGHT>{tax.SUM}</P> </TD></TR>");
                    }
                    sb.Append(separator);
                }

                // The cash withdrawal block appears only when at least one such order exists.
                // Amounts use F2 with the invariant culture, so 1234.5 shows as "1234.50" with a
                // dot whatever the device culture.
                if (_zrep.ZRepCash?.OrdersCount > 0)
                {
                    sb.Append("<tr><td colspan=\"2\"><P ALIGN=center>Видача готівки</P></td></tr>");
                    sb.Append("<TR VALIGN=TOP>\r\n                                <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                    <P LANG = \"uk-UA\" ALIGN = LEFT >Загальна сума: </P></TD>\r\n                                <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT>"
                        + _zrep.ZRepCash.Sum.ToString("F2", CultureInfo.InvariantCulture) + "</P> </TD></TR>");
                    sb.Append("<TR VALIGN=TOP>\r\n                                <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                    <P LANG = \"uk-UA\" ALIGN = LEFT >Сума комісії: </TD><TD WIDTH=30% STYLE=\"border: none; padding: 0cm\"><P LANG=\"uk-UA\" ALIGN=RIGHT>"
                        + _zrep.ZRepCash.Commission.ToString("F2", CultureInfo.InvariantCulture) + "</P> </TD></TR>");
                    sb.Append("<TR VALIGN=TOP>\r\n                                <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                    <P LANG = \"uk-UA\" ALIGN = LEFT >Кількість чеків: </P></TD><TD WIDTH=30% STYLE=\"border: none; padding: 0cm\"><P LANG=\"uk-UA\" ALIGN=RIGHT>"
                        + _zrep.ZRepCash.OrdersCount.ToString() + "</P> </TD></TR>");
                    sb.Append(separator);
                }

                // The service deposit and withdrawal rows and the two receipt counts are always
                // appended, even when the report has no sales or returns.
                sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT >Службове внесення</P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT>{_zrep.ZREPBODY.SERVICEINPUT}</P> </TD></TR>");
                sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT >Службова видача</P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT>{_zrep.ZREPBODY.SERVICEOUTPUT}</P> </TD></TR>");
                // When ZREPREALIZ is null the whole ?. chain yields null and "0" is shown.
                // Otherwise the count itself is printed, for example 12 as "12".
                sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT >Кількість чеків продажу</P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT>{_zrep.ZREPREALIZ?.ORDERSCNT.ToString() ?? "0"}</P> </TD></TR>");
                sb.Append($"<TR VALIGN=TOP>\r\n                            <TD WIDTH=70% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG = \"uk-UA\" ALIGN = LEFT >Кількість чеків повернення</P>\r\n                            </TD>\r\n                            <TD WIDTH=30% STYLE=\"border: none; padding: 0cm\">\r\n                                <P LANG=\"uk-UA\" ALIGN=RIGHT>{_zrep.ZREPRETURN?.ORDERSCNT.ToString() ?? "0"}</P> </TD></TR>");
                sb.Append(separator);

                // All generated rows go into the template at one marker.
                html = html.Replace("<!--#ZVIT#-->", sb.ToString());

                // The closing footer, with the "daily registers zeroed" line and the fiscal number
                // on the left and the creation time on the right, is added only for a registered
                // report.
                if (!string.IsNullOrWhiteSpace(_zrep.ZREPHEAD.ORDERTAXNUM))
                {
                    string footer = "<p align=\"CENTER\" style=\"margin-bottom: 0cm\">ДЕННІ РЕГІСТРИ ОБНУЛЕНІ</p>" +
                        $"<TABLE WIDTH=100% CELLPADDING=2 CELLSPACING=2>\r\n                                " +
                        $"<COL WIDTH=128*></COL>\r\n                                <COL WIDTH=128*></COL" + ">\r\n                                " +
                        $"<TR VALIGN=TOP>\r\n                                    " +
                        $"<TD WIDTH=50% STYLE=\"border: none; padding:0cm\">\r\n                                        " +
                        $"<P LANG=\"uk-UA\" ALIGN=LEFT>{_zrep.ZREPHEAD.ORDERTAXNUM}</P>\r\n                                    " +
                        $"</TD>\r\n                                    " +
                        $"<TD WIDTH=50% STYLE=\"border: none; padding: 0cm\">\r\n                                        " +
                        $"<P LANG=\"uk-UA\" ALIGN=RIGHT>{_zrep.ZREPHEAD.DtCreate.ToString("dd.MM.yyyy HH:mm:ss")}</P>\r\n" +
                        $"                                    </TD>\r\n                                </TR></TABLE>";
                    html = html.Replace("<!--#ORDERTAXNUM#-->", footer);
                }

                htmlSource.Html = html;
            }

            // Assigned even when the template was missing, which replaces any earlier content.
            browser.Source = htmlSource;
        }

        /// <summary>
        /// AbsoluteLayout children start at 0,0, so translations act as positions here. With a grid
        /// height of 800, the 50-high image gets Y = 800 - 50 - 20 = 730, which leaves it 20 units
        /// above the bottom edge, and 20 units in from the left.
        /// </summary>
        private void SizeChange(object sender, System.EventArgs e)
        {
            browser.WidthRequest = grid.Width;
            browser.HeightRequest = grid.Height;
            browser.TranslationX = 0;
            browser.TranslationY = 0;
            
            SendButton.TranslationX = 20;
            SendButton.TranslationY = (grid.Height - SendButton.HeightRequest - 20);
        }

        /// <summary>
        /// The file name combines ORDERDATE and ORDERTIME, which HeaderButtonClick writes as
        /// ddMMyyyy and HHmmss, giving Z_&lt;ddMMyyyy&gt;_&lt;HHmmss&gt;.csv.
        /// </summary>
        async void ExportZReport()
        {
            string fName = $"Z_{_mainForm.ZRep.ZREPHEAD.ORDERDATE}_{_mainForm.ZRep.ZREPHEAD.ORDERTIME}.csv";
            bool fileIsExist = false;

            // On Android Q or later, the bare name is checked with ExternalFileExists. On older
            // versions the name is prefixed with SdcardCertFolder and "//", and that full path is
            // both checked and shown in the prompt.
            if (Config.PlatformInfo.AndroidQorLater)
            {
                fileIsExist = Config.PlatformInfo.ExternalFileExists(fName);
            }
            else
            {
                fName = $"{Config.PlatformInfo.SdcardCertFolder}//" + fName;
                fileIsExist = Config.PlatformInfo.FileExists(fName);
            }

            if (fileIsExist)
            {
                // If the user declines to replace the file, nothing is exported and the method
                // simply ends.
                if (await _mainForm.DisplayAlert("Увага!", $"Файл '{fName}' присутній. Замінити?", "Так", "Відміна"))
                {
                    // An error value of 0 or below counts as success. The form is re-enabled
                    // whatever the outcome.
                    MyHelpers.ExportZReportProc(_mainForm, fName, (error, obj) =>
                    {
                        if (error <= 0) _mainForm.ShowMessage("", "Експорт завершено вдало");
                        _mainForm.IsDisabledForm = false;
                    });
                }
            }
            else
            {
                // With no existing file, the export starts straight away and uses the same
                // completion handling.
                MyHelpers.ExportZReportProc(_mainForm, fName, (error, obj) =>
                {
                    if (error <= 0) _mainForm.ShowMessage("", "Експорт завершено вдало");
                    _mainForm.IsDisabledForm = false;
                });
            }
        }
    }

    /// <summary>
    /// Page hosting a ZRepView for one ZREP. For an unsaved report, its header button registers the
    /// report and closes the shift.
    /// </summary>
    public class ZReportForm : BaseContentPage
    {
        
        private readonly MainMenuForm _mainForm;
        private readonly ZREP _zrep;
        /// <summary>
        /// Optional; invoked with ?. after the shift is closed, or when the server reports that no
        /// shift is open.
        /// </summary>
        private readonly EmptyDelegate Callback;

        /// <summary>
        /// The view is built immediately, so zrep and its ZREPHEAD must be non-null here.
        /// </summary>
        public ZReportForm(MainMenuForm mainForm, ZREP zrep, EmptyDelegate callback = null)
        {
            _mainForm = mainForm;
            _zrep = zrep;
            Callback = callback;
            SetView();
        }

        public ZREP ZRep
        {
            get { return _zrep; }
        }

        /// <summary>
        /// The back button is always shown. The register-and-close header button appears only for a
        /// report whose idData is 0.
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButtonVisible(true);
            if (_zrep.idData == 0)
            {
                SetHeaderButtonVisible(true);
            }

            // The view renders the report at once, and the HTML is in place before the page
            // content is assigned.
            var view = new ZRepView(this);
            view.SetDataView(this, _zrep);            

            PageTitle = Menu.Z_report;
            PageContent = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    view
                }
            };
            IsDisabledForm = false;
        }

        /// <summary>
        /// Clears the busy flag whenever the page reappears, so a flag left raised by an earlier
        /// flow does not keep the page locked.
        /// </summary>
        protected override void OnAppearing()
        {
            IsDisabledForm = false;
            base.OnAppearing();
        }

        /// <summary>
        /// IsDisabledForm works as a re-entry guard. It is raised before the confirmation dialog,
        /// so repeated taps are ignored until one of the paths below clears it.
        /// </summary>
        protected override void HeaderButtonClick()
        {
            if (IsDisabledForm) return;
            IsDisabledForm = true;
            base.HeaderButtonClick();

            ShowMessageYesNo("Увага!", Menu.FormZReportAndCloseTheShift,
                (resultDialog, value) =>
                {

                    // Only an explicit Yes starts the close; any other answer just re-enables the
                    // form.
                    if (resultDialog == DialogResultType.Yes)
                    {
                        // Raising StopReturnToOnline asks the background return-to-online run to
                        // stop. If that run is already in progress, the flag is lowered again and
                        // the close is abandoned with the button enabled again.
                        POSTerminalService.StopReturnToOnline = true;
                        if (POSTerminalService.RunningReturnToOnline)
                        {
                            POSTerminalService.StopReturnToOnline = false;
                            IsDisabledForm = false;
                            return;
                        }
                        // The mask stays visible until a registration or close callback hides it.
                        ShowMask();
                        // The report takes the local next check number and the current time;
                        // ORDERDATE and ORDERTIME later also name the exported CSV.
                        _zrep.ZREPHEAD.ORDERNUM = POSTerminalService.GetNextCheckNum();
                        DateTime now = DateTime.Now;
                        _zrep.ZREPHEAD.ORDERDATE = now.ToString("ddMMyyyy");
                        _zrep.ZREPHEAD.ORDERTIME = now.ToString("HHmmss");

                        // Arguments are the completion callback, the offline-confirmation callback
                        // and the report itself. Both callbacks switch to the main thread before
                        // touching the UI.
                        _EnvrService.RegisterZRep((resRegisterZrep) =>
                        {
                            // A non-OK response normally ends the flow. The exception is
                            // VZREP_EXIST_NOT_COMPLETED_ZREPS_THIS_CASREG, which falls through to
                            // closing the shift.
                            if (resRegisterZrep.StatusCode != System.Net.HttpStatusCode.OK)
                            {
                                POSServerErrorCode? serverErrorCodeFromServer = POSTerminalService.GetServerErrorCode(resRegisterZrep.Message);
                                if (serverErrorCodeFromServer != POSServerErrorCode.VZREP_EXIST_NOT_COMPLETED_ZREPS_THIS_CASREG)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        HideMask();
                                        IsDisabledForm = false;
                                        POSTerminalService.StopReturnToOnline = false;
                                        // This branch checks the response's own ServerErrorCode
                                        // rather than the code parsed above. When no shift is
                                        // open, the callback runs instead of an error message
                                        // being shown.
                                        if (resRegisterZrep.ServerErrorCode == POSServerErrorCode.VZREP_SHIFT_NOT_OPENED)
                                        {
                                            HideMask();
                                            Callback?.Invoke();
                                            IsDisabledForm = false;
                                        }
                                        else ShowMessage("Помилка!", resRegisterZrep.Message);
                                    });

                                    return;
                                }
                            }

                            // The result is null when the response is not a TICKET, and then no
                            // fiscal data is stored before the shift is closed.
                            TICKET resultReg = resRegisterZrep.Response as TICKET;
                            if (resultReg != null)
                            {
                                _zrep.ZREPHEAD.ORDERTAXNUM = resultReg.ORDERTAXNUM;
                                // long.Parse throws if ORDERNUM is not numeric.
                                _zrep.ZREPHEAD.ORDERNUM = long.Parse(resultReg.ORDERNUM);
                                _zrep.OFLSID = resultReg.OFFLINESESSIONID;
                                _zrep.XML = resultReg.XML;

                                // The save result is ignored by the empty callback.
                                _EnvrService.SaveZRep(_zrep, (e, k) => { });
                                // The local counter moves past the number the server assigned; for
                                // example, an ORDERNUM of "1041" makes the next number 1042.
                                POSTerminalService.SetNextCheckNum(Convert.ToInt64(resultReg.ORDERNUM) + 1);
                            }

                            // Arguments are the completion callback, the offline-confirmation
                            // callback and the next check number, read after the update above.
                            _EnvrService.CloseShift(
                                (resClose) =>
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        if (resClose.StatusCode == System.Net.HttpStatusCode.OK)
                                        {
                                            TICKET resultClose = resClose.Response as TICKET;

                                            // The counter again moves past the number returned for
                                            // the closing document.
                                            POSTerminalService.SetNextCheckNum(Convert.ToInt64(resultClose.ORDERNUM) + 1);
                                            // The fiscalization-confirmed prefix is added only
                                            // when the service is not in offline mode.
                                            ShowMessage(null, ((_EnvrService.OfflineMode ? "" : Menu.FiscalizationconfirmedGFSU + " ") + Menu.TheShiftClosed),
                                                (DialogResultType resultDialog2, object value2) =>
                                                {
                                                    // On Yes the form is disabled while the closing
                                                    // check is saved, then re-enabled.
                                                    if (resultDialog2 == DialogResultType.Yes)
                                                    {
                                                        HideMask();
                                                        Callback?.Invoke();
                                                        IsDisabledForm = true;

                                                        // When the request was a CHECK, it receives the
                                                        // fiscal number and XML from the close ticket and is
                                                        // saved. The flag is lowered in the save callback,
                                                        // so it stays raised until the save finishes.
                                                        CHECK check = resClose.RequestDocument as CHECK;
                                                        if (check != null)
                                                        {
                                                            check.CHECKHEAD.ORDERTAXNUM = resultClose.ORDERTAXNUM;
                                                            check.XML = resultClose.XML;

                                                            _EnvrService.SaveCheck(check, (e, k) => { POSTerminalService.StopReturnToOnline = false; });
                                                        }
                                                        else POSTerminalService.StopReturnToOnline = false;
                                                        IsDisabledForm = false;
                                                    }
                                                    else POSTerminalService.StopReturnToOnline = false;
                                                });
                                        }
                                        else
                                        {
                                            // A failed close lowers the flag, re-enables the form,
                                            // hides the mask and shows the server message.
                                            POSTerminalService.StopReturnToOnline = false;
                                            IsDisabledForm = false;
                                            HideMask();
                                            ShowMessage("Увага!", resClose.Message);
                                        }
                                    });
                                },
                                (res, answerDelegate) =>
                                {
                                    // The mask is hidden and the form re-enabled before the main
                                    // menu form asks about continuing offline; answerDelegate
                                    // carries the user's choice back to the service.
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        IsDisabledForm = false;
                                        HideMask();
                                        _mainForm.OfflineConfirmation(res.Message, answerDelegate);
                                    });
                                    return;
                                },
                                POSTerminalService.GetNextCheckNum());
                            return;
                        },
                        (res, answerDelegate) =>
                        {
                            // Registration uses the same offline-confirmation handling as closing
                            // the shift.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                HideMask();
                                IsDisabledForm = false;
                                _mainForm.OfflineConfirmation(res.Message, answerDelegate);
                            });
                            return;
                        },
                        _zrep);
                        return;
                    }
                    else
                    {
                        // Declining the dialog only re-enables the header button.
                        IsDisabledForm = false;
                    }
                });
        }
    }
}
