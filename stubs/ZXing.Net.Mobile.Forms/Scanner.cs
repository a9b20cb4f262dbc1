// Stand-in for ZXing.Net.Mobile.Forms 2.x, whose scanner page reads a barcode with the phone's camera: the
// page, its IsScanning switch and its OnScanResult event. The result is ZXing.Net's own ZXing.Result; the
// host delivers what the camera would have read through Deliver.
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        public ZXingScannerPage(MobileBarcodeScanningOptions options = null, View customOverlay = null)
        {
            Title = "Escáner";
            Content = customOverlay ?? new Label { Text = "Apunta la cámara al código QR" };
        }

        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public bool IsScanning { get; set; } = true;

        /// <summary>What the camera reads: a QR code holding this text, while the page is scanning.</summary>
        public void Deliver(string text)
        {
            if (IsScanning) OnScanResult?.Invoke(new Result(text, null, null, BarcodeFormat.QR_CODE));
        }
    }
}
