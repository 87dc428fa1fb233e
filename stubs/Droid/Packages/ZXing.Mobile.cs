// Stand-in for ZXing.Net.Mobile on Android (ZXing.Mobile): BarcodeWriter draws a code with ZXing.Net
// into a PNG Bitmap; MobileBarcodeScanner reads the code in the PNG that the device's `scan` command
// shows to the camera.
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Android.App;
using SkiaSharp;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.Mobile {
	public class BarcodeWriter {
		public BarcodeFormat Format { get; set; }
		public EncodingOptions Options { get; set; }

		public Android.Graphics.Bitmap Write(string contents) {
			PixelData pixels = new BarcodeWriterPixelData { Format = Format, Options = Options }.Write(contents);
			using(SKBitmap bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul))) {
				Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
				using(SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100)) {
					return new Android.Graphics.Bitmap(png.ToArray(), pixels.Width, pixels.Height);
				}
			}
		}
	}

	public class MobileBarcodeScanner {
		public static MobileBarcodeScanner Pending { get; private set; }
		public bool UseCustomOverlay { get; set; }
		public string TopText { get; set; }
		public string BottomText { get; set; }
		TaskCompletionSource<Result> scan;

		/// <summary>
		/// This stub ignores the application, unlike ZXing.Net.Mobile, which needs it before Scan
		/// can open the camera.
		/// </summary>
		public static void Initialize(Application application) {
		}

		public Task<Result> Scan() {
			scan = new TaskCompletionSource<Result>();
			Pending = this;
			// TopText, BottomText and UseCustomOverlay are never read in this stub, unlike
			// ZXing.Net.Mobile, which shows the texts over its camera view.
			Host.PauseForScanner();
			Host.Print("[scanner] waiting for a code");
			return scan.Task;
		}

		public void Complete(string pngPath) {
			Result result = pngPath == "cancel" ? null : Decode(pngPath);
			Pending = null;
			Host.Print(result == null ? "[scanner] closed without a code" : "[scanner] read " + result.Text);
			TaskCompletionSource<Result> done = scan;
			Host.Post(() => {
				Host.ResumeFromScanner();
				done.SetResult(result);
			});
		}

		static Result Decode(string pngPath) {
			using(SKBitmap png = SKBitmap.Decode(pngPath)) {
				if(png == null) return null;
				using(SKBitmap bgra = png.Copy(SKColorType.Bgra8888)) {
					return new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
				}
			}
		}
	}
}
