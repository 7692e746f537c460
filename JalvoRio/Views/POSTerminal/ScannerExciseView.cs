/*
 * Shows a camera QR scanner under two text entries for an excise stamp's serial and issuer code,
 * and keeps the page's current ware's ExciseLabel in step with them. The constructor builds the
 * scanner and overlay in a grid, BuildView puts the entries above it, and scanning starts at once.
 * Decoded results go through OnScan, which uses the page's IsDisabledForm flag to handle one scan
 * at a time and lets ParseUrl fill the entries. Typed or programmatic edits run TextChanged, which
 * rebuilds the label. Dispose detaches the event handlers but leaves scanning as it is.
 */
using JalvoRio.Forms;
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using ZXing;
using ZXing.Net.Mobile.Forms;
namespace JalvoRio.Views.POSTerminal
{
    public class ScannerExciseView : ContentView
    {
        public Entry ExciseIssuerField;
        public Entry ExciseSerialField;
        public Grid grid;
        private readonly NewCheckForm PageForm;
        public ZXingScannerView zxing;
        public ZXingDefaultOverlay overlay; 
        /// <summary>
        /// The page is kept so scan handling can check and set IsDisabledForm, show the mask and
        /// messages, and write CurentWare.ExciseLabel.
        /// </summary>
        public ScannerExciseView(NewCheckForm page)
        {
            PageForm = page;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
            zxing = new ZXingScannerView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            zxing.OnScanResult += OnScan;
            overlay = new ZXingDefaultOverlay
            {
                TopText = "Тримайте телефон над QR-кодом ",
                BottomText = "Сканування відбудеться автоматично",
                ShowFlashButton = true
            };
            overlay.BindingContext = overlay;
            overlay.FlashButtonClicked += FlashClick;

            grid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
                      
            // Both views share the grid's single cell, and the overlay, added second, is drawn
            // over the camera preview.
            grid.Children.Add(zxing);
            grid.Children.Add(overlay);
            // BuildView must run after the grid exists, because it places the grid below the entry
            // fields.
            BuildView();
            zxing.IsScanning = true;
            zxing.IsAnalyzing = true;
        }

        public void BuildView()
        {
            ExciseSerialField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            ExciseSerialField.TextChanged += TextChanged;
            ExciseSerialField.Placeholder = "Введіть серію та номер";
            // Ten characters fits the serial ParseUrl builds (4 letters plus 6 digits) and its
            // 10-character issuer.
            ExciseSerialField.MaxLength = 10;

            ExciseIssuerField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            ExciseIssuerField.TextChanged += TextChanged;
            ExciseIssuerField.Placeholder = "Введіть код виробника";
            ExciseIssuerField.MaxLength = 10;

            var fieldsLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(10),
                Spacing = 10
            };

            fieldsLayout.Children.Add(ExciseSerialField);
            fieldsLayout.Children.Add(ExciseIssuerField);
            var mainLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };

