// Stand-in for ZXing.Net.Mobile (camera barcode scanner for Android): the scanner and its options.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        // Empty means every format.
        public List<BarcodeFormat> PossibleFormats { get; } = new List<BarcodeFormat>();
    }

    public class MobileBarcodeScanner
    {
        bool autoFocus;

        public bool UseCustomOverlay { get; set; }

        public View CustomOverlay { get; set; }

        // Called before Scan: focus once the camera is ready.
        public void AutoFocus()
        {
            autoFocus = true;
        }

        // The camera is a device: scanning needs the stand-in device's camera.
        public Task<Result> Scan(Context context, MobileBarcodeScanningOptions options)
        {
            throw new NotImplementedException();
        }

        public void ToggleTorch()
        {
            throw new NotImplementedException();
        }

        public void Cancel()
        {
            throw new NotImplementedException();
        }
    }
}
