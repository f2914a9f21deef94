// Stand-in for ZXing.Net.Mobile (camera barcode scanner for Android): the scanner and its options.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;
using SkiaSharp;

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
        bool torch;

        public bool UseCustomOverlay { get; set; }

        public View CustomOverlay { get; set; }

        // Called before Scan: focus once the camera is ready.
        public void AutoFocus()
        {
            autoFocus = true;
        }

        // The camera is a device: the scan decodes the oldest picture the stand-in phone's camera sees (see
        // Android.App.Device) with ZXing.Net; null when there is none or it shows no code of the formats.
        public Task<Result> Scan(Context context, MobileBarcodeScanningOptions options)
        {
            var picture = Device.OldestPicture(Device.CameraFolder);
            using (var decoded = picture == null ? null : SKBitmap.Decode(picture))
            {
                if (decoded == null)
                {
                    return Task.FromResult<Result>(null);
                }
                using (var pixels = decoded.Copy(SKColorType.Bgra8888))
                {
                    var reader = new BarcodeReaderGeneric();
                    if (options != null && options.PossibleFormats.Count > 0)
                    {
                        reader.Options.PossibleFormats = options.PossibleFormats.ToList();
                    }
                    return Task.FromResult(reader.Decode(new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32)));
                }
            }
        }

        // The stand-in camera has a torch that only keeps its state.
        public void ToggleTorch()
        {
            torch = !torch;
        }

        // The scan has answered by the time the user could cancel it.
        public void Cancel()
        {
        }
    }
}