            mainLayout.Children.Add(fieldsLayout);
            mainLayout.Children.Add(grid);
            Content = mainLayout;
        }

        /// <summary>
        /// Toggles the camera torch from the overlay's flash button.
        /// </summary>
        void FlashClick(Button sender, EventArgs e)
        {
            zxing.IsTorchOn = !zxing.IsTorchOn;
        }

        void OnScan(Result result)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                // While the flag is set, further scan results are dropped, so a scan that arrives
                // during processing or while a message is open does nothing.
                if (!PageForm.IsDisabledForm)
                {
                    PageForm.ShowMask();
                    // Stops frame decoding while this result is handled; the preview keeps running
                    // because IsScanning stays true.
                    zxing.IsAnalyzing = false;
                    PageForm.IsDisabledForm = true;
                    string url = result.Text;
                    // On a blank result, closing the message turns decoding back on and clears the
                    // flag, so the next scan is accepted.
                    if (String.IsNullOrWhiteSpace(url))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            PageForm.HideMask();
                            PageForm.ShowMessage("Увага!", "Неможливо розпізнати qr-код, спробуйте ще.",
                            (e, k) =>
                            {
                                zxing.IsAnalyzing = true;
                                PageForm.IsDisabledForm = false;
                            });
                        });
                        return;
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        zxing.IsAnalyzing = false;
                        PageForm.HideMask();
                        // The flag is cleared before parsing, so a later message callback only has
                        // to restore decoding.
                        PageForm.IsDisabledForm = false;
                        // A successful read leaves analysis off, so the camera stops decoding
                        // after one stamp. A URL that does not match the pattern keeps the label
                        // and is reported; scanning resumes once the message is closed.
                        string label = ParseUrl(url);
                        if (label != "")
                            PageForm.CurentWare.ExciseLabel = label;
                        else
                            PageForm.ShowMessage("Увага!", "QR-код не містить реквізитів акцизної марки, спробуйте ще.", (e, k) => zxing.IsAnalyzing = true);
                    });
                }
            });
        }

        /// <summary>
        /// Both entries share this handler, so editing either field rebuilds the label.
        /// </summary>
        void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(ExciseIssuerField.Text))
            {
                // Assigning Text raises TextChanged again inside this call; the nested call writes
                // the same upper-case text back and the chain stops there.
                ExciseIssuerField.Text = ExciseIssuerField.Text.ToUpper();
            }

            // A blank serial clears ExciseLabel, so a cleared field leaves no label behind, and an
            // issuer on its own is never stored.
            if (!string.IsNullOrWhiteSpace(ExciseSerialField.Text))
            {
                ExciseSerialField.Text = ExciseSerialField.Text.ToUpper();
                // For example, serial "ab12" with issuer "x" gives "AB12/X", and serial "ab12"
                // with a blank issuer gives "AB12".
                PageForm.CurentWare.ExciseLabel=ExciseSerialField.Text + (!string.IsNullOrWhiteSpace(ExciseIssuerField.Text) ? "/" + ExciseIssuerField.Text : "");
            }
            else
                PageForm.CurentWare.ExciseLabel = "";
        }

        /// <summary>
        /// Only makes the scanner grid visible again; the entries and ExciseLabel are not reset.
        /// </summary>
        public void ClearDataView()
        {
            grid.IsVisible = true;
        }

        /// <summary>
        /// This is not an IDisposable implementation; the owner has to call it to detach the four
        /// handlers.
        /// </summary>
        public void Dispose()
        {
            zxing.OnScanResult -= OnScan;
            overlay.FlashButtonClicked -= FlashClick;

            ExciseSerialField.TextChanged -= TextChanged;
            ExciseIssuerField.TextChanged -= TextChanged;
        }

        private string ParseUrl(string txt)
        {
            // Accepts only a whole-string match: "https://t.gov.ua/", 4 letters, 6 digits, a slash,
            // then 10 word characters. For example "https://t.gov.ua/ABCD123456/XY12345678" yields
            // serial "ABCD123456" and issuer "XY12345678". Anything else, including null input,
            // returns "".
            var match = Regex.Match(txt ?? "", @"^https:\/\/t\.gov\.ua\/(?<grp1>[a-zA-Z]{4})(?<grp2>\d{6})\/(?<grp3>\w{10})$");
            if (match.Success)
            {
                // Each assignment raises TextChanged. After the serial is set, the label briefly
                // pairs it with the old issuer text, then the issuer assignment gives
                // serial/issuer. OnScan then stores the returned value again.
                ExciseSerialField.Text = match.Groups["grp1"].Value + match.Groups["grp2"].Value;
                ExciseIssuerField.Text = match.Groups["grp3"].Value;
                if (!String.IsNullOrWhiteSpace(ExciseSerialField.Text) && !String.IsNullOrWhiteSpace(ExciseIssuerField.Text))
                {

                    return ExciseSerialField.Text + "/" + ExciseIssuerField.Text;
                }

            }

            return "";

        }
    }
}
