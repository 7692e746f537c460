/*
 * Camera page that reads a barcode for NomenclatureEditForm and hands it back. A ZXing scanner
 * view with an overlay starts scanning as soon as the page is built. The first readable result
 * stops analysis, leaves through the back handler and writes the text into the edit form's
 * barCodeField. An empty result shows a warning through the edit form, and analysis resumes after
 * the user closes it.
 */
using JalvoRio.Components;
using JalvoRio.Model;
using JalvoRio.Views;

using Logic;
using Logic.POSTerminal;
using System;
using Xamarin.Forms;
using ZXing;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace JalvoRio.Forms.POSTerminal
{
    public class NomenclatureScanForm : BaseContentPage
    {
        /// <summary>
        /// The edit form that opened this page; it receives the barcode and shows the warning for
        /// an unreadable scan.
        /// </summary>
        readonly private NomenclatureEditForm PageForm;

        public ZXingScannerView zxing;
        public ZXingDefaultOverlay overlay;

        public NomenclatureScanForm(NomenclatureEditForm page)
        {
            PageForm = page;
            SetView();
        }

        /// <summary>
        /// Установка позиции
        /// </summary>
        public void SetView()
        {
            SetHeaderBackButtonVisible(true);

            zxing = new ZXingScannerView() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            zxing.OnScanResult += OnScan;

            overlay = new ZXingDefaultOverlay
            {
                TopText = "Тримайте телефон над кодом товару",
                BottomText = "Сканування відбудеться автоматично",
                ShowFlashButton = true
            };

            // Binds the overlay to itself so its inner controls take TopText, BottomText and
            // ShowFlashButton from its own properties.
            overlay.BindingContext = overlay;
            overlay.FlashButtonClicked += FlashClick;

            Grid grid = new Grid() { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            grid.Children.Add(zxing);
            grid.Children.Add(overlay);

            
            PageTitle = "Скануйте штрих-код товару";
            PageContent = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0),
                Children =
                {
                    grid
                }
            };
            
            // Scanning starts when the page is constructed, before it is shown.
            zxing.IsScanning = true;
        }

        private void FlashClick(Button sender, EventArgs e)
        {
            this.zxing.IsTorchOn = !this.zxing.IsTorchOn;
        }

        /// <summary>
        /// The handling is queued on the main thread because it changes views, page state and the
        /// edit form.
        /// </summary>
        private void OnScan(Result result)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if(!IsDisabledForm)
                {
                    // Stops decoding frames so no further results are raised while this one is
                    // handled; the camera keeps running until OnBackButtonPressed.
                    zxing.IsAnalyzing = false;
                    // Locks this page, which the check above reads, until the barcode has been
                    // set or the error dialog is closed.
                    IsDisabledForm = true;
                    string barcode = result.Text;
                    if (String.IsNullOrWhiteSpace(barcode))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            PageForm.HideMask();
                            PageForm.ShowMessage("Увага!", "Неможливо розпізнати штрих-код, спробуйте ще.", callback: delegate (Core.DialogResultType e, object k)
                            {
                                // Analysis and this page are unlocked again only once the user
                                // closes the message, so scanning resumes.
                                zxing.IsAnalyzing = true;
                                IsDisabledForm = false;
                            });
                        });
                        return;
                    }

                    // The back handler runs before the text is set, so the camera is switched off
                    // before the edit form's barcode field is filled.
                    OnBackButtonPressed();
                    PageForm.barCodeField.Text = barcode;
                }
            });
        }

        /// <summary>
        /// Обработка нажатия back-button
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // The page is leaving, so the camera is switched off.
            zxing.IsScanning = false;
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Detaches the two handlers attached in SetView.
        /// </summary>
        public void Dispose()
        {
            zxing.OnScanResult -= OnScan;
            overlay.FlashButtonClicked -= FlashClick;
        }
    }
}
