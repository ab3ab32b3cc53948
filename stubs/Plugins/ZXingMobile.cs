// Stand-in for ZXing.Net.Mobile and ZXing.Net.Mobile.Forms: the scanner page's "camera" sees the pictures that a test
// or the example holds up, decodes them with ZXing.Net and raises OnScanResult.
//
// Stub-only API (for tests and the example):
//   ZXingScannerPage.Pictures.Enqueue(luminanceSource)   a picture held before the camera, e.g.
//       new ZXing.RGBLuminanceSource(pixelData.Pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32)
//       for the PixelData of ZXing's BarcodeWriterPixelData. While a scanner page is on screen, scanning, and has an
//       OnScanResult handler, it takes the next picture every frame (150 ms) and decodes it with the page's options;
//       a barcode found raises OnScanResult (on a worker thread, as the camera does), a picture without one is
//       reported on the console and scanning goes on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
        public bool? TryHarder { get; set; }
        public bool? AutoRotate { get; set; }
        public bool? UseCode39ExtendedMode { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public delegate void ScanResultDelegate(Result result);

    public class ZXingScannerPage : ContentPage
    {
        const int FrameMilliseconds = 150;

        readonly MobileBarcodeScanningOptions options;
        volatile bool onScreen;
        volatile bool isScanning;
        volatile int session;

        public ZXingScannerPage()
            : this(new MobileBarcodeScanningOptions())
        {
        }

        public ZXingScannerPage(MobileBarcodeScanningOptions options)
        {
            this.options = options ?? new MobileBarcodeScanningOptions();
        }

        public static ConcurrentQueue<LuminanceSource> Pictures { get; } = new ConcurrentQueue<LuminanceSource>();

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning
        {
            get => isScanning;
            set
            {
                if (isScanning == value)
                {
                    return;
                }
                isScanning = value;
                if (value && onScreen)
                {
                    StartCamera();
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            onScreen = true;
            isScanning = true;
            StartCamera();
        }

        protected override void OnDisappearing()
        {
            onScreen = false;
            isScanning = false;
            base.OnDisappearing();
        }

        void StartCamera()
        {
            int mine = ++session;
            Task.Run(async () =>
            {
                while (mine == session && onScreen && isScanning)
                {
                    await Task.Delay(FrameMilliseconds).ConfigureAwait(false);
                    if (mine != session || !onScreen || !isScanning)
                    {
                        break;
                    }
                    var handler = OnScanResult;
                    if (handler == null || !Pictures.TryDequeue(out var picture))
                    {
                        continue;
                    }
                    var result = Decode(picture);
                    if (result == null)
                    {
                        Console.WriteLine("[scanner] no barcode found in the picture");
                        continue;
                    }
                    Console.WriteLine("[scanner] " + result.BarcodeFormat + " " + result.Text);
                    handler(result);
                }
            });
        }

        Result Decode(LuminanceSource picture)
        {
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = options.AutoRotate ?? false
            };
            reader.Options.TryHarder = options.TryHarder ?? false;
            reader.Options.UseCode39ExtendedMode = options.UseCode39ExtendedMode ?? false;
            if (options.PossibleFormats != null && options.PossibleFormats.Count > 0)
            {
                reader.Options.PossibleFormats = options.PossibleFormats;
            }
            return reader.Decode(picture);
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        // The Android head calls this before Forms starts; the headless camera needs nothing set up.
        public static void Init()
        {
        }
    }
}
