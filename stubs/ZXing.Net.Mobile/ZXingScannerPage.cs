// Stand-in for ZXing.Net.Mobile(.Forms): a scanner page the device feeds camera frames (RGBA) to; the served ZXing.Net decodes them.
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }

    public class CameraResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        readonly MobileBarcodeScanningOptions options;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null) { this.options = options; }

        public event Action<Result> OnScanResult;

        public bool IsScanning { get; set; } = true;

        // Called by the device with one camera frame.
        public void Feed(byte[] rgba, int width, int height)
        {
            if (!IsScanning) return;
            var reader = new BarcodeReaderGeneric();
            reader.Options.PossibleFormats = options?.PossibleFormats;
            Result result = reader.Decode(new RGBLuminanceSource(rgba, width, height, RGBLuminanceSource.BitmapFormat.RGBA32));
            if (result != null)
                OnScanResult?.Invoke(result);
        }
    }
}
