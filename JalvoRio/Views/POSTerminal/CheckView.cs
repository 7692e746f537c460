/*
 * Shows a fiscal receipt (CHECK) as HTML in a WebView and overlays two image buttons: one sends or
 * prints the receipt, the other cancels it (storno). The constructor builds the layout, and
 * SetDataView must then load a receipt and decide which buttons are visible. SizeChange
 * repositions everything whenever the layout resizes. Cancellation goes through the
 * POSTerminalService singleton, with callbacks marshalled to the main thread, and it coordinates
 * with the service's return-to-online process through the static StopReturnToOnline flag. Sending
 * opens an action sheet that either prints through a platform service or pushes a modal page.
 */
using JalvoRio.Forms.POSTerminal;
using JalvoRio.Helpers;
using Language;
using Core;
using Core.Events;
using Logic.POSTerminal;
using System;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace JalvoRio.Views.POSTerminal
{
    public class CheckView : ContentView
    {
        private readonly AbsoluteLayout grid;
        public POSTerminalService _EnvrService;
        private readonly WebView browser;
        private readonly BaseContentPage PageForm;

        private readonly Image SendButton;
        private readonly Image StornoButton;
        /// <summary>
        /// Set only by SetDataView; StornoCheck, SendCheckAsync and printing all read
        /// Check.CHECKHEAD, so they rely on SetDataView having run first.
        /// </summary>
        private CHECK Check;

        public CheckView(BaseContentPage page)
        {
            _EnvrService = POSTerminalService.Instance();
            PageForm = page;

            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
            BackgroundColor = Color.White;

            browser = new WebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White
            };

            browser.Navigating += async (s, e) =>
            {
                try
                {
                    if (e.Url.StartsWith("file://")) return;

                    // Cancelled before the first await, while the WebView still reads it, so the
                    // receipt stays in view and the link opens only outside. Exceptions are
                    // swallowed so a bad link cannot crash the event handler.
                    e.Cancel = true;
                    if (await Launcher.CanOpenAsync(e.Url))
                    {
                        await Launcher.OpenAsync(e.Url);
                    }
                }
                catch
                {
                }
            };

            SendButton = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromResource("JalvoRio.Images.send.png")
            };
            SendButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async o => { await SendCheckAsync(); })
            });

            StornoButton = new Image
            {
                WidthRequest = 50,
                HeightRequest = 50,
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand,
                Source = ImageSource.FromResource("JalvoRio.Images.storno.png")
            };
            StornoButton.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(o => { StornoCheck(); })
            });


            // The initial height comes from the page's height at construction time; real placement
            // is recomputed in SizeChange.
            grid = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = PageForm.Height
            };
            grid.SizeChanged += SizeChange;

            grid.Children.Add(browser);
            grid.Children.Add(SendButton);
            // The storno button is added to the layout only if the register item is open and there
            // is no server data error at construction time. Otherwise SetDataView still sets its
            // IsVisible, but the button is not in the layout and never shows.
            if (!POSTerminalService.CashRegisterItem.Closed && string.IsNullOrWhiteSpace(_EnvrService.ServerDataErrorMessage))
            {
                grid.Children.Add(StornoButton);
            }

            Content = grid;
        }

        public void SetDataView(BaseContentPage page, CHECK check)
        {
            Check = check;
            browser.Source = MyHelpers.GetHtmlWebViewSourceCheck(page, check);

            // Only a sale or return receipt can be cancelled, and only if it is the latest
            // receipt of the shift.
            StornoButton.IsVisible = (check.CHECKHEAD.DOCSUBTYPE == (byte) POSCheckDocumentSubType.CheckGoods
                                      || check.CHECKHEAD.DOCSUBTYPE == (byte) POSCheckDocumentSubType.CheckReturn)
                                     && check.CHECKHEAD.ORDERNUM == Store.GetLastShiftCheckNum();
            // Send is shown for sale and return subtypes, and for any document of type SaleGoods
            // whatever its subtype.
            SendButton.IsVisible = check.CHECKHEAD.DOCSUBTYPE == (byte) POSCheckDocumentSubType.CheckGoods ||
                                   check.CHECKHEAD.DOCSUBTYPE == (byte) POSCheckDocumentSubType.CheckReturn ||
                                   check.CHECKHEAD.DOCTYPE == (byte) POSCheckDocumentType.SaleGoods;
        }

        /// <summary>
        /// Placement uses translation inside the AbsoluteLayout: the browser fills the grid, and
        /// both buttons sit 20 units above the bottom edge, send at x=20 and storno at x=280. For a
        /// grid 800 high, each button's TranslationY is 800 - 50 - 20 = 730.
        /// </summary>
        private void SizeChange(object sender, EventArgs e)
        {
            browser.WidthRequest = grid.Width;
            browser.HeightRequest = grid.Height;
            browser.TranslationX = 0;
            browser.TranslationY = 0;

            SendButton.TranslationX = 20;
            SendButton.TranslationY = grid.Height - SendButton.HeightRequest - 20;

            StornoButton.TranslationX = 280;
            StornoButton.TranslationY = grid.Height - StornoButton.HeightRequest - 20;
        }

        private async void StornoCheck()
        {
            // If the service reports that a receipt cannot be created now, its message and detail
            // are shown together and nothing else happens.
            if (!POSTerminalService.CheckCanCreate(out var errMessege, out var errDetail))
            {
                PageForm.ShowMessage("Увага!", errMessege + errDetail, null);
                return;
            }

            if (await PageForm.DisplayAlert("Сторнувати чек?", "", "Так", "Відміна"))
            {
                // The stop flag is raised before the running check. If return-to-online is already
                // running, the flag is cleared and the cancellation is abandoned. Otherwise the
                // flag stays raised until the save callback runs, until the request turns out not
                // to be a CHECK, or until a non-OK status arrives.
                POSTerminalService.StopReturnToOnline = true;
                if (POSTerminalService.RunningReturnToOnline)
                {
                    POSTerminalService.StopReturnToOnline = false;
                    return;
                }

                // Arguments: a result callback, an error callback, the next receipt number, and
                // the fiscal number of the receipt being cancelled.
                _EnvrService.SendStornoCheck(resFiscalCheck =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (resFiscalCheck.StatusCode == HttpStatusCode.OK)
                        {
                            PageForm.HideMask();
                            TICKET ticket = resFiscalCheck.Response as TICKET;
                            // The local counter continues from the number the fiscal server
                            // returned, so a ticket with ORDERNUM 57 makes the next receipt 58.
                            POSTerminalService.SetNextCheckNum(Convert.ToInt64(ticket.ORDERNUM) + 1);

                            // The request document is the new storno receipt. It takes the fiscal
                            // number and XML from the ticket and is saved. The displayed original
                            // is then marked STORNO in the Store and can no longer be cancelled
                            // from this view.
                            CHECK check = resFiscalCheck.RequestDocument as CHECK;
                            if (check != null)
                            {
                                check.CHECKHEAD.ORDERTAXNUM = ticket.ORDERTAXNUM;
                                check.XML = ticket.XML;
                                _EnvrService.SaveCheck(check, (e, k) => { POSTerminalService.StopReturnToOnline = false; });
                                Check.CHECKHEAD.STORNO = true;
                                Store.UpdateCheck(Check);
                                StornoButton.IsVisible = false;
                            }
                            else
                            {
                                POSTerminalService.StopReturnToOnline = false;
                            }

                            // In online mode the view switches to the storno receipt only if the
                            // user confirms the fiscalization message with Yes; in offline mode it
                            // switches at once.
                            if (!_EnvrService.OfflineMode)
                            {
                                PageForm.ShowMessage(null, Language.POSTerminal.Menu.FiscalizationconfirmedGFSU,
                                    (resultDialog, value2) =>
                                    {
                                        if (resultDialog == DialogResultType.Yes) SetDataView(PageForm, check);
                                    });
                            }
                            else
                            {
                                SetDataView(PageForm, check);
                            }
                        }
                        else
                        {
                            POSTerminalService.StopReturnToOnline = false;
                            PageForm.HideMask();
                            PageForm.ShowMessage("Помилка!", resFiscalCheck.Message, null);
                        }
                    });
                }, (e, k) =>
                {
                    // The error callback only removes the mask; it shows no message.
                    Device.BeginInvokeOnMainThread(() => { PageForm.HideMask(); });
                }, POSTerminalService.GetNextCheckNum(), Check.CHECKHEAD.ORDERTAXNUM);
            }
        }

        /// <summary>
        /// Dismissing the sheet (null) or choosing cancel does nothing. The print option names the
        /// job after the fiscal number with dots replaced, so "12.34" becomes "Fiscal_Check_12_34".
        /// Each other option opens SendDetailPage. Any exception along the way ends in a generic
        /// error message.
        /// </summary>
        private async Task SendCheckAsync()
        {
            try
            {
                string action = await PageForm.DisplayActionSheet("Надіслати", "Відміна", null,
                    "E-mail", "SMS", "Viber", "WhatsApp", "На друк");
                if (action != null && action != "Відміна")
                {
                    if (action == "На друк")
                    {
                        Print(browser, "Fiscal_Check_" + Check.CHECKHEAD.ORDERTAXNUM.Replace(".", "_"));
                        return;
                    }

                    await OnItemSelectedAsync(action);
                }
            }
            catch
            {
                PageForm.ShowMessage("Помилка!",
                    "Операція неуспішна. Перевірте надсилання або друк із іншого застосунку.", null);
            }
        }

        private Task OnItemSelectedAsync(string action)
        {
            SendDetailPage sendDetailPage = new SendDetailPage(action, Check);
            // The chosen channel name is passed through as is, together with the currently
            // displayed receipt.
            return Navigation.PushModalAsync(sendDetailPage);
        }

        public void Print(WebView viewToPrint, string printJobName)
        {
            // Printing is delegated to the platform implementation of IPlatformInfo that
            // DependencyService resolves.
            DependencyService.Get<IPlatformInfo>().Print(viewToPrint, printJobName);
        }
    }
}
