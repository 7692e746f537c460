/*
 * Renders an X-report (ZREP data) as HTML in a WebView and lays a tappable export image over it.
 * The constructor builds an AbsoluteLayout that holds the WebView and the send image, and
 * SizeChange repositions both each time that layout resizes. SetDataView must be called after
 * construction to fill the WebView: it loads an embedded HTML template, replaces its placeholders
 * with header fields and a generated table body, and assigns the result as the WebView source.
 * Tapping the image runs ExportXReport, which builds a timestamped CSV name, asks before
 * overwriting an existing file, and passes the name to MyHelpers.ExportXReportProc with the owning
 * XReportForm.
 */
using System;
using System.Text;
using System.Globalization;
using Language;
using Core.Events;
using JalvoRio.Views;
using Xamarin.Essentials;
using Plugin.Messaging;
using JalvoRio.Helpers;
using Xamarin.Forms;
using Logic.POSTerminal;
using Core;
using JalvoRio.Images;

namespace JalvoRio.Forms
{
    public class XRepView : ContentView
    {
        /// <summary>
        /// Owning page; it supplies the initial layout height, shows the overwrite alert and
        /// success message, and has IsDisabledForm reset after export.
        /// </summary>
        private readonly XReportForm _mainForm;
        /// <summary>
        /// Tappable image that acts as the export button; it floats over the WebView, and
        /// SizeChange sets its on-screen position through translations.
        /// </summary>
        private readonly Image SendButton;
        /// <summary>
        /// Absolute layout so the button can sit on top of the full-size WebView; its SizeChanged
        /// event drives SizeChange.
        /// </summary>
        private readonly AbsoluteLayout grid;
        private readonly WebView browser;
        public POSTerminalService _EnvrService;
        public XRepView(XReportForm page)
        {
            _EnvrService = POSTerminalService.Instance();
            _mainForm = page;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
            BackgroundColor = Color.White;
            browser = new WebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
            };
            browser.Navigating += async (s, e) =>
            {
                // Any exception in this handler, including from the launcher calls, is swallowed,
                // so a link that cannot be opened just does nothing.
                try
                {
                    // Local pages load inside the WebView; any other URL is handed to the system
                    // launcher, and in-view navigation is cancelled before the first await, while
                    // the WebView still reads it.
                    if (e.Url.StartsWith("file://")) return;
                    e.Cancel = true;
                    if (await Launcher.CanOpenAsync(e.Url))
                    {
                        await Launcher.OpenAsync(e.Url);
                    }
                }
                catch { }
            };
            // A 50x50 image loaded from the embedded send.png resource; SizeChange places it using
            // these request sizes.
            SendButton = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromResource("JalvoRio.Images.send.png"),
            };

