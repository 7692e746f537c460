// Stands in for ZXing.Net.Mobile.Forms, the phone's camera barcode scanner view and its overlay.
// There is no camera here: the text platform's scan command hands the view a picture file
// (ScanPicture), which is decoded with ZXing.Net and reported through OnScanResult, off the main
// thread, as the camera would report a frame it recognised.
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? TryHarder { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public MobileBarcodeScanningOptions Options { get; set; } = new MobileBarcodeScanningOptions();

        public bool IsScanning { get; set; }

        public bool IsAnalyzing { get; set; } = true;

        public bool IsTorchOn { get; set; }

        /// <summary>
        /// Shows the picture to the "camera": decodes the barcode in the PNG file and, while the view
        /// is scanning and analyzing, raises OnScanResult with it on the calling thread. Returns the
        /// decoded result (null when the picture holds no readable barcode).
        /// </summary>
        public Result ScanPicture(string path)
        {
            var reader = new BarcodeReaderGeneric();
            reader.AutoRotate = true;
            reader.Options.TryHarder = Options?.TryHarder ?? true;
            if (Options?.PossibleFormats != null && Options.PossibleFormats.Count > 0)
                reader.Options.PossibleFormats = Options.PossibleFormats;
            Result result = reader.Decode(PngPicture.Read(path));
            if (result != null && IsScanning && IsAnalyzing)
                OnScanResult?.Invoke(result);
            return result;
        }
    }

    /// <summary>
    /// The overlay drawn over the camera preview: the top and bottom texts and the flash button,
    /// bound to the overlay's own properties (the callers set BindingContext to the overlay).
    /// </summary>
    public class ZXingDefaultOverlay : Grid
    {
        public delegate void FlashButtonClickedDelegate(Button sender, EventArgs e);

        public event FlashButtonClickedDelegate FlashButtonClicked;

        public static readonly BindableProperty TopTextProperty = BindableProperty.Create(nameof(TopText), typeof(string), typeof(ZXingDefaultOverlay), string.Empty);
        public static readonly BindableProperty BottomTextProperty = BindableProperty.Create(nameof(BottomText), typeof(string), typeof(ZXingDefaultOverlay), string.Empty);
        public static readonly BindableProperty ShowFlashButtonProperty = BindableProperty.Create(nameof(ShowFlashButton), typeof(bool), typeof(ZXingDefaultOverlay), false);

        public ZXingDefaultOverlay()
        {
            var top = new Label();
            top.SetBinding(Label.TextProperty, nameof(TopText));
            var bottom = new Label();
            bottom.SetBinding(Label.TextProperty, nameof(BottomText));
            var flash = new Button { Text = "Flash" };
            flash.SetBinding(IsVisibleProperty, nameof(ShowFlashButton));
            flash.Clicked += (s, e) => FlashButtonClicked?.Invoke(flash, e);
            Children.Add(top);
            Children.Add(flash);
            Children.Add(bottom);
        }

        public string TopText
        {
            get => (string)GetValue(TopTextProperty);
            set => SetValue(TopTextProperty, value);
        }

        public string BottomText
        {
            get => (string)GetValue(BottomTextProperty);
            set => SetValue(BottomTextProperty, value);
        }

        public bool ShowFlashButton
        {
            get => (bool)GetValue(ShowFlashButtonProperty);
            set => SetValue(ShowFlashButtonProperty, value);
        }
    }
}