            // A tap runs ExportXReport, and the command parameter is ignored.
            SendButton.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command((o) =>
                {
                    ExportXReport();
                }),
            });

            // The starting height comes from the page, and later sizes arrive through SizeChanged,
            // which SizeChange handles.
            grid = new AbsoluteLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = _mainForm.Height,
            };

            grid.SizeChanged += new EventHandler(SizeChange);
            // Children are drawn in the order they are added, so the browser goes first and the
            // send image is drawn on top of it.
            grid.Children.Add(browser);
            grid.Children.Add(SendButton);
            Content = grid;
        }
        /// <summary>
        /// ZREPHEAD and ZREPBODY are dereferenced without checks, so both must be non-null.
        /// ZREPREALIZ, ZREPRETURN and ZRepCash may be null, and a null one simply drops its
        /// section.
        /// </summary>
        public void SetDataView(XReportForm page, ZREP _xrep)
        {
            HtmlWebViewSource source = new HtmlWebViewSource();
            // If the template bytes come back null, no Html is set, but the empty source is still
            // assigned at the end, which leaves the WebView blank.
            byte[] bArray = Images.Resources.GetBytes("JalvoRio.Images.Info.XReport.html");
            if (bArray != null)
            {
                string html = Encoding.UTF8.GetString(bArray, 0, bArray.Length);
                // Each placeholder is a plain text swap, and the creation time uses the fixed
                // dd.MM.yyyy HH:mm:ss pattern. Passing null as the replacement for #IPN# removes
                // the marker, so a blank IPN leaves no empty paragraph.
                html = html.Replace("#TIME#", _xrep.ZREPHEAD.DtCreate.ToString("dd.MM.yyyy HH:mm:ss"))
                        .Replace("#NAMEFOP#", POSTerminalService.OrgNameNormalize(_xrep.ZREPHEAD.ORGNM, _xrep.ZREPHEAD.TIN))
                          .Replace("#NAMESHOP#", _xrep.ZREPHEAD.POINTNM)
                         .Replace("#ADDRESS#", _xrep.ZREPHEAD.POINTADDR)
                            .Replace("#TIN#", "ІД: " + _xrep.ZREPHEAD.TIN)
                            .Replace("#IPN#", string.IsNullOrWhiteSpace(_xrep.ZREPHEAD.IPN) ? null: "<p align=\"CENTER\" style=\"margin-bottom: 0cm\">ПН: " + _xrep.ZREPHEAD.IPN + "</p>");

                // The fiscal-number line goes in only when ORDERTAXNUM has text. Otherwise the
                // <!--#FN#--> marker stays in the page as an HTML comment and renders nothing.
                if(!string.IsNullOrWhiteSpace(_xrep.ZREPHEAD.ORDERTAXNUM))
                {
                    html = html.Replace("<!--#FN#-->", "<p align='CENTER' style='margin-bottom: 0cm'>" + Language.POSTerminal.Menu.DocumentFiscalNumber + _xrep.ZREPHEAD.ORDERTAXNUM + "</p></br>");
                }

                #region Body
                StringBuilder body = new StringBuilder();
                // Each section ends with this same ruled row, and the body opens with one so the
                // first section is set apart from the header.
                body.Append(@"<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                // This is a lifted comparison: when ZREPREALIZ is null the result is false, so the
                // sales section needs an object with a positive _SUM. The numeric _SUM only
                // decides whether the section appears, and the SUM text is what gets printed.
                if (_xrep.ZREPREALIZ?._SUM > 0)
                {
                    body.Append($"<tr><td colspan=\"2\"><P ALIGN=center>Продажі</P></td></tr>");
                    // Pay-form rows are optional, so with no rows the section still prints its
                    // heading and total.
                    if (_xrep.ZREPREALIZ?.PAYFORMS?.Length > 0)
                    {
                        foreach (var row in _xrep.ZREPREALIZ.PAYFORMS)
                        {
                            body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >{row.PAYFORMNM}");
                            body.Append($@"</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>{row.SUM}</P> </TD></TR>");
                        }
                    }
                    // ZREPREALIZ is known to be non-null inside this block, so "0.00" is used only
                    // when SUM itself is null.
                    body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT ><B>Сума</B></P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT><b>{_xrep.ZREPREALIZ?.SUM ?? "0.00"}</b></P></TD></TR>");
                    body.Append(@"<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                }
                // The returns section mirrors the sales one using ZREPRETURN, and it is emitted
                // after sales, so the page lists sales before returns.
                if (_xrep.ZREPRETURN?._SUM > 0)
                {
                    body.Append($"<tr><td colspan=\"2\"><P ALIGN=center>Повернення</P></td></tr>");
                    if (_xrep.ZREPRETURN?.PAYFORMS?.Length > 0)
                    {
                        foreach (var row in _xrep.ZREPRETURN.PAYFORMS)
                        {
                            body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >{row.PAYFORMNM}");
                            body.Append($@"</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>{row.SUM}</P> </TD></TR>");
                        }
                    }
                    body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT ><B>Сума</B></P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT><b>{_xrep.ZREPRETURN?.SUM ?? "0.00"}</b></P> </TD></TR>");
                    body.Append(@"<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                }
                // Tax breakdowns come after both amount sections, sales taxes first. Each needs
                // the same positive _SUM as its amount section plus at least one TAXES entry, and
                // its closing rule is written only in that case.
                if (_xrep.ZREPREALIZ?._SUM > 0)
                {
                    if (_xrep.ZREPREALIZ?.TAXES?.Length > 0)
                    {
                        body.Append($"<tr><td colspan=\"2\"><P ALIGN=center>Податки за продажами</P></td></tr>");
                        foreach (var row in _xrep.ZREPREALIZ.TAXES)
                        {
                            // Each tax label is its NAME followed by a space and its LETTER.
                            body.Append($@"<TR VALIGN=TOP>
                                <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                    <P LANG = ""uk-UA"" ALIGN = LEFT >{row.NAME} {row.LETTER}");
                            body.Append($@"</P>
                                </TD>
                                <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                    <P LANG=""uk-UA"" ALIGN=RIGHT>{row.SUM}</P> </TD></TR>");
                        }


                        body.Append(@"<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                    }
                }

                if (_xrep.ZREPRETURN?._SUM > 0)
                {
                    if (_xrep.ZREPRETURN?.TAXES?.Length > 0)
                    {
                        body.Append($"<tr><td colspan=\"2\"><P ALIGN=center>Податки за поверненнями</P></td></tr>");
                        foreach (var row in _xrep.ZREPRETURN.TAXES)
                        {
                            body.Append($@"<TR VALIGN=TOP>
                                <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                    <P LANG = ""uk-UA"" ALIGN = LEFT >{row.NAME} {row.LETTER}");
                            body.Append($@"</P>
                                </TD>
                                <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                    <P LANG=""uk-UA"" ALIGN=RIGHT>{row.SUM}</P> </TD></TR>");
                        }

                        body.Append(@"<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                    }

                }
                // The cash-issuance block appears only when ZRepCash exists with a positive order
                // count. Amounts use F2 with the invariant culture, so 1234.5 prints as 1234.50
                // with a dot whatever the device locale.
                if (_xrep.ZRepCash?.OrdersCount > 0)
                {
                    body.Append($"<tr><td colspan=\"2\"><P ALIGN=center>Видача готівки</P></td></tr>");
                    body.Append($@"<TR VALIGN=TOP>
                                <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                    <P LANG = ""uk-UA"" ALIGN = LEFT >Загальна сума: </P></TD>
                                <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>{_xrep.ZRepCash.Sum.ToString("F2", CultureInfo.InvariantCulture)}</P> </TD></TR>");
                    body.Append($@"<TR VALIGN=TOP>
                                <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                    <P LANG = ""uk-UA"" ALIGN = LEFT >Сума комісії: </TD><TD WIDTH=30% STYLE=""border: none; padding: 0cm""><P LANG=""uk-UA"" ALIGN=RIGHT>{_xrep.ZRepCash.Commission.ToString("F2", CultureInfo.InvariantCulture)}</P> </TD></TR>");
                    body.Append($@"<TR VALIGN=TOP>
                                <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                    <P LANG = ""uk-UA"" ALIGN = LEFT >Кількість чеків: </P></TD><TD WIDTH=30% STYLE=""border: none; padding: 0cm""><P LANG=""uk-UA"" ALIGN=RIGHT>{_xrep.ZRepCash.OrdersCount.ToString()}</P> </TD></TR>");
                    body.Append(@"<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                }
                #region Службове внесення і винесення
                // The service deposit and withdrawal rows are always printed, with the ZREPBODY
                // values used as they stand.
                body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Службове внесення</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>{_xrep.ZREPBODY.SERVICEINPUT}</P> </TD></TR>");
                body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Службова видача</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>{_xrep.ZREPBODY.SERVICEOUTPUT}</P> </TD></TR>");
                // The receipt counts are always printed, and a missing sales or returns object
                // shows 0.
                body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Кількість чеків продажу</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>{_xrep.ZREPREALIZ?.ORDERSCNT ?? 0}</P> </TD></TR>");
                body.Append($@"<TR VALIGN=TOP>
                            <TD WIDTH=70% STYLE=""border: none; padding: 0cm"">
                                <P LANG = ""uk-UA"" ALIGN = LEFT >Кількість чеків повернення</P>
                            </TD>
                            <TD WIDTH=30% STYLE=""border: none; padding: 0cm"">
                                <P LANG=""uk-UA"" ALIGN=RIGHT>{_xrep.ZREPRETURN?.ORDERSCNT ?? 0}</P> </TD></TR>");
                body.Append(@"<TR VALIGN=TOP><TD colspan=2><div style='border-top: 1px solid #ccc;'></div></TD></TR>");
                #endregion

                
                // All the generated rows replace the <!--#ZVIT#--> marker in one step, and if the
                // template has no such marker, the body does not appear.
                html = html.Replace("<!--#ZVIT#-->", body.ToString());
                // The footer with the zeroed-daily-registers notice, the fiscal number and the
                // creation time uses the same ORDERTAXNUM condition as the fiscal-number line in
                // the header.
                if(!string.IsNullOrWhiteSpace(_xrep.ZREPHEAD.ORDERTAXNUM))
                {
                    var footer = @"<p align=""CENTER"" style=""margin-bottom: 0cm"">ДЕННІ РЕГІСТРИ ОБНУЛЕНІ</p>"+
                        @"<TABLE WIDTH=100% CELLPADDING=2 CELLSPACING=2>
                                <COL WIDTH=128*></COL>
                                <COL WIDTH=128*></COL>
                                <TR VALIGN=TOP>
                                    <TD WIDTH=50% STYLE=""border: none; padding:0cm"">
                                        <P LANG=""uk-UA"" ALIGN=LEFT>" + _xrep.ZREPHEAD.ORDERTAXNUM + @"</P>
                                    </TD>
                                    <TD WIDTH=50% STYLE=""border: none; padding: 0cm"">
                                        <P LANG=""uk-UA"" ALIGN=RIGHT>" + _xrep.ZREPHEAD.DtCreate.ToString("dd.MM.yyyy HH:mm:ss") + @"</P>
                                    </TD>
                                </TR></TABLE>";
                    html = html.Replace("<!--#ORDERTAXNUM#-->", footer);
                }
                #endregion

                source.Html = html;

            }
            browser.Source = source;
        }
        /// <summary>
        /// Runs on every grid resize and stretches the WebView to the grid's full size at its
        /// origin.
        /// </summary>
        private void SizeChange(object sender, EventArgs e)
        {
            browser.WidthRequest = grid.Width;
            browser.HeightRequest = grid.Height;
            browser.TranslationX = 0;
            browser.TranslationY = 0;

            // The button sits 20 units in from the left, with its bottom edge 20 above the grid's
            // bottom. For a grid height of 800 and the 50-high button, TranslationY is 800 - 50 -
            // 20 = 730.
            SendButton.TranslationX = 20;
            SendButton.TranslationY = grid.Height - SendButton.HeightRequest - 20;

        }

        #region Toolbar

        /// <summary>
        /// Нaтискaння нa кнопку Екcпорт
        /// </summary>
        private async void ExportXReport()
        {
            // Name has second resolution, e.g. X_05032024_143015.csv, so the overwrite prompt only
            // comes up for two exports within the same second. DateTime.Now is read once, so the
            // date and time parts agree.
            var fName = String.Format("X_{0:ddMMyyyy}_{0:HHmmss}.csv", DateTime.Now);
            var fExists = false;


            // On Android Q or later the bare file name is checked through ExternalFileExists. On
            // older versions the name is prefixed with SdcardCertFolder, and that full path is
            // both checked and passed on to the export.
            if (Core.Config.PlatformInfo.AndroidQorLater)
                fExists = Core.Config.PlatformInfo.ExternalFileExists(fName);
            else
            {
                fName = Core.Config.PlatformInfo.SdcardCertFolder + @"//" + fName;
                fExists = Core.Config.PlatformInfo.FileExists(fName);
            }

            // An existing file needs the user's confirmation, and choosing Відміна ends the method
            // without exporting.
            if (fExists)
            {
                if (await _mainForm.DisplayAlert("Увага!", "Файл '" + fName + "' присутній. Замінити?", "Так", "Відміна"))
                {

                    // The callback shows the success message only for an error code of zero or
                    // less, and it re-enables the form in every case.
                    MyHelpers.ExportXReportProc(_mainForm, fName, (error, obj) =>
                    {
                        if (error <= 0)
                        {
                            _mainForm.ShowMessage("", "Експорт завершено вдало");
                        }
                        _mainForm.IsDisabledForm = false;
                    });
                }
            }
            else
            {
                // Same export call and callback as the confirmed-overwrite branch.
                MyHelpers.ExportXReportProc(_mainForm, fName, (error, obj) =>
                {
                    if (error <= 0)
                    {
                        _mainForm.ShowMessage("", "Експорт завершено вдало");
                    }
                    _mainForm.IsDisabledForm = false;
                });
            }
        }
        #endregion
    }
}
